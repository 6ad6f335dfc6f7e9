using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>A full-width message: a tone mark, a title, wrapped detail and a row of actions.</summary>
    internal sealed class MessageCard : CardBase
    {
        private readonly Tone tone;
        private readonly string heading, detail;
        private readonly List<FlatButton> actions = new List<FlatButton>();

        public MessageCard(Theme t, Tone tone, string title, string detail) : base(t)
        {
            this.tone = tone;
            heading = title;
            this.detail = detail;
            Accent = Palette.Of(tone);
        }

        public FlatButton AddAction(string label, ButtonKind kind, string glyph, Action onClick)
        {
            FlatButton b = new FlatButton(T, label, kind, glyph);
            b.Click += delegate { if (onClick != null) onClick(); };
            AddButton(b);
            actions.Add(b);
            // The card may already be laid out without a button row.
            if (Width > 0) Height = Math.Max(Height, MeasureHeight(Width));
            LayoutChildren();
            return b;
        }

        private int MarkSize { get { return T.S(40); } }
        private int TextLeft { get { return Pad + MarkSize + T.S(16); } }
        private int TextWidth(int width) { return Math.Max(10, width - TextLeft - Pad); }
        private int HeadingHeight { get { return Ui.Measure("Ag", T.Title).Height + T.S(6); } }

        private int TextHeight(int width)
        {
            return HeadingHeight + Ui.WrappedHeight(detail, T.Body, TextWidth(width));
        }

        public override int MeasureHeight(int width)
        {
            int h = TextHeight(width) + (actions.Count > 0 ? T.S(16) + actions[0].Height : 0);
            return Pad + T.S(4) + Math.Max(MarkSize, h) + T.S(4) + Pad;
        }

        protected override void LayoutChildren()
        {
            int x = TextLeft;
            int y = Pad + T.S(4) + TextHeight(Width) + T.S(16);
            foreach (FlatButton b in actions)
            {
                b.Location = new Point(x, y);
                x += b.Width + T.S(8);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int top = Pad + T.S(4);
            Ui.Mark(g, T, Ui.ToneGlyph(tone), Palette.Of(tone), new RectangleF(Pad + T.S(4), top, MarkSize, MarkSize));
            int w = TextWidth(Width);
            Ui.TextFit(g, heading, T.Title, Palette.Text, TextLeft, top, w);
            Ui.Wrapped(g, detail, T.Body, Palette.Muted, new Rectangle(TextLeft, top + HeadingHeight, w, Ui.WrappedHeight(detail, T.Body, w)));
        }
    }
}
