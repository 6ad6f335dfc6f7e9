using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>A one-message strip: a tone mark, wrapped text and an optional action at the right.</summary>
    internal sealed class NoticeCard : CardBase
    {
        private Tone tone;
        private string message;
        private Action action;
        private bool hasAction;   // not button.Visible, which reads false while the card is hidden
        private readonly FlatButton button;

        public NoticeCard(Theme t) : base(t)
        {
            button = new FlatButton(t, "", ButtonKind.Secondary, null);
            button.Visible = false;
            button.Click += delegate { if (action != null) action(); };
            AddButton(button);
        }

        public bool HasContent { get { return message != null; } }

        /// <summary>Shows the notice; a null text clears it.</summary>
        public void Set(Tone tone, string text, string actionText, Action onAction)
        {
            this.tone = tone;
            message = text;
            action = onAction;
            Accent = Palette.Of(tone);
            hasAction = actionText != null;
            button.Visible = hasAction;
            if (actionText != null) button.SetText(actionText);
            LayoutChildren();
            Invalidate();
        }

        private int MarkSize { get { return T.S(28); } }

        private int TextWidth(int width)
        {
            int w = width - Pad * 2 - MarkSize - T.S(12);
            if (hasAction) w -= button.Width + T.S(16);
            return Math.Max(10, w);
        }

        public override int MeasureHeight(int width)
        {
            int h = Math.Max(MarkSize, Ui.WrappedHeight(message, T.Body, TextWidth(width)));
            if (hasAction) h = Math.Max(h, button.Height);
            return Pad + h + Pad;
        }

        protected override void LayoutChildren()
        {
            if (hasAction) button.Location = new Point(Width - Pad - button.Width, (Height - button.Height) / 2);
        }

        protected override void PaintContent(Graphics g)
        {
            Color c = Palette.Of(tone);
            Ui.Mark(g, T, Ui.ToneGlyph(tone), c, new RectangleF(Pad + T.S(2), (Height - MarkSize) / 2, MarkSize, MarkSize));
            int tw = TextWidth(Width);
            int th = Ui.WrappedHeight(message, T.Body, tw);
            Ui.Wrapped(g, message, T.Body, Palette.Text, new Rectangle(Pad + T.S(2) + MarkSize + T.S(12), (Height - th) / 2, tw, th));
        }
    }
}
