using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>A light, calm palette.</summary>
    internal static class Palette
    {
        public static readonly Color Background = Color.FromArgb(244, 245, 248);
        public static readonly Color Surface = Color.White;
        public static readonly Color Border = Color.FromArgb(226, 228, 234);
        public static readonly Color Text = Color.FromArgb(30, 34, 48);
        public static readonly Color Muted = Color.FromArgb(96, 103, 120);
        public static readonly Color Faint = Color.FromArgb(150, 156, 170);
        public static readonly Color Track = Color.FromArgb(233, 235, 241);
        public static readonly Color Indigo = Color.FromArgb(79, 91, 213);
        public static readonly Color Green = Color.FromArgb(38, 150, 100);
        public static readonly Color Amber = Color.FromArgb(214, 137, 16);
        public static readonly Color Red = Color.FromArgb(210, 64, 64);
        public static readonly Color Sky = Color.FromArgb(40, 152, 214);

        /// <summary>Temperature lines, one colour per source.</summary>
        public static readonly Color[] Series =
        {
            Indigo, Amber, Green, Red, Sky,
            Color.FromArgb(142, 91, 208), Color.FromArgb(26, 156, 156), Color.FromArgb(208, 80, 142),
        };

        public static Color Of(Tone tone)
        {
            switch (tone)
            {
                case Tone.Good: return Green;
                case Tone.Warn: return Amber;
                case Tone.Bad: return Red;
                case Tone.Info: return Sky;
                case Tone.Accent: return Indigo;
                default: return Color.FromArgb(124, 134, 160);   // slate: visible as a bar, quiet as a dot
            }
        }

        /// <summary>The colour laid over the surface at the given opacity, for chip and icon backgrounds.</summary>
        public static Color Tint(Color c, int alpha)
        {
            return Color.FromArgb(
                (c.R * alpha + Surface.R * (255 - alpha)) / 255,
                (c.G * alpha + Surface.G * (255 - alpha)) / 255,
                (c.B * alpha + Surface.B * (255 - alpha)) / 255);
        }
    }
}
