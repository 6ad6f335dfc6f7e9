/*
 * Checks the Wmi helpers that read typed values from a property row held as a dictionary. Unsigned
 * integers widen to long, strings are trimmed with blank ones becoming null, and a null row or
 * absent key yields null, or an empty array for Longs.
 */
using System.Collections.Generic;
using LanmeLio.Kit;
using Xunit;

public class WmiRowTests
{
    [Fact]
    public void ValuesWidenWithoutSignWrapAndMissingOnesAreNull()
    {
        var row = new Dictionary<string, object>
        {
            { "SpindleSpeed", 0xFFFFFFFFu }, { "Use", (ushort)3 }, { "Size", 1024203640320UL },
            { "Name", "  Disk  " }, { "Blank", " " }, { "Virtual", true },
            { "ChassisTypes", new ushort[] { 3, 10 } },
        };
        // 0xFFFFFFFF stored as uint must come back as 4294967295, not wrap to -1 as a signed
        // 32-bit cast would.
        Assert.Equal(4294967295L, Wmi.Long(row, "SpindleSpeed"));
        Assert.Equal(3L, Wmi.Long(row, "Use"));
        Assert.Equal(1024203640320L, Wmi.Long(row, "Size"));
        Assert.Null(Wmi.Long(row, "Absent"));
        Assert.Null(Wmi.Long(null, "Use"));

        Assert.Equal("Disk", Wmi.Str(row, "Name"));
        Assert.Null(Wmi.Str(row, "Blank"));
        Assert.Null(Wmi.Str(null, "Name"));

        Assert.True(Wmi.Bool(row, "Virtual"));
        Assert.Null(Wmi.Bool(null, "Virtual"));

        Assert.Equal(new long[] { 3, 10 }, Wmi.Longs(row, "ChassisTypes"));
        Assert.Empty(Wmi.Longs(null, "ChassisTypes"));
        Assert.Empty(Wmi.Longs(row, "Absent"));
    }
}
