/*
 * Checks the notes Notes.Build derives from SystemSpecs: their tone, title and detail, and the
 * link or settings page each opens. Tests start from DemoData.Specs, change one field at a time
 * and find a note by title prefix through Note, or by its glyph through MemoryNote. Links are
 * built from the site root plus the maker and model query.
 */
using System;
using System.Linq;
using LanmeLio.Kit;
using LanmeLio.SysInfo;
using Xunit;

public class NotesTests
{
    const string Site = "https://lanmelio.com/", Dell = "maker=Dell&model=Latitude%205420";

    static Note Note(SystemSpecs s, string title)
    {
        // SingleOrDefault returns null when no note starts with the title and throws if two do, so
        // each prefix must pick out exactly one note.
        return Notes.Build(s).SingleOrDefault(n => n.Title.StartsWith(title, StringComparison.Ordinal));
    }

    [Fact]
    public void DemoNotesOpenTheirPagesOrSettings()
    {
        var s = DemoData.Specs();
        // The demo specs yield three warnings and then two info notes, in that order.
        Assert.Equal("Warn Warn Warn Info Info", string.Join(" ", Notes.Build(s).Select(n => n.Tone)));
        Assert.Equal(Site + "battery?" + Dell + "&pn=DELL%201VX1H&wh=54", Note(s, "Battery holds 78% of").Url);
        Assert.Equal(Site + "ssd?" + Dell + "&interface=nvme&size=1000&current=512", Note(s, "Drive C: is almost full").Url);
        Assert.Equal(Site + "ram?" + Dell + "&type=DDR4&form=sodimm&speed=3200&size=16&count=2", Note(s, "Memory can be upgraded").Url);
        Assert.Equal(Site + "laptop?" + Dell, Note(s, "Parts for your Dell Latitude 5420").Url);
        var update = Note(s, "Windows 11 23H2 no longer gets security updates");
        Assert.Null(update.Url);
        Assert.Equal("ms-settings:windowsupdate", update.Settings);
        s.OsEdition = "ProfessionalEducation";   // Pro Education is serviced as Pro
        Assert.StartsWith("Home and Pro editions", Note(s, "Windows 11 23H2").Detail);
        s.OsEdition = "Education";
        Assert.StartsWith("Enterprise and Education editions", Note(s, "Windows 11 23H2").Detail);
        Assert.Equal(Site + "apps/system-info", SiteLinks.Go("/apps/system-info", null));
    }

    [Fact]
    public void WindowsTenEndIsFlaggedExceptOnLtscAndServer()
    {
        var s = DemoData.Specs();
        s.OsName = "Windows 10 Pro"; s.OsBuildNumber = 19045;
        var n = Note(s, "Windows 10 no longer");
        // The expected tone switches from Warn to Bad once today reaches a fixed end date, so the
        // test holds on either side of it.
        Assert.Equal(DateTime.Today >= new DateTime(2026, 10, 13) ? Tone.Bad : Tone.Warn, n.Tone);
        Assert.Equal(Site + "guide?topic=windows-11-upgrade", n.Url);
        // The EnterpriseS edition, and then a Server OS name, each suppress the note.
        s.OsEdition = "EnterpriseS";
        Assert.Null(Note(s, "Windows 10"));
        s.OsEdition = "Professional"; s.OsName = "Windows Server 2019 Standard";
        Assert.Null(Note(s, "Windows"));
    }

    static Note MemoryNote(long gib, bool soldered = false, long maxGib = 64)
    {
        var s = DemoData.Specs();
        // gib << 30 turns GiB into bytes: 7 << 30 = 7516192768.
        s.Memory.InstalledBytes = gib << 30;
        s.Memory.MaxBytes = maxGib << 30;
        if (soldered) { s.Memory.Soldered = true; s.Memory.Form = "Soldered"; }
        // The memory note is found by its glyph because its title changes with the amount.
        return Notes.Build(s).SingleOrDefault(n => n.Glyph == "\uE964");
    }

