/*
 * Holds a titled, ordered list of label/value rows. Add skips any null or empty value and returns
 * the same section, so optional facts can be chained without checks.
 */
using System.Collections.Generic;

namespace LanmeLio.SysInfo
{
    /// <summary>An ordered group of label/value rows for the details pane.</summary>
    internal sealed class Section
    {
        public Section(string title) { Title = title; Rows = new List<KeyValuePair<string, string>>(); }
        public string Title { get; private set; }
        public List<KeyValuePair<string, string>> Rows { get; private set; }
        public Section Add(string label, string value)
        {
            if (!string.IsNullOrEmpty(value)) Rows.Add(new KeyValuePair<string, string>(label, value));
            return this;
        }
    }
}
