using LanmeLio.Kit;

namespace LanmeLio.SysInfo
{
    // A plain-language finding with an optional next step: a lanmelio.com Url or an
    // ms-settings: page in Settings.
    internal class Note
    {
        public Tone Tone { get; set; }
        public string Glyph { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string ActionText { get; set; }
        public string ActionGlyph { get; set; }
        public string Url { get; set; }
        public string Settings { get; set; }
    }
}