    [Fact]
    public void RamBelowEightIsBadBelowSixteenWarns()
    {
        // Below 8 GB is Bad and 8 to 15 GB warns. A soldered 8 GB gets no link, and there is no
        // note at 16 GB when the maximum is also 16, or at 32 GB.
        var seven = MemoryNote(7);
        Assert.Equal(Tone.Bad, seven.Tone);
        Assert.Equal("7 GB of RAM is not enough for Windows 11 today", seven.Title);
        Assert.Contains("2 of 2 slots in use", seven.Detail);
        Assert.EndsWith("&size=8&count=2", seven.Url);
        Assert.Equal(Tone.Warn, MemoryNote(8).Tone);
        Assert.Equal(Tone.Warn, MemoryNote(15).Tone);
        var soldered = MemoryNote(8, soldered: true);
        Assert.Null(soldered.Url);
        Assert.Contains("soldered", soldered.Detail);
        Assert.Null(MemoryNote(16, maxGib: 16));
        Assert.Null(MemoryNote(32));
    }

    [Fact]
    public void HardDiskAndLowFreeSpaceNotes()
    {
        // With the system disk turned into a 1000 GB SATA hard disk, the free-space link asks for
        // a 2000 GB SATA drive, twice the current size.
        var s = DemoData.Specs();
        s.Disks[0].Media = "HDD"; s.Disks[0].Bus = "SATA"; s.Disks[0].SizeBytes = 1000204886016L;
        var hdd = Note(s, "Windows runs from a hard disk");
        Assert.Equal(Tone.Warn, hdd.Tone);
        Assert.Equal(Site + "ssd?" + Dell + "&interface=sata&form=2.5in&size=1000&current=1000", hdd.Url);
        Assert.EndsWith("&interface=sata&size=2000&current=1000", Note(s, "Drive C:").Url);

        s = DemoData.Specs();
        var c = s.Volumes[0];
        // 4 GB free is Bad, 14.5 GB of 100 GB warns and 25 GB of 200 GB gives no note. A USB
        // system disk keeps the note but drops its link.
        c.FreeBytes = 4000000000L;
        Assert.Equal(Tone.Bad, Note(s, "Drive C:").Tone);
        c.SizeBytes = 100000000000L; c.FreeBytes = 14500000000L;
        Assert.Equal(Tone.Warn, Note(s, "Drive C:").Tone);
        c.SizeBytes = 200000000000L; c.FreeBytes = 25000000000L;
        Assert.Null(Note(s, "Drive C:"));
        c.FreeBytes = 5000000000L; s.Disks[0].Bus = "USB";
        Assert.Null(Note(s, "Drive C:").Url);
    }

    [Fact]
    public void DriveHealthAndBatteryWearNotes()
    {
        var s = DemoData.Specs();
        // Unhealthy is Bad and Warning warns; the other demo drive gets no note.
        s.Disks[1].Health = "Unhealthy";
        Assert.Equal(Tone.Bad, Note(s, "Samsung Portable SSD T7 reports").Tone);
        s.Disks[1].Health = "Warning";
        Assert.Equal(Tone.Warn, Note(s, "Samsung Portable SSD T7 reports").Tone);
        Assert.Null(Note(s, "SK hynix"));

        // The demo wear is 0.22. Setting FullMwh to 32000 against the 54 Wh design gives 32000 /
        // 54000 ≈ 59%, which is Bad, while 44000 gives no note.
        Assert.Equal(0.22, s.Battery.Wear.Value, 6);
        s.Battery.FullMwh = 32000; s.Battery.PartName = null;
        var bad = Note(s, "Battery holds");
        Assert.Equal(Tone.Bad, bad.Tone);
        Assert.Equal("Battery holds 59% of its original capacity", bad.Title);
        Assert.Equal(Site + "battery?" + Dell + "&wh=54", bad.Url);   // no part name, no pn
        s.Battery.FullMwh = 44000;
        Assert.Null(Note(s, "Battery holds"));
        // A zero design capacity leaves Wear null, so no battery note is built.
        s.Battery.FullMwh = 32000; s.Battery.DesignMwh = 0;
        Assert.Null(s.Battery.Wear);
        Assert.Null(Note(s, "Battery holds"));
    }
}
