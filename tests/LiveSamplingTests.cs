using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanmeLio.SysInfo;
using Xunit;

[Collection("Stand-ins")]
public class LiveSamplingTests
{
    static LiveSample ReadPdh(string counters)
    {
        using (new StandInFile("LANMELIO_PDH_COUNTERS", counters))
        {
            var specs = new SystemSpecs();
            specs.Cpu.BaseMhz = 2000;
            using (var source = new PdhSource(specs))
            {
                source.Prime();
                return source.Read();
            }
        }
    }

    [Fact]
    public void SamplerDeliversDemoSamplesUntilPaused()
    {
        var got = new List<LiveSample>();
        using (var sampler = new LiveSampler(() => new DemoSource(), s => { lock (got) got.Add(s); }) { IntervalMs = 50 })
        {
            sampler.Resume();
            Assert.True(SpinWait.SpinUntil(() => { lock (got) return got.Count >= 3; }, 10000));
            sampler.Pause();
            Thread.Sleep(300);
            int seen;
            lock (got) seen = got.Count;
            Thread.Sleep(400);
            lock (got) Assert.Equal(seen, got.Count);
        }
        var first = got[0];
        Assert.Equal(8, first.Cores.Length);
        Assert.InRange(first.Cpu, 0, 100);
        Assert.Contains(first.Temps, t => t.Key == "disk:0" && t.TempC == 41);
    }

    [Fact]
    public void PdhCountersBecomeASample()
    {
        var s = ReadPdh(
            @"\Processor Information(_Total)\% Processor Utility = 23.5
\Processor Information(0,_Total)\% Processor Utility = 23.5
\Processor Information(1,0)\% Processor Utility = 30
\Processor Information(0,1)\% Processor Utility = 120
\Processor Information(0,0)\% Processor Utility = 10
\Processor Information(_Total)\% Processor Performance = 150
\GPU Engine(pid_1_luid_0x0_0x1_phys_0_eng_0_engtype_3D)\Utilization Percentage = 30
\GPU Engine(pid_2_luid_0x0_0x1_phys_0_eng_0_engtype_3D)\Utilization Percentage = 25
\GPU Engine(pid_2_luid_0x0_0x1_phys_0_eng_1_engtype_VideoDecode)\Utilization Percentage = 70
\GPU Engine(pid_3_luid_0x0_0x1_phys_0_eng_2_engtype_Copy)\Utilization Percentage = 5
\GPU Adapter Memory(luid_0x0_0x1_phys_0)\Dedicated Usage = 1000
\GPU Adapter Memory(luid_0x0_0x2_phys_0)\Dedicated Usage = 5000
\PhysicalDisk(_Total)\Disk Read Bytes/sec = -5
\PhysicalDisk(_Total)\% Idle Time = 10
\PhysicalDisk(0 C:)\% Idle Time = 90
\PhysicalDisk(1 D:)\% Idle Time = 35
\Network Interface(Intel[R] Wi-Fi 6 AX201)\Bytes Received/sec = 1000
\Network Interface(Realtek PCIe GbE Family Controller)\Bytes Received/sec = 500
\Network Interface(isatap.{1234})\Bytes Received/sec = 9999
\Network Interface(vEthernet (WSL))\Bytes Received/sec = 7777
\Thermal Zone Information(\_TZ.TZ00)\High Precision Temperature = 3010
");
        Assert.Equal(23.5, s.Cpu);
        Assert.Equal(new[] { 10d, 100d, 30d }, s.Cores);
        Assert.Equal(150, s.PerfPercent);
        Assert.Equal(3000, s.ClockMhz);         // no frequency counter: the base clock stands in
        Assert.Equal(55, s.Gpu3D);
        Assert.Equal(70, s.GpuVideo);
        Assert.Equal(5, s.GpuCopy);
        Assert.Equal(70, s.GpuAny);
        Assert.Equal(5000, s.GpuDedicated);
        Assert.Equal(-1, s.GpuShared);
        Assert.Equal(0, s.DiskRead);
        Assert.True(double.IsNaN(s.DiskWrite));
        Assert.Equal(65, s.DiskActive);
        Assert.Equal(1500, s.NetDown);
        Assert.True(double.IsNaN(s.NetUp));
        Assert.Equal(27.85, s.TempC, 6);
    }

    [Theory]
    [InlineData("High Precision Temperature = 3231\n\\Thermal Zone Information(TZ1)\\High Precision Temperature = 2981", 49.95, 2)]
    [InlineData("Temperature = 323", 49.85, 1)]
    [InlineData("High Precision Temperature = 0\n\\Thermal Zone Information(TZ0)\\Temperature = 301", 27.85, 1)]
    public void ThermalZonesAreReadInKelvin(string zones, double celsius, int count)
    {
        var s = ReadPdh(@"\Processor Information(_Total)\% Processor Utility = 5
\Thermal Zone Information(TZ0)\" + zones + "\n");
        Assert.Equal(celsius, s.TempC, 6);
        Assert.Equal(count, s.TempZones);
    }
}
