using LanmeLio.SysInfo;
using Xunit;

public class ThermalJudgeTests
{
    [Fact]
    public void FixedZoneIsRejectedUntilItSwingsMoreThanTwoDegrees()
    {
        var j = new ThermalJudge();
        j.Add(27.85, 10);                       // 301.00 K, the common fixed reading
        Assert.False(j.Trusted);
        j.Add(29.5, 40);                        // moved 1.65 °C: still rejected
        Assert.False(j.Trusted);
        j.Add(30.3, 40);                        // 2.45 °C swing lifts the rejection
        Assert.True(j.Trusted);
        j.Add(double.NaN, 40);
        Assert.False(j.Trusted);
        Assert.Equal("none", j.Reason);
    }

    [Fact]
    public void MovingTempsAreTrustedAndAFlatOneUnderChangingLoadIsNot()
    {
        var moving = new ThermalJudge();
        for (int i = 0; i < 40; i++) { moving.Add(45.3 + (i % 5) * 0.7, 30); Assert.True(moving.Trusted); }

        // Flat but not a whole kelvin: trusted while the load is steady, fixed once 30 readings
        // span a 5-point load change.
        var steady = new ThermalJudge();
        var loaded = new ThermalJudge();
        for (int i = 0; i < 29; i++) { steady.Add(45.3, 20); loaded.Add(45.3, i % 2 == 0 ? 10 : 60); }
        Assert.True(loaded.Trusted);
        steady.Add(45.3, 20); loaded.Add(45.3, 60);
        Assert.True(steady.Trusted);
        Assert.False(loaded.Trusted);
        Assert.Equal("fixed", loaded.Reason);
    }
}
