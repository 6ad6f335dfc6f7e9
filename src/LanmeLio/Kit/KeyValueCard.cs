using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>Label/value rows: keys in a muted column, values wrapped beside them.</summary>
    internal sealed class KeyValueCard : CardBase
    {
        private sealed class Row
        {
            public string Key, Value;
            public Tone Tone;
        }

        private readonly List<Row> list = new List<Row>();

        public KeyValueCard(Theme t, string title) : base(t) { Title = title; }

        public void Clear()
        {
            list.Clear();
            Invalidate();
        }

        /// <summary>Adds a row; a null or empty value adds nothing.</summary>
        public void Add(string key, string value)
        {
            Add(key, value, Tone.Neutral);
        }

        /// <summary>Adds a row whose value is coloured by its tone (Neutral keeps the text colour).</summary>
        public void Add(string key, string value, Tone tone)
        {
            if (String.IsNullOrEmpty(value)) return;
            list.Add(new Row { Key = key, Value = value, Tone = tone });
            Invalidate();
        }

        private int KeyWidth(int inner)
        {
            int w = 0;
            foreach (Row r in list) w = Math.Max(w, Ui.Measure(r.Key, T.Body).Width);
            return Math.Min(w, inner * 2 / 5);
        }

        private int Gap { get { return T.S(20); } }

        private int RowHeight(Row r, int valueW)
        {
            return Math.Max(Ui.Measure("Ag", T.Body).Height, Ui.WrappedHeight(r.Value, T.Body, valueW));
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            int valueW = Math.Max(10, inner - KeyWidth(inner) - Gap);
            int h = Pad + TitleHeight;
            foreach (Row r in list) h += RowHeight(r, valueW) + T.S(8);
            return h - (list.Count > 0 ? T.S(8) : 0) + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle c = ContentRect;
            int keyW = KeyWidth(c.Width);
            int valueX = c.Left + keyW + Gap;
            int valueW = Math.Max(10, c.Right - valueX);
            int y = c.Top;
            foreach (Row r in list)
            {
                int h = RowHeight(r, valueW);
                Ui.TextFit(g, r.Key, T.Body, Palette.Muted, c.Left, y, keyW);
                Color vc = r.Tone != Tone.Neutral ? Palette.Of(r.Tone) : Palette.Text;
                Ui.Wrapped(g, r.Value, T.Body, vc, new Rectangle(valueX, y, valueW, h));
                y += h + T.S(8);
            }
        }
    }
}
