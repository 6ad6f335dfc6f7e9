using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;

namespace LanmeLio.Kit
{
    /// <summary>One line of a chart: evenly spaced points, NaN for a gap.</summary>
    internal sealed class ChartSeries
    {
        public ChartSeries(string name, Color color, double[] values)
        {
            Name = name;
            Color = color;
            Values = values ?? new double[0];
        }

        public string Name { get; }
        public Color Color { get; }
        public double[] Values { get; }
    }

    /// <summary>A dashed horizontal reference line with a label.</summary>
    internal sealed class ChartLine
    {
        public ChartLine(double value, string label, Color color)
        {
            Value = value;
            Label = label;
            Color = color;
        }

        public double Value { get; }
        public string Label { get; }
        public Color Color { get; }
    }

    /// <summary>A line chart with a labelled y axis, reference lines and a legend under the plot.</summary>
    internal sealed class ChartCard : CardBase
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        private ChartSeries[] series = new ChartSeries[0];
        private ChartLine[] lines = new ChartLine[0];

        public ChartCard(Theme t, string title) : base(t) { Title = title; }

        /// <summary>Suffix of the axis labels, e.g. "%" or " GHz".</summary>
        public string YUnit { get; set; }

        /// <summary>Axis ends; null fits the data.</summary>
        public double? YMin { get; set; }
        public double? YMax { get; set; }

        /// <summary>Number format of the axis labels (invariant culture).</summary>
        public string YFormat { get; set; }

        /// <summary>Shown instead of the plot when no series has a point.</summary>
        public string EmptyText { get; set; }

        /// <summary>The series to draw; null, none or only gaps shows EmptyText. Line charts draw no x labels, so labels is unused.</summary>
        public void SetData(IEnumerable<ChartSeries> data, IEnumerable<string> labels)
        {
            series = data != null ? data.ToArray() : new ChartSeries[0];
            Invalidate();
        }

        /// <summary>Reference lines; null clears them.</summary>
        public void SetLines(IEnumerable<ChartLine> list)
        {
            lines = list != null ? list.ToArray() : new ChartLine[0];
            Invalidate();
        }

        private int PlotHeight { get { return T.S(150); } }

        public override int MeasureHeight(int width)
        {
            return Pad + TitleHeight + PlotHeight + T.S(12) + Ui.Measure("Ag", T.Small).Height + Pad;
        }

        /// <summary>A step of 1, 2, 2.5 or 5 times a power of ten, at least raw.</summary>
        private static double NiceStep(double raw)
        {
            double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double n = raw / mag;
            return (n <= 1 ? 1 : n <= 2 ? 2 : n <= 2.5 ? 2.5 : n <= 5 ? 5 : 10) * mag;
        }

        private string Label(double v)
        {
            return v.ToString(YFormat ?? "0.##", C) + YUnit;
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle r = ContentRect;
            int smallH = Ui.Measure("Ag", T.Small).Height;
            if (series.All(x => x.Values.All(Double.IsNaN)))
            {
                string text = EmptyText ?? "No data yet.";
                Size s = Ui.Measure(text, T.Body);
                Ui.TextFit(g, text, T.Body, Palette.Muted, r.Left + Math.Max(0, (r.Width - s.Width) / 2), r.Top + (PlotHeight - s.Height) / 2, r.Width);
                return;
            }

            // The range: fixed ends where given, else the data (and reference lines) rounded out to a step.
            double[] all = series.SelectMany(x => x.Values).Where(v => !Double.IsNaN(v) && !Double.IsInfinity(v))
                .Concat(lines.Select(l => l.Value)).ToArray();
            double lo = YMin ?? (all.Length > 0 ? all.Min() : 0);
            double hi = YMax ?? (all.Length > 0 ? all.Max() : lo + 1);
            if (hi <= lo) hi = lo + 1;
            double step = NiceStep((hi - lo) / 5);
            if (!YMin.HasValue) lo = Math.Floor(lo / step) * step;
            if (!YMax.HasValue) hi = lo + Math.Ceiling((hi - lo) / step - 1e-9) * step;

            int labelW = 0;
            for (double v = lo; v <= hi + step * 1e-6; v += step) labelW = Math.Max(labelW, Ui.Measure(Label(v), T.Small).Width);
            RectangleF plot = new RectangleF(r.Left + labelW + T.S(8), r.Top + smallH / 2, r.Width - labelW - T.S(8), PlotHeight - smallH);
            Func<double, float> yOf = v => (float)(plot.Bottom - (v - lo) / (hi - lo) * plot.Height);

            using (Pen grid = new Pen(Palette.Border))
            {
                for (double v = lo; v <= hi + step * 1e-6; v += step)
                {
                    float y = yOf(v);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    string text = Label(v);
                    Ui.TextAt(g, text, T.Small, Palette.Faint, (int)plot.Left - T.S(8) - Ui.Measure(text, T.Small).Width, (int)(y - smallH / 2f));
                }
            }

            GraphicsState state = g.Save();
            g.SetClip(RectangleF.Inflate(plot, 0, T.F(2)));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (ChartLine l in lines)
            {
                float y = yOf(l.Value);
                using (Pen pen = new Pen(l.Color, T.F(1)) { DashStyle = DashStyle.Dash })
                    g.DrawLine(pen, plot.Left, y, plot.Right, y);
            }
            foreach (ChartSeries s in series)
            {
                int n = s.Values.Length;
                if (n == 0) continue;
                float dx = n > 1 ? plot.Width / (n - 1) : 0;
                using (Pen pen = new Pen(s.Color, T.F(2)) { LineJoin = LineJoin.Round })
                using (SolidBrush dot = new SolidBrush(s.Color))
                {
                    // Runs of real values between NaN gaps; a lone point is a dot.
                    List<PointF> run = new List<PointF>();
                    for (int i = 0; i <= n; i++)
                    {
                        if (i < n && !Double.IsNaN(s.Values[i]))
                        {
                            run.Add(new PointF(plot.Left + dx * i, yOf(s.Values[i])));
                            continue;
                        }
                        if (run.Count > 1) g.DrawLines(pen, run.ToArray());
                        else if (run.Count == 1) g.FillEllipse(dot, run[0].X - T.F(2), run[0].Y - T.F(2), T.F(4), T.F(4));
                        run.Clear();
                    }
                }
            }
            g.Restore(state);

            // Reference labels sit above their line at the right.
            foreach (ChartLine l in lines)
            {
                if (l.Value < lo || l.Value > hi || String.IsNullOrEmpty(l.Label)) continue;
                int w = Ui.Measure(l.Label, T.Small).Width;
                Ui.TextAt(g, l.Label, T.Small, l.Color, (int)plot.Right - w - T.S(4), (int)yOf(l.Value) - smallH - T.S(1));
            }

            // Legend: a short stroke of each colour and its name.
            int x = (int)plot.Left;
            int ly = r.Top + PlotHeight + T.S(12);
            foreach (ChartSeries s in series)
            {
                int w = Ui.Measure(s.Name, T.Small).Width;
                if (x + T.S(18) + w > r.Right) break;
                Ui.Fill(g, s.Color, new RectangleF(x, ly + smallH / 2f - T.F(1.5f), T.F(12), T.F(3)), T.F(1.5f));
                Ui.TextAt(g, s.Name, T.Small, Palette.Muted, x + T.S(18), ly);
                x += T.S(18) + w + T.S(16);
            }
        }
    }
}
