using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using LanmeLio.Kit;

/// <summary>
/// Cards that exist on one screen only, so they stay out of the shared kit.
///
/// The logic biases toward a per-core bar chart with a percentage under each core,
/// because scanning every core at a glance is exactly what a person using a CPU
/// monitor does, and a label under the bar removes any need to count.
/// </summary>
namespace LanmeLio.SysInfo
{
    /// <summary>
    /// Usage of one CPU core as a vertical bar with its value printed beneath.
    /// The bar is the context; the number is the reading — neither alone is enough.
    /// </summary>
    internal sealed class CoreBarsCard : CardBase
    {
        /// <summary>
        /// An empty array rather than null, so Count and painting never need a null check.
        /// </summary>
        private double[] values = new double[0];

        public CoreBarsCard(Theme t, string title) : base(t) { Title = title; }

        public string EmptyText { get; set; }

        public int Count { get { return values.Length; } }

        public void SetValues(double[] v)
        {
            // Null becomes empty, which shows EmptyText. The caller's array is kept as it is, not
            // copied, so each reading should arrive in its own array.
            values = v ?? new double[0];
            Invalidate();
        }

        /// <summary>
        /// Columns so the bars stay readable: many narrow columns on a wide window,
        /// fewer but roomier ones when it is narrow. Never squashes a bar to a sliver.
        /// </summary>
        private int Columns(int inner)
        {
            // At least one, so an empty card still yields a column and the divisions below never
            // hit zero.
            int cores = Math.Max(1, values.Length);
            // A column needs about 40 scaled units. Even a card narrower than that gets one
            // column.
            int maxCols = Math.Max(1, inner / T.S(40));
            if (cores <= maxCols) return cores;
            // Example at 1:1 scale: inner 300 gives maxCols 7. For 8 cores that is rows (8+6)/7 =
            // 2 and columns (8+1)/2 = 4, so two rows of 4 instead of 7 and 1.
            int rows = (cores + maxCols - 1) / maxCols;
            return (cores + rows - 1) / rows;   // spread evenly rather than leaving a ragged row
        }

        private int BarHeight { get { return T.S(58); } }

        /// <summary>One cell: the bar, then its percentage, then its core number underneath.</summary>
        private int CellHeight
        {
            // Must match the offsets in PaintContent: the bar, a 6 gap, the bold percent line,
            // then the core-number line.
            get { return BarHeight + T.S(6) + Ui.Measure("8", T.SmallBold).Height + Ui.Measure("8", T.Small).Height + T.S(2); }
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            // With no values, the height is the title plus room for one line of EmptyText.
            if (values.Length == 0) return Pad + TitleHeight + T.S(36) + Pad;
            int cols = Columns(inner);
            int rows = (values.Length + cols - 1) / cols;
            // The row pitch of CellHeight plus 14 must equal the step in PaintContent. There is
            // one gap fewer than there are rows.
            return Pad + TitleHeight + rows * CellHeight + (rows - 1) * T.S(14) + Pad - T.S(4);
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle r = ContentRect;
            if (values.Length == 0)
            {
                Ui.TextFit(g, EmptyText ?? "Waiting for the first reading…", T.Body, Palette.Muted, r.Left, r.Top + T.S(6), r.Width);
                return;
            }

            // Must reach the same column count as MeasureHeight, which uses the width minus Pad on
            // both sides. Otherwise the rows drawn won't fit the height reserved.
            int cols = Columns(r.Width);
            float colW = (float)r.Width / cols;
            float barW = Math.Min(colW * 0.5f, T.F(20));     // slender bars; labels carry the width
            int labelH = Ui.Measure("8", T.SmallBold).Height;

            for (int i = 0; i < values.Length; i++)
            {
                int row = i / cols, col = i % cols;
                float cx = r.Left + colW * col + colW / 2f;
                int top = r.Top + row * (CellHeight + T.S(14));
                RectangleF bar = new RectangleF(cx - barW / 2f, top, barW, BarHeight);

                // NaN reads as 0 and out-of-range values are clamped, so a fill never leaves its
                // track.
                double v = Double.IsNaN(values[i]) ? 0 : Math.Max(0, Math.Min(100, values[i]));
                Ui.Fill(g, Palette.Track, bar, T.F(4));
                float fillH = (float)(BarHeight * v / 100.0);
                // Below one pixel no fill is drawn, so 0% is a bare track. Above that the fill is
                // at least 3 tall. With a 58 bar, 1% gives 0.58 and draws nothing, while 2% gives
                // 1.16 and draws at 3.
                if (fillH >= 1)
                {
                    // Hot cores go amber.
                    Color tone = v >= 90 ? Palette.Amber : Palette.Indigo;
                    // Anchored to the bar's bottom so the fill grows upward.
                    Ui.Fill(g, tone, new RectangleF(bar.X, bar.Bottom - Math.Max(fillH, T.F(3)), barW, Math.Max(fillH, T.F(3))), T.F(4));
                }

                // The value under the bar as a whole number, and the core number under that.
                string pct = Math.Round(v).ToString("0", CultureInfo.InvariantCulture) + "%";
                int labelTop = top + BarHeight + T.S(6);
                Size ps = Ui.Measure(pct, T.SmallBold);
                Ui.TextAt(g, pct, T.SmallBold, Palette.Text, (int)(cx - ps.Width / 2f), labelTop);
                string num = i.ToString(CultureInfo.InvariantCulture);
                Size ns = Ui.Measure(num, T.Small);
                Ui.TextAt(g, num, T.Small, Palette.Faint, (int)(cx - ns.Width / 2f), labelTop + labelH);
            }
        }
    }

