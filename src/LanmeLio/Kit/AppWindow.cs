using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Which mark the header shows for the app.</summary>
    internal enum MarkStyle
    {
        SystemInfo,
    }

    /// <summary>
    /// The app's main window: a header bar with buttons, and a scrolling body that lays cards out on a
    /// 12-column grid by their Span.
    /// </summary>
    internal class AppWindow : Form
    {
        private const int Columns = 12;

        private readonly AppHeader header;
        private readonly Panel body;
        private CardBase[] cards = new CardBase[0];
        /// <summary>The busy or message card, made here and disposed once it is replaced.</summary>
        private CardBase transient;

        protected AppWindow(MarkStyle mark)
        {
            T = new Theme();
            Text = AppInfo.ProductName;
            Font = T.Body;
            BackColor = Palette.Background;
            StartPosition = FormStartPosition.CenterScreen;

            body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Palette.Background };
            body.SizeChanged += delegate { Relayout(); };
            header = new AppHeader(T, mark == MarkStyle.SystemInfo ? MarkGlyph.Chip : MarkGlyph.Info) { Dock = DockStyle.Top };
            // Docking runs from the last added control, so the header takes the top before the body fills the rest.
            Controls.Add(body);
            Controls.Add(header);
        }

        protected Theme T { get; }

        /// <summary>The window size in design units; applied when the window loads.</summary>
        protected Size InitialSize { get; set; }

        protected Size MinimumWindowSize { get; set; }

        /// <summary>Shown by the header's Privacy button.</summary>
        protected string PrivacyText { get; set; }

        protected AppHeader Header { get { return header; } }

        /// <summary>The app's page on lanmelio.com, as given to AddStandardButtons.</summary>
        internal string SitePath { get; private set; }

        /// <summary>Set once the window shows real content rather than a loading state.</summary>
        internal bool IsContentReady { get; private set; }

        protected override void OnLoad(EventArgs e)
        {
            if (!MinimumWindowSize.IsEmpty) MinimumSize = new Size(T.S(MinimumWindowSize.Width), T.S(MinimumWindowSize.Height));
            if (!InitialSize.IsEmpty)
            {
                Rectangle area = Screen.FromControl(this).WorkingArea;
                Size = new Size(Math.Min(T.S(InitialSize.Width), area.Width), Math.Min(T.S(InitialSize.Height), area.Height));
                CenterToScreen();
            }
            base.OnLoad(e);
        }

        protected FlatButton AddHeaderButton(string label, string glyph, ButtonKind kind, string tooltip, Action onClick)
        {
            FlatButton b = new FlatButton(T, label, kind, glyph);
            b.Click += delegate { onClick(); };
            header.AddButton(b, tooltip);
            return b;
        }

        /// <summary>The app's page on lanmelio.com and the privacy statement.</summary>
        protected void AddStandardButtons(string sitePath)
        {
            SitePath = sitePath;
            AddHeaderButton("Website", Glyphs.Globe, ButtonKind.Link, "This app's page on lanmelio.com", delegate
            {
                Links.Open(this, SiteLinks.Go(sitePath, null));
            });
            AddHeaderButton("Privacy", Glyphs.Shield, ButtonKind.Link, "What this app reads and sends", delegate
            {
                MessageBox.Show(this, PrivacyText, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        protected void SetSubtitle(string text)
        {
            header.SetSubtitle(text);
        }

        protected void ContentReady()
        {
            IsContentReady = true;
        }

        protected void ShowBusy(string title, string detail)
        {
            ShowMessage(Tone.Info, title, detail);
        }

        /// <summary>Replaces the content with a single message card, to which the caller may add actions.</summary>
        protected MessageCard ShowMessage(Tone tone, string title, string detail)
        {
            MessageCard card = new MessageCard(T, tone, title, detail);
            ShowCards(true, card);
            transient = card;
            return card;
        }

        /// <summary>Replaces the body's cards. Cards taken out are kept for reuse, not disposed.</summary>
        protected void ShowCards(bool scrollTop, params CardBase[] next)
        {
            body.SuspendLayout();
            foreach (CardBase c in cards)
            {
                if (Array.IndexOf(next, c) < 0) body.Controls.Remove(c);
            }
            if (transient != null && Array.IndexOf(next, transient) < 0)
            {
                transient.Dispose();
                transient = null;
            }
            cards = next;
            foreach (CardBase c in next)
            {
                if (c.Parent != body) body.Controls.Add(c);
            }
            if (scrollTop) body.AutoScrollPosition = Point.Empty;
            Relayout();
            body.ResumeLayout();
        }

        /// <summary>
        /// Fills each row left to right until the next card's Span no longer fits in 12 columns; a row
        /// is as tall as its tallest card. Widths leave room for the scrollbar, so they don't change
        /// when it appears.
        /// </summary>
        protected void Relayout()
        {
            int gap = T.S(12);
            int margin = T.S(16);
            int inner = Math.Max(T.S(120), body.Width - SystemInformation.VerticalScrollBarWidth - margin * 2);
            Point scroll = body.AutoScrollPosition;
            int y = margin;
            int i = 0;
            while (i < cards.Length)
            {
                int start = i;
                int used = 0;
                while (i < cards.Length && (i == start || used + SpanOf(cards[i]) <= Columns))
                {
                    used += SpanOf(cards[i]);
                    i++;
                }
                int rowHeight = 0;
                int col = 0;
                for (int k = start; k < i; k++)
                {
                    int x = margin + col * (inner + gap) / Columns;
                    col += SpanOf(cards[k]);
                    int width = margin + col * (inner + gap) / Columns - gap - x;
                    cards[k].Bounds = new Rectangle(x + scroll.X, y + scroll.Y, width, cards[k].Height);
                    rowHeight = Math.Max(rowHeight, cards[k].MeasureHeight(width));
                }
                for (int k = start; k < i; k++)
                {
                    cards[k].Height = rowHeight;
                }
                y += rowHeight + gap;
            }
            body.AutoScrollMinSize = new Size(0, y - gap + margin);
        }

        private static int SpanOf(CardBase c)
        {
            return Math.Max(1, Math.Min(Columns, c.Span));
        }
    }
}
