/*
 * Exercises live sampling: LiveSampler driving an ISampleSource on its own timer, and PdhSource
 * turning a counter file into one LiveSample. ReadPdh opens a StandInFile for
 * LANMELIO_PDH_COUNTERS, builds a PdhSource with a 2000 MHz base clock, primes it and then reads
 * once. CountingSource wraps DemoSource to count reads and to time the first prime and the first
 * read.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LanmeLio.SysInfo;
using Xunit;

/// <summary>
/// Shares a collection with CollectorTests, so the two classes never run at once.
/// </summary>
[Collection("Stand-ins")]
public class LiveSamplingTests
{
    static LiveSample ReadPdh(string counters)
    {
        using (new StandInFile("LANMELIO_PDH_COUNTERS", counters))
        {
            var specs = new SystemSpecs();
            // PdhSource scales BaseMhz by the performance percentage: 150% of 2000 gives the 3000
            // MHz ClockMhz expected below.
            specs.Cpu.BaseMhz = 2000;
            using (var source = new PdhSource(specs))
            {
                source.Prime();
                return source.Read();
            }
        }
    }

    // Counts the reads, so a pause that keeps reading shows, and times the first prime and read.
    sealed class CountingSource : ISampleSource
    {
        readonly DemoSource demo = new DemoSource();
        readonly Stopwatch clock = Stopwatch.StartNew();
        public int Reads;
        public long PrimedAt = -1, FirstReadAt = -1;
        /// <summary>
        /// Only the first Prime is timed; later calls leave PrimedAt alone.
        /// </summary>
        public void Prime() { if (PrimedAt < 0) PrimedAt = clock.ElapsedMilliseconds; }
        public LiveSample Read()
        {
            // Interlocked keeps the count exact while the sampler's thread reads and the test
            // thread checks Reads.
            if (Interlocked.Increment(ref Reads) == 1) FirstReadAt = clock.ElapsedMilliseconds;
            return demo.Read();
        }
        public void Dispose() { }
    }

    [Fact]
    public void SamplerDeliversDemoSamplesUntilPaused()
    {
        var got = new List<LiveSample>();
        var source = new CountingSource();
        // Samples arrive on another thread, so every access to got takes its lock.
        using (var sampler = new LiveSampler(() => source, s => { lock (got) got.Add(s); }) { IntervalMs = 50 })
        {
            sampler.Resume();
            Assert.True(SpinWait.SpinUntil(() => { lock (got) return got.Count >= 3; }, 10000));
            // The first sleep lets any read already in flight finish. The counts taken after it
            // must then stay unchanged through the second sleep.
            sampler.Pause();
            Thread.Sleep(300);
            int reads = source.Reads, seen;
            lock (got) seen = got.Count;
            Thread.Sleep(400);
            Assert.Equal(reads, source.Reads);
            lock (got) Assert.Equal(seen, got.Count);
            sampler.Resume();
            Assert.True(SpinWait.SpinUntil(() => { lock (got) return got.Count > seen; }, 10000));
        }
        // The first read comes a whole interval after the first prime, so its rates span one.
        Assert.InRange(source.FirstReadAt - source.PrimedAt, 45, 5000);
        var first = got[0];
        // DemoSource gives 8 cores and a disk:0 temperature of 41.
        Assert.Equal(8, first.Cores.Length);
        Assert.InRange(first.Cpu, 0, 100);
        Assert.Contains(first.Temps, t => t.Key == "disk:0" && t.TempC == 41);
    }

    [Fact]
    public void PdhCountersBecomeASample()
    {
        LiveSample s;
        using (new StandInFile("LANMELIO_WINDOWS", "Total memory = 8000\nAvailable memory = 3000\n"))
            s = ReadPdh(
            @"\Processor Information(_Total)\% Processor Utility = 23.5
\Processor Information(1,0)\% Processor Utility = 30
\Processor Information(0,1)\% Processor Utility = 120
\Processor Information(0,0)\% Processor Utility = 10
\Processor Information(_Total)\% Processor Performance = 150
\GPU Engine(pid_1_luid_A_engtype_3D)\Utilization Percentage = 70
\GPU Engine(pid_2_luid_A_engtype_3D)\Utilization Percentage = 60
\GPU Engine(pid_2_luid_B_engtype_VideoDecode)\Utilization Percentage = 70
\GPU Engine(pid_3_luid_C_engtype_Copy)\Utilization Percentage = 5
\GPU Adapter Memory(luid_A)\Dedicated Usage = 1000
\GPU Adapter Memory(luid_B)\Dedicated Usage = 5000
\PhysicalDisk(_Total)\Disk Read Bytes/sec = -5
\PhysicalDisk(_Total)\% Idle Time = 10
\PhysicalDisk(0 C:)\% Idle Time = 90
\PhysicalDisk(1 D:)\% Idle Time = 35
\Network Interface(Wi-Fi)\Bytes Received/sec = 1000
\Network Interface(LAN)\Bytes Received/sec = 500
\Network Interface(isatap.1)\Bytes Received/sec = 9999
\Network Interface(vEthernet (WSL))\Bytes Received/sec = 7777
");
        // Memory totals come from the LANMELIO_WINDOWS lines, not from the counters.
        Assert.Equal(23.5, s.Cpu);
        Assert.Equal(8000, s.MemTotal);
        Assert.Equal(3000, s.MemAvailable);
        // Cores follow their (group,core) instances: (0,0) is 10, (0,1)'s 120 is capped to 100,
        // and (1,0) is 30.
        Assert.Equal(new[] { 10d, 100d, 30d }, s.Cores);
        Assert.Equal(150, s.PerfPercent);
        Assert.Equal(3000, s.ClockMhz);         // no frequency counter: the base clock stands in
        Assert.Equal(100, s.Gpu3D);            // 70 + 60, capped
        Assert.Equal(70, s.GpuVideo);
        Assert.Equal(5, s.GpuCopy);
        // GpuAny matches the capped 3D value of 100.
        Assert.Equal(100, s.GpuAny);
        // 5000 is luid_B's value alone, not the 6000 sum of both adapters; shared usage is -1
        // because no shared counter is listed.
        Assert.Equal(5000, s.GpuDedicated);
        Assert.Equal(-1, s.GpuShared);
        // A negative rate reads as 0, and a counter that isn't listed stays NaN.
        Assert.Equal(0, s.DiskRead);
        Assert.True(double.IsNaN(s.DiskWrite));
        // DiskActive takes the busiest named disk, 100 − 35 = 65; the _Total idle of 10 is not
        // used.
        Assert.Equal(65, s.DiskActive);
        // NetDown sums Wi-Fi and LAN, 1000 + 500; the isatap and vEthernet interfaces are left
        // out.
        Assert.Equal(1500, s.NetDown);
        Assert.True(double.IsNaN(s.NetUp));
    }

    /// <summary>
    /// High Precision Temperature is in tenths of a kelvin: 3231 gives 49.95 °C and 2981 gives
    /// 24.95 °C, and the hotter zone sets TempC while TempZones counts 2. A high-precision 0 is
    /// skipped, and the zone falls back to Temperature 301, which gives 27.85 °C.
    /// </summary>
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
