using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace LanmeLio.Kit
{
    /// <summary>Scale and fonts for one window: design units are pixels at 96 DPI.</summary>
    internal sealed class Theme
    {
        private const string Face = "Segoe UI";   // where missing, GDI+ picks the default sans-serif
        private const string IconFace = "Segoe Fluent Icons";

        private readonly float scale;
        private readonly bool hasIcons;
        private readonly Dictionary<float, Font> glyphFonts = new Dictionary<float, Font>();

        public Theme()
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
            hasIcons = FontFamily.Families.Any(f => f.Name == IconFace);
            // Point sizes follow the DPI by themselves.
            Body = new Font(Face, 9.75f);
            BodyBold = new Font(Face, 9.75f, FontStyle.Bold);
            Small = new Font(Face, 8.25f);
            SmallBold = new Font(Face, 8.25f, FontStyle.Bold);
            Title = new Font(Face, 11.25f, FontStyle.Bold);
            Big = new Font(Face, 18f, FontStyle.Bold);
        }

        public Font Body { get; }
        public Font BodyBold { get; }
        public Font Small { get; }
        public Font SmallBold { get; }
        public Font Title { get; }

        /// <summary>The headline figure of a stat card.</summary>
        public Font Big { get; }

        public int S(int units) { return (int)Math.Round(units * scale); }

        public float F(float units) { return units * scale; }

        /// <summary>The icon font at a size in design units, or null where it isn't installed.</summary>
        public Font GlyphFont(float size)
        {
            if (!hasIcons) return null;
            Font f;
            if (!glyphFonts.TryGetValue(size, out f))
            {
                f = new Font(IconFace, F(size), GraphicsUnit.Pixel);
                glyphFonts[size] = f;
            }
            return f;
        }
    }
}
