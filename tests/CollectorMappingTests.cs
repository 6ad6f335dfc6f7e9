/*
 * Checks Collector's pure mapping helpers against fixed inputs: memory type codes,
 * integrated-graphics detection, CPU name cleanup and Wi-Fi standard naming. Each assertion pins
 * one input to one expected output, so no shared state or call order is involved.
 */
using LanmeLio.SysInfo;
using Xunit;

public class CollectorMappingTests
{
    [Fact]
    public void MemoryTypeNamePrefersSmbiosThenLegacy()
    {
        Assert.Equal("DDR2", Collector.MemoryTypeName(20, 0));   // SMBIOS 20 is DDR2 FB-DIMM
        // When both codes are set, the SMBIOS code wins: 34 gives DDR5, although the legacy 24 on
        // its own gives DDR3 on the next line.
        Assert.Equal("DDR5", Collector.MemoryTypeName(34, 24));
        Assert.Equal("DDR3", Collector.MemoryTypeName(0, 24));
        Assert.Equal("DDR", Collector.MemoryTypeName(2, 20));
        // Zero in both codes yields null rather than a guessed name.
        Assert.Null(Collector.MemoryTypeName(0, 0));
    }

    [Fact]
    public void IsIntegratedKnowsArcApusAndSmallFrameBuffers()
    {
        // The two discrete-card names count as not integrated even with a zero frame buffer. A
        // name the helper doesn't know, with a 268435456-byte frame buffer, counts as integrated,
        // but the basic display adapter with the same size does not.
        Assert.False(Collector.IsIntegrated("Intel Arc A770 Graphics", 0));
        Assert.False(Collector.IsIntegrated("Intel Arc Pro A60 Graphics", 0));
        Assert.True(Collector.IsIntegrated("Intel UHD Graphics 630", 1073741824));
        Assert.True(Collector.IsIntegrated("AMD Radeon(TM) Graphics", 0));
        Assert.True(Collector.IsIntegrated("AMD Radeon 780M", 0));
        Assert.False(Collector.IsIntegrated("AMD Radeon RX 7800 XT", 17163091968));
        Assert.False(Collector.IsIntegrated("Microsoft Basic Display Adapter", 268435456));
        Assert.True(Collector.IsIntegrated("Some Adapter", 268435456));
    }

    [Fact]
    public void CleanCpuNameDropsMarksClockAndCoreSuffix()
    {
        // The (R) and (TM) marks, the @ clock suffix, the word CPU and the N-Core Processor tail
        // are dropped and trailing spaces trimmed; blank input yields null.
        Assert.Equal("12th Gen Intel Core i7-12800HX", Collector.CleanCpuName("12th Gen Intel(R) Core(TM) i7-12800HX @ 1.70GHz"));
        Assert.Equal("Intel Core i5-4590", Collector.CleanCpuName("Intel(R) Core(TM) i5-4590 CPU @ 3.30GHz"));
        Assert.Equal("AMD Ryzen 7 5800X", Collector.CleanCpuName("AMD Ryzen 7 5800X 8-Core Processor  "));
        Assert.Null(Collector.CleanCpuName("  "));
    }

    [Fact]
    public void WifiStandardChecksNewestFirst()
    {
        // 6E must not be read as plain 6, and the AC and 802.11n markers give the two older
        // standards.
        Assert.Equal("Wi-Fi 7", Collector.WifiStandard("Intel(R) Wi-Fi 7 BE200 320MHz"));
        Assert.Equal("Wi-Fi 6E", Collector.WifiStandard("Intel(R) Wi-Fi 6E AX211 160MHz"));
        Assert.Equal("Wi-Fi 6", Collector.WifiStandard("Intel(R) Wi-Fi 6 AX201 160MHz"));
        Assert.Equal("Wi-Fi 5", Collector.WifiStandard("Intel(R) Wireless-AC 9560 160MHz"));
        Assert.Equal("Wi-Fi 4", Collector.WifiStandard("Realtek RTL8188EU Wireless LAN 802.11n USB 2.0"));
        Assert.Null(Collector.WifiStandard(null));
    }
}