    /// <summary>
    /// One usage row: label, value, and a progress bar across the card width.
    /// </summary>
    internal sealed class UsageRow
    {
        public string Title { get; set; }
        public string Right { get; set; }
        public string Sub { get; set; }
        public double Fraction { get; set; }       // 0..1
        public Tone Tone { get; set; }
    }

    internal sealed class UsageListCard : CardBase
    {
        private readonly List<UsageRow> rows = new List<UsageRow>();

        public UsageListCard(Theme t, string title) : base(t) { Title = title; }

        public string EmptyText { get; set; }

        public void SetRows(IEnumerable<UsageRow> list)
        {
            rows.Clear();
            if (list != null) rows.AddRange(list);
            Invalidate();
        }

        /// <summary>
        /// Must mirror the offsets PaintContent uses: the title line, 7, the 8-tall bar, then 5 and
        /// the wrapped sub line if there is one, then 16 between rows.
        /// </summary>
        private int RowHeight(UsageRow r, int inner)
        {
            // title+value line, the bar, then an optional second line — the gap under the
            // bar is between the *bar* and the sub line, never between bar and title
            int h = Ui.Measure("Ag", T.BodyBold).Height + T.S(7) + T.S(8);
            if (!String.IsNullOrEmpty(r.Sub)) h += T.S(5) + Ui.WrappedHeight(r.Sub, T.Small, inner);
            return h + T.S(16);
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            if (rows.Count == 0) return Pad + TitleHeight + T.S(36) + Pad;
            int h = Pad + TitleHeight;
            foreach (UsageRow r in rows) h += RowHeight(r, inner);
            // Drops the 16 gap after the last row.
            return h + Pad - T.S(16);
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle r = ContentRect;
            if (rows.Count == 0)
            {
                Ui.TextFit(g, EmptyText ?? "Nothing to show.", T.Body, Palette.Muted, r.Left, r.Top + T.S(6), r.Width);
                return;
            }
            int y = r.Top;
            foreach (UsageRow row in rows)
            {
                int h = RowHeight(row, r.Width);
                // The value takes at most half the width. The title gets the rest less a 12 gap,
                // so a long value never hides the title.
                int rightW = String.IsNullOrEmpty(row.Right) ? 0 : Math.Min(Ui.Measure(row.Right, T.Body).Width, r.Width / 2);
                Ui.TextFit(g, row.Title, T.BodyBold, Palette.Text, r.Left, y, r.Width - rightW - T.S(12));
                if (rightW > 0) Ui.TextFit(g, row.Right, T.Body, Palette.Muted, r.Right - rightW, y, rightW);

                int barY = y + Ui.Measure("Ag", T.BodyBold).Height + T.S(7);
                Color fill = row.Tone == Tone.Accent ? Palette.Indigo : Palette.Of(row.Tone);
                Ui.Bar(g, new RectangleF(r.Left, barY, r.Width, T.F(8)), row.Fraction, fill, Palette.Track);

                // sub line sits BELOW the bar with its own clearance
                if (!String.IsNullOrEmpty(row.Sub))
                {
                    // Bar height 8 plus clearance 5, the same figures RowHeight adds.
                    int subY = barY + T.S(8) + T.S(5);
                    int subH = Ui.WrappedHeight(row.Sub, T.Small, r.Width);
                    Ui.Wrapped(g, row.Sub, T.Small, Palette.Muted, new Rectangle(r.Left, subY, r.Width, subH));
                }
                y += h;
            }
        }
    }

