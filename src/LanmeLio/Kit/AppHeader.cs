using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>The window's top bar: the mark, the product name, a subtitle and buttons on the right.</summary>
    internal sealed class AppHeader : Control
    {
        private readonly Theme t;
        private readonly MarkGlyph mark;
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private readonly ToolTip tips = new ToolTip();
        private string subtitle;
        private int buttonsLeft;

        public AppHeader(Theme t, MarkGlyph mark)
        {
            this.t = t;
            this.mark = mark;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Palette.Surface;
            Height = t.S(64);
        }

        public void SetSubtitle(string text)
        {
            subtitle = text;
            Invalidate();
        }

        public void AddButton(FlatButton b, string tooltip)
        {
            buttons.Add(b);
            Controls.Add(b);
            if (tooltip != null) tips.SetToolTip(b, tooltip);
            LayoutButtons();
        }

        /// <summary>Right-aligns the buttons at their preferred sizes, in the order they were added.</summary>
        public void LayoutButtons()
        {
            int x = Width - t.S(16);
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                FlatButton b = buttons[i];
                Size size = b.PreferredButtonSize();
                x -= size.Width;
                b.Bounds = new Rectangle(x, (Height - size.Height) / 2, size.Width, size.Height);
                x -= t.S(8);
            }
            buttonsLeft = x;
            Invalidate();
        }

        public void Relabel(FlatButton b, string text)
        {
            b.SetText(text);
            LayoutButtons();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutButtons();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int size = t.S(32);
            RectangleF box = new RectangleF(t.S(16), (Height - size) / 2, size, size);
            Ui.Fill(g, Palette.Indigo, box, t.F(8));
            if (mark == MarkGlyph.Chip) DrawChip(g, box);

            int x = (int)box.Right + t.S(12);
            int titleH = Ui.Measure("Ag", t.Title).Height;
            int subH = Ui.Measure("Ag", t.Small).Height;
            int y = (Height - titleH - subH) / 2;
            int width = Math.Max(0, buttonsLeft - t.S(8) - x);
            Ui.TextFit(g, AppInfo.ProductName, t.Title, Palette.Text, x, y, width);
            if (!string.IsNullOrEmpty(subtitle)) Ui.TextFit(g, subtitle, t.Small, Palette.Muted, x, y + titleH, width);

            using (Pen line = new Pen(Palette.Border))
            {
                g.DrawLine(line, 0, Height - 1, Width, Height - 1);
            }
        }

        /// <summary>A processor: a square die with three pins on each side and a solid core.</summary>
        private void DrawChip(Graphics g, RectangleF box)
        {
            float s = box.Width;
            RectangleF die = new RectangleF(box.X + s * 0.3f, box.Y + s * 0.3f, s * 0.4f, s * 0.4f);
            using (Pen pen = new Pen(Color.White, Math.Max(1.5f, s * 0.06f)))
            {
                g.DrawRectangle(pen, die.X, die.Y, die.Width, die.Height);
                float pin = s * 0.1f;
                for (int i = 1; i <= 3; i++)
                {
                    float along = die.Width * i / 4f;
                    g.DrawLine(pen, die.X + along, die.Y, die.X + along, die.Y - pin);
                    g.DrawLine(pen, die.X + along, die.Bottom, die.X + along, die.Bottom + pin);
                    g.DrawLine(pen, die.X, die.Y + along, die.X - pin, die.Y + along);
                    g.DrawLine(pen, die.Right, die.Y + along, die.Right + pin, die.Y + along);
                }
            }
            using (Brush core = new SolidBrush(Color.White))
            {
                g.FillRectangle(core, die.X + die.Width * 0.3f, die.Y + die.Height * 0.3f, die.Width * 0.4f, die.Height * 0.4f);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) tips.Dispose();
            base.Dispose(disposing);
        }
    }
}
