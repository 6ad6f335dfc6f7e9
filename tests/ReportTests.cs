/*
 * Builds text and HTML reports from demo specs and checks their section order, key figures,
 * escaping and note links. It also checks that neither output contains the machine or user name.
 * Sections is the shared list of expected headings.
 */
using System;
using System.Linq;
using LanmeLio.SysInfo;
using Xunit;

public class ReportTests
{
    /// <summary>
    /// Headings in the order both reports must show them; the ampersand in one heading is why the
    /// HTML test escapes each heading before searching.
    /// </summary>
    internal static readonly string[] Sections = { "Processor", "Memory", "Graphics", "Displays", "Drives", "Volumes",
        "Motherboard & firmware", "Network adapters", "Devices", "Battery", "Windows" };

    // The computer and user names never appear (names too short to search for are skipped).
    static void NoNames(string report)
    {
        foreach (var name in new[] { Environment.MachineName, Environment.UserName })
            if (name.Length > 3) Assert.DoesNotContain(name, report, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void TextListsEverySectionWithoutNames()
    {
        var text = Report.Text(DemoData.Specs());
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        Assert.Equal("PC specs: Dell Latitude 5420 (Laptop)", lines[0]);
        Assert.Contains("Demo data, not this PC.", lines);
        // Keeping only lines that exactly match a heading and comparing them to Sections checks
        // that every heading appears, once, in this order.
        Assert.Equal(Sections, lines.Where(l => Sections.Contains(l)));
        Assert.Contains(lines, l => l.StartsWith("  Installed", StringComparison.Ordinal) && l.EndsWith(" 16 GB", StringComparison.Ordinal));
        Assert.Contains(lines, l => l.StartsWith("  C: (Windows)", StringComparison.Ordinal) && l.Contains("23.6 GB free of 511 GB"));
        NoNames(text);
    }

    [Fact]
    public void HtmlEscapesValuesAndLinksTheNotes()
    {
        var s = DemoData.Specs();
        // The first GPU name is overwritten with every character HTML must escape, so the report
        // may show it only in escaped form.
        s.Gpus[0].Name = "Iris <Xe> & \"Arc\"";
        var html = Report.Html(s, Notes.Build(s));
        foreach (var h in Sections) Assert.Contains("<h2>" + h.Replace("&", "&amp;") + "</h2>", html);
        Assert.Contains("Iris &lt;Xe&gt; &amp; &quot;Arc&quot;", html);
        Assert.DoesNotContain("<Xe>", html);
        Assert.Contains("<h2>Notes</h2>", html);
        Assert.Contains("<b>Battery holds 78% of its original capacity</b>", html);
        // Query values in the link are URL-encoded, a space becoming %20, and the ampersands
        // between parameters are HTML-escaped as &amp;.
        Assert.Contains("href=\"https://lanmelio.com/battery?maker=Dell&amp;model=Latitude%205420&amp;pn=DELL%201VX1H&amp;wh=54\"", html);
        NoNames(html);
    }
}