    /// <summary>
    /// A card of actions: wrapped text with a row of buttons beneath.
    /// Buttons are children, so they lay out and hit-test on their own.
    /// </summary>
    internal sealed class ActionsCard : CardBase
    {
        private string text;
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public ActionsCard(Theme t, string title) : base(t)
        {
            Title = title;
            Accent = Palette.Indigo;
        }

        public void SetText(string value) { text = value; Invalidate(); }

        public FlatButton AddAction(string label, ButtonKind kind, string glyph, Action onClick)
        {
            FlatButton b = new FlatButton(T, label, kind, glyph);
            // A null onClick is allowed; the button then does nothing.
            b.Click += delegate { if (onClick != null) onClick(); };
            AddButton(b);
            buttons.Add(b);
            // Relaid at once so a button added after the card is shown gets its place.
            LayoutChildren();
            return b;
        }

        private int TextLeft { get { return Pad; } }
        private int TextHeight(int width) { return Ui.WrappedHeight(text, T.Body, Math.Max(10, width - TextLeft - Pad)); }

        private List<Point> Flow(int width)
        {
            // wrap the button row so a narrow card stacks actions instead of clipping them
            List<Point> pos = new List<Point>();
            int inner = width - Pad;
            int x = TextLeft, y = 0, rowH = 0;
            foreach (FlatButton b in buttons)
            {
                // A hidden button keeps an empty slot so pos stays index-aligned with buttons.
                // Before the handle exists, Visible can read false for every button, so all of
                // them are still measured.
                if (!b.Visible && IsHandleCreated) { pos.Add(Point.Empty); continue; }
                Size s = b.PreferredButtonSize();
                // Wraps only if the row already holds a button, so a button wider than the card
                // gets a row to itself.
                if (x > TextLeft && x + s.Width > inner) { x = TextLeft; y += rowH + T.S(8); rowH = 0; }
                pos.Add(new Point(x, y));
                x += s.Width + T.S(8);
                rowH = Math.Max(rowH, s.Height);
            }
            // The extra last entry carries the total height of the button block. MeasureHeight
            // reads it, and LayoutChildren never reaches it.
            pos.Add(new Point(0, y + rowH));
            return pos;
        }

        public override int MeasureHeight(int width)
        {
            List<Point> pos = Flow(width);
            int btnH = pos[pos.Count - 1].Y;
            return Pad + TitleHeight + TextHeight(width) + (buttons.Count > 0 ? T.S(16) + btnH : 0) + Pad;
        }

        protected override void LayoutChildren()
        {
            if (buttons.Count == 0) return;
            List<Point> pos = Flow(Width);
            // Same stacking as MeasureHeight: title, text, a 16 gap, then the buttons.
            int top = Pad + TitleHeight + TextHeight(Width) + T.S(16);
            for (int i = 0; i < buttons.Count; i++)
            {
                buttons[i].SetTheme(T);
                buttons[i].Location = new Point(pos[i].X, top + pos[i].Y);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - TextLeft - Pad);
            int h = TextHeight(Width);
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(TextLeft, Pad + TitleHeight, inner, h));
        }
    }
}
