/*
 * Checks the helpers that turn raw spec figures into display strings: cache, link and transfer
 * rates, byte sizes, uptime, memory, slots, disk kinds, firmware, board and network lines. The
 * figure tests run under the de-DE culture and restore the caller's culture in finally.
 */
using System;
using System.Globalization;
using LanmeLio.Kit;
using LanmeLio.SysInfo;
using Xunit;

public class SpecTextTests
{
    [Fact]
    public void FiguresAreInvariantWhateverTheUserCulture()
    {
        var old = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, so any culture-sensitive formatting would give 1,5
        // instead of 1.5 and fail these checks.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Cache takes kilobytes: 1536 / 1024 = 1.5 MB, 512 stays in KB, and zero gives null.
            Assert.Equal("1.5 MB", SpecText.Cache(1536));
            Assert.Equal("512 KB", SpecText.Cache(512));
            Assert.Null(SpecText.Cache(0));
            // Link takes bits per second in decimal steps: 2500000000 / 1e9 = 2.5 Gbps, and
            // 123400000 shows as 123 Mbps, not 123.4.
            Assert.Equal("1 Gbps", SpecText.Link(1000000000));
            Assert.Equal("2.5 Gbps", SpecText.Link(2500000000));
            Assert.Equal("123 Mbps", SpecText.Link(123400000));
            Assert.Equal("1.5 Mbps", SpecText.Link(1500000));
            Assert.Equal("1.5 GB/s", SpecText.Rate(1.5e9));
            Assert.Equal("2.5 MB/s", SpecText.Rate(2.5e6));
            Assert.Equal("—", SpecText.Rate(double.NaN));
            // Bits takes bytes per second: 12.5e6 × 8 = 100e6 bits, shown as 100 Mbps.
            Assert.Equal("100 Mbps", SpecText.Bits(12.5e6));
            // Drives are judged in decimal units, RAM in binary ones.
            Assert.Equal("23.6 GB", Fmt.Bytes(23622320128));
            // 17179869184 is 16 × 1024³, so Memory gives exactly 16 GB.
            Assert.Equal("16 GB", Fmt.Memory(17179869184));
        }
        finally { CultureInfo.CurrentCulture = old; }
    }

    [Fact]
    public void UptimeDropsMinutesAfterADay()
    {
        // Negative spans clamp to 0 min, and 59.9 minutes truncates to 59 rather than rounding up.
        Assert.Equal("0 min", SpecText.Uptime(TimeSpan.FromMinutes(-5)));
        Assert.Equal("59 min", SpecText.Uptime(TimeSpan.FromMinutes(59.9)));
        Assert.Equal("3 h 5 min", SpecText.Uptime(new TimeSpan(3, 5, 0)));
        // From one day on only days and hours remain: 26.5 h is 1 day 2 h with the 30 minutes
        // dropped, and day becomes days from two.
        Assert.Equal("1 day 2 h", SpecText.Uptime(TimeSpan.FromHours(26.5)));
        Assert.Equal("2 days 5 h", SpecText.Uptime(new TimeSpan(2, 5, 41, 0)));
    }

    [Fact]
    public void MemoryDiskAndSlotLines()
    {
        var s = DemoData.Specs();
        Assert.Equal("16 GB DDR4-3200 (2 × 8 GB)", SpecText.Memory(s));
        Assert.Equal("2 of 2 slots", SpecText.Slots(s.Memory));
        // With a 4 GB module beside two 8 GB ones, equal sizes are grouped as a count and the odd
        // size is appended after a plus.
        s.Memory.Modules.Add(new MemoryModule { Bytes = 4294967296L });
        s.Memory.InstalledBytes = 21474836480L;
        Assert.Equal("20 GB DDR4-3200 (2 × 8 GB + 4 GB)", SpecText.Memory(s));

        s = new SystemSpecs();
        var m = s.Memory;
        // Soldered memory replaces the slot count: the memory line ends in ", soldered" and Slots
        // says Soldered even though SlotsTotal is 1.
        m.InstalledBytes = 8589934592L; m.Type = "LPDDR5"; m.SpeedMts = 6400; m.Soldered = true; m.SlotsTotal = 1;
        m.Modules.Add(new MemoryModule { Bytes = 8589934592L });
        Assert.Equal("8 GB LPDDR5-6400, soldered", SpecText.Memory(s));
        Assert.Equal("Soldered", SpecText.Slots(s.Memory));
        Assert.Null(SpecText.Slots(new MemorySpec()));

        // Builds a disk with only bus and media set. NVMe implies SSD, ATA is shown as SATA,
        // missing media falls back to "drive", and a RAID bus is left out, leaving only the media.
        string Kind(string bus, string media = null) => SpecText.DiskKind(new DiskSpec { Bus = bus, Media = media });
        Assert.Equal("NVMe SSD", Kind("NVMe"));
        Assert.Equal("USB SSD", Kind("USB", "SSD"));
        Assert.Equal("USB drive", Kind("USB"));
        Assert.Equal("SCSI drive", Kind("SCSI"));
        Assert.Equal("SATA HDD", Kind("ATA", "HDD"));
        Assert.Equal("SSD", Kind("RAID", "SSD"));
    }

    [Fact]
    public void FirmwareBoardAndNetworkLines()
    {
        var s = DemoData.Specs();
        Assert.Equal("UEFI · Secure Boot on · TPM 2.0", SpecText.Firmware(s));
        // Under legacy BIOS, Secure Boot reads as not available rather than off, and an empty TPM
        // string counts as not found.
        s.Board.Firmware = "Legacy BIOS"; s.Board.SecureBoot = false; s.Board.Tpm = "";
        Assert.Equal("Legacy BIOS · Secure Boot off · no TPM", SpecText.Firmware(s));
        Assert.Equal("Not available (legacy BIOS)", SpecText.SecureBoot(s.Board));
        Assert.Equal("Not found", SpecText.Tpm(s.Board));

        Assert.Equal("Dell 0K0WTD", SpecText.Board(s.Board));
        // When the product already begins with the maker name, the maker is not repeated.
        Assert.Equal("ASUS PRIME B550-PLUS", SpecText.Board(new BoardSpec { Maker = "ASUS", Product = "ASUS PRIME B550-PLUS" }));

        // Details in brackets are kind, standard and link speed; a disconnected adapter shows "not
        // connected" instead, and a connected one with no speed shows only "connected".
        Assert.Equal("Intel Wi-Fi 6 AX201 160MHz (Wi-Fi, Wi-Fi 6, 1.2 Gbps)", SpecText.Net(s.Network[0]));
        Assert.Equal("Intel Ethernet Connection (13) I219-LM (Ethernet, not connected)", SpecText.Net(s.Network[1]));
        Assert.Equal("X (Ethernet, connected)", SpecText.Net(new NetSpec { Name = "X", Kind = "Ethernet", Connected = true }));
    }
}
