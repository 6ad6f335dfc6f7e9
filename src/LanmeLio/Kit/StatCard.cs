using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>One headline figure: a label, the value with its unit, an optional bar and a caption line.</summary>
    internal sealed class StatCard : CardBase
    {
        private string label, value, unit, caption, chip;
        private Tone tone;
        private double? fraction;

        public StatCard(Theme t, string label) : base(t)
        {
            this.label = label;
            Span = 3;   // four to a row
        }

        public string Label
        {
            get { return label; }
            set { label = value; Invalidate(); }
        }

        /// <summary>0..1 for the bar under the value; null hides it.</summary>
        public double? Fraction
        {
            get { return fraction; }
            set { fraction = value; Invalidate(); }
        }

        /// <summary>A chip at the right of the label line; null hides it.</summary>
        public string ChipText
        {
            get { return chip; }
            set { chip = value; Invalidate(); }
        }

        public void Set(string value, string unit, string caption, Tone tone)
        {
            this.value = value;
            this.unit = unit;
            this.caption = caption;
            this.tone = tone;
            Invalidate();
        }

        private int LabelHeight { get { return Ui.ChipSize(T, "Ag").Height; } }

        // The bar's slot is always kept, so stat cards in a row line up.
        public override int MeasureHeight(int width)
        {
            return Pad + LabelHeight + T.S(4) + Ui.Measure("8", T.Big).Height + T.S(10) + T.S(6) + T.S(10) + Ui.Measure("Ag", T.Small).Height + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle r = ContentRect;
            int y = r.Top;
            int chipW = String.IsNullOrEmpty(chip) ? 0 : Math.Min(Ui.ChipSize(T, chip).Width, r.Width / 2);
            int lh = Ui.Measure("Ag", T.SmallBold).Height;
            Ui.TextFit(g, label, T.SmallBold, Palette.Muted, r.Left, y + (LabelHeight - lh) / 2, r.Width - chipW - (chipW > 0 ? T.S(8) : 0));
            if (chipW > 0) Ui.Chip(g, T, chip, Tone.Neutral, r.Right - chipW, y);
            y += LabelHeight + T.S(4);

            Color vc = tone == Tone.Warn || tone == Tone.Bad ? Palette.Of(tone) : Palette.Text;
            Size vs = Ui.Measure(value ?? "—", T.Big);
            int vw = Math.Min(vs.Width, r.Width);
            Ui.TextFit(g, value ?? "—", T.Big, vc, r.Left, y, vw);
            if (!String.IsNullOrEmpty(unit) && vw < r.Width - T.S(12))
            {
                // The unit shares the value's bottom line.
                int uh = Ui.Measure("Ag", T.Body).Height;
                Ui.TextFit(g, unit, T.Body, Palette.Muted, r.Left + vw + T.S(6), y + vs.Height - uh - T.S(3), r.Width - vw - T.S(6));
            }
            y += vs.Height + T.S(10);

            if (fraction.HasValue)
            {
                Color fill = tone == Tone.Neutral ? Palette.Indigo : Palette.Of(tone);
                Ui.Bar(g, new RectangleF(r.Left, y, r.Width, T.F(6)), fraction.Value, fill, Palette.Track);
            }
            y += T.S(6) + T.S(10);
            Ui.TextFit(g, caption, T.Small, Palette.Muted, r.Left, y, r.Width);
        }
    }
}
