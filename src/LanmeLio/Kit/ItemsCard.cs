using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>One row of an ItemsCard.</summary>
    internal sealed class Item
    {
        public Item(Tone tone, string title, string detail)
        {
            Tone = tone;
            Title = title;
            Detail = detail;
        }

        public Tone Tone { get; set; }
        public string Title { get; }
        public string Detail { get; set; }

        /// <summary>An icon-font glyph in the tone mark; without one the mark is a dot.</summary>
        public string Glyph { get; set; }

        /// <summary>Right-aligned on the title line.</summary>
        public string Value { get; set; }

        public List<KeyValuePair<string, Tone>> Chips { get; } = new List<KeyValuePair<string, Tone>>();
        public string ActionText { get; private set; }
        public string ActionGlyph { get; private set; }
        public Action OnAction { get; private set; }

        public void Chip(string text, Tone tone)
        {
            Chips.Add(new KeyValuePair<string, Tone>(text, tone));
        }

        /// <summary>A button under the detail.</summary>
        public void WithAction(string text, string glyph, Action onClick)
        {
            ActionText = text;
            ActionGlyph = glyph;
            OnAction = onClick;
        }
    }

    /// <summary>
    /// A list of items, each with a tone mark, a title with a value at the right, chips, a wrapped
    /// detail and an optional action button, separated by thin lines.
    /// </summary>
    internal sealed class ItemsCard : CardBase
    {
        private List<Item> items = new List<Item>();
        private readonly Dictionary<Item, FlatButton> actions = new Dictionary<Item, FlatButton>();

        public ItemsCard(Theme t, string title) : base(t) { Title = title; }

        public string EmptyText { get; set; }

        public IReadOnlyList<Item> Items { get { return items; } }

        public void SetItems(IEnumerable<Item> list)
        {
            foreach (FlatButton b in actions.Values)
            {
                Controls.Remove(b);
                b.Dispose();
            }
            actions.Clear();
            items = list != null ? new List<Item>(list) : new List<Item>();
            foreach (Item it in items)
            {
                if (it.ActionText == null) continue;
                FlatButton b = new FlatButton(T, it.ActionText, ButtonKind.Secondary, it.ActionGlyph);
                Action onClick = it.OnAction;
                b.Click += delegate { if (onClick != null) onClick(); };
                AddButton(b);
                actions[it] = b;
            }
            LayoutChildren();
            Invalidate();
        }

        private int MarkSize { get { return T.S(32); } }
        private int TextLeft { get { return MarkSize + T.S(12); } }

        /// <summary>Space between items; the separator line runs through its middle.</summary>
        private int Between { get { return T.S(24); } }

        private int ChipsTop { get { return Ui.Measure("Ag", T.BodyBold).Height + T.S(6); } }

        private int DetailTop(Item it)
        {
            return it.Chips.Count > 0 ? ChipsTop + Ui.ChipSize(T, "Ag").Height + T.S(6) : ChipsTop - T.S(2);
        }

        private int ButtonTop(Item it, int textW)
        {
            int h = Ui.WrappedHeight(it.Detail, T.Body, textW);
            return DetailTop(it) + h + (h > 0 ? T.S(10) : T.S(4));
        }

        private int ItemHeight(Item it, int textW)
        {
            FlatButton b;
            int h = actions.TryGetValue(it, out b)
                ? ButtonTop(it, textW) + b.Height
                : DetailTop(it) + Ui.WrappedHeight(it.Detail, T.Body, textW);
            return Math.Max(MarkSize, h);
        }

        public override int MeasureHeight(int width)
        {
            if (items.Count == 0) return Pad + TitleHeight + T.S(36) + Pad;
            int textW = Math.Max(10, width - Pad * 2 - TextLeft);
            int h = Pad + TitleHeight;
            foreach (Item it in items) h += ItemHeight(it, textW) + Between;
            return h - Between + Pad;
        }

        protected override void LayoutChildren()
        {
            if (actions.Count == 0) return;
            int textW = Math.Max(10, Width - Pad * 2 - TextLeft);
            int y = Pad + TitleHeight;
            foreach (Item it in items)
            {
                FlatButton b;
                if (actions.TryGetValue(it, out b)) b.Location = new Point(Pad + TextLeft, y + ButtonTop(it, textW));
                y += ItemHeight(it, textW) + Between;
            }
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle r = ContentRect;
            if (items.Count == 0)
            {
                Ui.TextFit(g, EmptyText ?? "Nothing to show.", T.Body, Palette.Muted, r.Left, r.Top + T.S(6), r.Width);
                return;
            }
            int x = r.Left + TextLeft;
            int textW = Math.Max(10, r.Width - TextLeft);
            int y = r.Top;
            for (int i = 0; i < items.Count; i++)
            {
                Item it = items[i];
                if (i > 0)
                {
                    using (Pen pen = new Pen(Palette.Border))
                        g.DrawLine(pen, x, y - Between / 2, r.Right, y - Between / 2);
                }
                Ui.Mark(g, T, it.Glyph, Palette.Of(it.Tone), new RectangleF(r.Left, y, MarkSize, MarkSize));

                // The value takes at most half the line, so the title always shows.
                int valueW = String.IsNullOrEmpty(it.Value) ? 0 : Math.Min(Ui.Measure(it.Value, T.Body).Width, textW / 2);
                int dy = Ui.Measure("Ag", T.BodyBold).Height - Ui.Measure("Ag", T.Body).Height;
                Ui.TextFit(g, it.Title, T.BodyBold, Palette.Text, x, y, textW - valueW - (valueW > 0 ? T.S(12) : 0));
                if (valueW > 0) Ui.TextFit(g, it.Value, T.Body, Palette.Muted, r.Right - valueW, y + dy, valueW);

                int cx = x;
                foreach (KeyValuePair<string, Tone> chip in it.Chips)
                {
                    // Chips stay on one line; those that don't fit are left out.
                    if (cx + Ui.ChipSize(T, chip.Key).Width > r.Right) break;
                    cx += Ui.Chip(g, T, chip.Key, chip.Value, cx, y + ChipsTop) + T.S(6);
                }

                int dh = Ui.WrappedHeight(it.Detail, T.Body, textW);
                Ui.Wrapped(g, it.Detail, T.Body, Palette.Muted, new Rectangle(x, y + DetailTop(it), textW, dh));
                y += ItemHeight(it, textW) + Between;
            }
        }
    }
}
