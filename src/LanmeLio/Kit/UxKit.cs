/*
 * Declares the UI kit's shared vocabulary: button and chart variants, named icon code points, mark
 * glyphs and tone levels. It holds only constants and enums, with no behaviour of its own.
 */
namespace LanmeLio.Kit
{
    /// <summary>
    /// Members have no explicit values, so each takes its position from zero; reordering them
    /// changes the numbers behind any stored or cast value.
    /// </summary>
    internal enum ButtonKind
    {
        Primary,
        Secondary,
        Link,
    }

    /// <summary>
    /// Line is 0, so an unset ChartKind field reads as Line.
    /// </summary>
    internal enum ChartKind
    {
        Line,
        Bars,
    }

    // Segoe Fluent Icons code points.
    internal static class Glyphs
    {
        /// <summary>
        /// Each constant is a one-character string holding a Private Use Area code point, so it
        /// shows as an icon only in a font that defines that code point.
        /// </summary>
        public const string Refresh = "\uE72C";
        public const string Play = "\uE768";
        public const string Stop = "\uE71A";
        public const string Globe = "\uE774";
        public const string More = "\uE712";
        public const string Save = "\uE74E";
        public const string Share = "\uE72D";
        public const string Copy = "\uE8C8";
        public const string Open = "\uE8E5";
        public const string Computer = "\uE7F8";
        public const string Battery = "\uE850";
        public const string Keyboard = "\uE765";
        public const string Camera = "\uE714";
        public const string Microphone = "\uE720";
        public const string Speaker = "\uE767";
        public const string Display = "\uE7F4";
        public const string Wifi = "\uE701";
        public const string Bluetooth = "\uE702";
        public const string Usb = "\uE88E";
        public const string HardDrive = "\uEDA2";
        public const string Memory = "\uE964";
        public const string Processor = "\uE950";
        public const string Settings = "\uE713";
        public const string Shield = "\uEA18";
        public const string Warning = "\uE7BA";
        public const string Info = "\uE946";
        public const string CheckMark = "\uE73E";
        public const string Cancel = "\uE711";
        public const string Cart = "\uE7BF";
        public const string Link = "\uE71B";
        public const string Plug = "\uE83E";
        public const string Lightning = "\uE945";
        public const string Fan = "\uE9CA";
        public const string Temperature = "\uE9CA";
        public const string Chart = "\uE9D2";
        public const string Clock = "\uE823";
        public const string Mouse = "\uE962";
        public const string Touchpad = "\uEFA5";
        public const string Upload = "\uE898";
        public const string Download = "\uE896";
        public const string Help = "\uE897";
        public const string Star = "\uE734";
    }

    /// <summary>
    /// A separate set from Glyphs: these members carry no code point here and must be mapped to a
    /// drawing wherever they are rendered.
    /// </summary>
    internal enum MarkGlyph
    {
        Bolt,
        Magnifier,
        ArrowUp,
        Disk,
        Plug,
        Thermo,
        Usb,
        Wifi,
        Display,
        Info,
        Gauge,
        Pie,
        Chip,
        Alert,
        Keys,
        Scan,
        Bell,
    }

    /// <summary>
    /// Neutral is 0, so a Tone that is never assigned reads as Neutral.
    /// </summary>
    internal enum Tone
    {
        Neutral,
        Good,
        Warn,
        Bad,
        Info,
        Accent,
    }
}
