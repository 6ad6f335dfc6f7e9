/*
 * DemoData.Specs fills a SystemSpecs entirely from literals, and DemoSource implements
 * ISampleSource by producing one LiveSample per Read from a seeded Random plus sine waves of a
 * tick counter. DemoSource keeps per-core values, two temperatures, a burst countdown, uptime and
 * a process count between calls, so each reading continues from the last instead of jumping. Its
 * Prime and Dispose are empty, so any caller may simply call Read repeatedly. The live numbers
 * echo the fixed specs: eight cores to match the thread count, a 2419 MHz base clock, the same
 * memory total, the same drive temperature limits and the starting battery level.
 */
using System;
using LanmeLio.Kit;

/// <summary>
/// Deterministic data for the system-information tabs, so every tab renders
/// identically and the numbers read as a believable laptop rather than empty placeholders.
/// </summary>
namespace LanmeLio.SysInfo
{
    internal static class DemoData
    {
        /// <summary>A plausible single-battery thin laptop.</summary>
        public static SystemSpecs Specs()
        {
            SystemSpecs s = new SystemSpecs();
            s.IsDemo = true;

            // Machine gets a fresh MachineInfo, but Cpu, Memory, Board and Devices below are read
            // from s and then mutated, so they must already be non-null on a new SystemSpecs or
            // those lines throw.
            s.Machine = new MachineInfo();
            s.Machine.Manufacturer = "Dell Inc.";
            s.Machine.Model = "Latitude 5420";
            s.Machine.Family = "Latitude";
            s.Machine.ProductCode = "Latitude 5420";
            s.Machine.BiosVersion = "1.29.0";
            s.Machine.BiosDate = new DateTime(2023, 8, 14);
            s.Machine.IsLaptop = true;
            s.Machine.HasBattery = true;
            s.Machine.OsName = "Microsoft Windows 11 Pro";
            s.Machine.OsVersion = "10.0.22631";
            s.Machine.OsBuild = 22631;
            s.Machine.OsDisplayVersion = "23H2";
            s.Machine.Is64BitOs = true;
            s.Machine.CpuName = "11th Gen Intel Core i5-1135G7";
            s.Machine.CpuCores = 4;
            s.Machine.CpuThreads = 8;
            s.Machine.CpuMaxMhz = 2419;
            s.Machine.TotalRamBytes = 16855035904L;   // 15.7 GB usable under reservation

            s.DisplayName = "Dell Latitude 5420";
            s.ModelKnown = true;
            s.Chassis = "Laptop";
            s.IsLaptop = true;
            s.OsName = "Windows 11 Pro";
            s.OsVersion = "23H2";
            s.OsBuild = "22631.4890";
            s.OsBuildNumber = 22631;
            s.OsEdition = "Professional";
            s.OsArch = "64-bit";
            s.Uptime = new TimeSpan(2, 5, 41, 0);
            s.WindowsLetter = "C";

            // The CPU name, cores, threads and base clock repeat the Machine values above, so a
            // change to one should be made to both.
            CpuSpec c = s.Cpu;
            c.Name = "11th Gen Intel Core i5-1135G7";
            c.Vendor = "Intel";
            c.Sockets = 1;
            c.Cores = 4;
            c.Threads = 8;
            c.BaseMhz = 2419;
            c.EffectiveMhz = 3870;
            c.L1Kb = 320;
            c.L2Kb = 5120;
            c.L3Kb = 8192;
            c.Architecture = "x64";
            c.Virtualization = "Enabled (in use by Windows)";
            c.VirtualizationTone = Tone.Good;

            MemorySpec m = s.Memory;
            // InstalledBytes equals the two modules added below at 8589934592 bytes each (2 ×
            // 8589934592 = 17179869184), while UsableBytes matches Machine.TotalRamBytes and
            // DemoSource's MemTotal.
            m.InstalledBytes = 17179869184L;
            m.UsableBytes = 16855035904L;
            m.Type = "DDR4";
            m.SpeedMts = 3200;
            m.Form = "SO-DIMM";
            m.SlotsTotal = 2;
            m.MaxBytes = 68719476736L;
            m.Modules.Add(Module("DIMM A", "SK hynix", "HMA81GS6DJR8N-XN"));
            m.Modules.Add(Module("DIMM B", "SK hynix", "HMA81GS6DJR8N-XN"));

            GpuSpec g = new GpuSpec();
            g.Name = "Intel Iris Xe Graphics";
            g.VramBytes = 134217728L;
            g.Integrated = true;
            g.DriverVersion = "31.0.101.5186";
            g.DriverDate = new DateTime(2024, 1, 18);
            s.Gpus.Add(g);

            DisplaySpec d = new DisplaySpec();
            d.Name = "Built-in display (AU Optronics)";
            d.Width = 1920; d.Height = 1080;
            d.Hz = 60; d.MaxHz = 60;
            d.Inches = 14;
            d.ScalePercent = 125;
            d.Connection = "Built-in";
            d.Internal = true;
            d.Primary = true;
            s.Displays.Add(d);

            DiskSpec disk = new DiskSpec();
            disk.Number = 0;
            disk.Model = "SK hynix PC711 NVMe 512GB";
            disk.SizeBytes = 512110190592L;
            disk.Media = "SSD"; disk.Bus = "NVMe"; disk.Health = "Healthy";
            disk.IsSystem = true;
            // The starting TempC of 41 and the 83/86 limits match the drive reading DemoSource
            // reports, so the static and live views agree.
            disk.TempC = 41; disk.WarnC = 83; disk.CritC = 86;
            disk.Letters.Add("C");
            s.Disks.Add(disk);

            DiskSpec usb = new DiskSpec();
            usb.Number = 1;
            usb.Model = "Samsung Portable SSD T7";
            usb.SizeBytes = 1000204886016L;
            usb.Media = "SSD"; usb.Bus = "USB"; usb.Health = "Healthy";
            usb.Letters.Add("D");
            s.Disks.Add(usb);

            // The last argument is DiskNumber and ties each volume to a DiskSpec.Number: C to disk
            // 0, D to disk 1; the second long is free space, not used space.
            s.Volumes.Add(Volume("C", "NTFS", 510770802688L, 23622320128L, 0));
            s.Volumes.Add(Volume("D", "exFAT", 1000186310656L, 612032471040L, 1));

            BoardSpec b = s.Board;
            b.Maker = "Dell";
            b.Product = "0K0WTD";
            b.Version = "A00";
            b.BiosVendor = "Dell Inc.";
            b.BiosVersion = "1.29.0";
            b.BiosDate = new DateTime(2023, 8, 14);
            b.Smbios = "3.3";
            b.Firmware = "UEFI";
            b.SecureBoot = true;
            b.Tpm = "2.0";

            NetSpec wifi = new NetSpec();
            wifi.Name = "Intel Wi-Fi 6 AX201 160MHz";
            wifi.Kind = "Wi-Fi";
            wifi.SpeedBps = 1201000000L;
            wifi.Connected = true;
            wifi.WifiStandard = "Wi-Fi 6";
            s.Network.Add(wifi);

            NetSpec eth = new NetSpec();
            eth.Name = "Intel Ethernet Connection (13) I219-LM";
            eth.Kind = "Ethernet";
            eth.SpeedBps = 0;
            eth.Connected = false;
            s.Network.Add(eth);

            DeviceSpec dev = s.Devices;
            dev.HasWifi = true;
            // WifiName is copied from the adapter object, so renaming the adapter keeps both in
            // step.
            dev.WifiName = wifi.Name;
            dev.WifiStandard = "Wi-Fi 6";
            dev.HasBluetooth = true;
            dev.Audio.Add("Realtek Audio");
            dev.Audio.Add("Intel Smart Sound Technology for Digital Microphones");
            dev.Cameras.Add("Integrated Webcam");

            BatterySpec bat = new BatterySpec();
            bat.Count = 1;
            bat.DesignMwh = 54000;
            // Full capacity against design gives the wear figure: 42120 / 54000 = 0.78, so the
            // battery holds 78% of its original charge.
            bat.FullMwh = 42120;
            bat.Cycles = 412;
            bat.Chemistry = "Lithium polymer";
            bat.PartName = "DELL 1VX1H";
            bat.Maker = "BYD";
            // 64 is also where DemoSource's BatteryPercent starts before it drains.
            bat.Percent = 64;
            bat.OnAc = false;
            s.Battery = bat;

            return s;
        }

        /// <summary>
        /// Every module has the same size, type and speed, with rated speed equal to running speed;
        /// only slot, maker and part vary.
        /// </summary>
        private static MemoryModule Module(string slot, string maker, string part)
        {
            return new MemoryModule()
            {
                Slot = slot, Bytes = 8589934592L, Type = "DDR4", SpeedMts = 3200,
                RatedMts = 3200, Form = "SO-DIMM", Maker = maker, Part = part
            };
        }

        private static VolumeSpec Volume(string letter, string fs, long size, long free, int disk)
        {
            return new VolumeSpec()
            {
                Letter = letter, FileSystem = fs, SizeBytes = size, FreeBytes = free, DiskNumber = disk
            };
        }
    }

    // ------------------------------------------------------------------ //
    //  Synthetic live source
    // ------------------------------------------------------------------ //

    /// <summary>
    /// A believable session: idle browsing, occasional bursts of work, then a settle.
    /// Deterministic from a seed, so the numbers follow the same course every run.
    /// </summary>
    internal sealed class DemoSource : ISampleSource
    {
        /// <summary>
        /// A fixed seed makes each new DemoSource produce the same sequence; the uptime below
        /// starts from the same value Specs reports.
        /// </summary>
        private readonly Random rnd = new Random(20261128);
        /// <summary>
        /// Eight entries, one per thread; they start at zero, so smoothing makes the first few
        /// readings ramp up rather than jump.
        /// </summary>
        private readonly double[] cores = new double[8];
        private double temp = 52;
        private double ssdTemp = 41;
        private int procs = 247;
        private double t = 0;
        /// <summary>
        /// Counts the ticks left in the current burst; zero or less means idle.
        /// </summary>
        private double burst = 0;
        private TimeSpan uptime = new TimeSpan(2, 5, 41, 0);

        public void Prime() { }

        public LiveSample Read()
        {
            // t counts Read calls, not seconds, so every sine period below is measured in ticks
            // whatever IntervalMs is.
            t += 1;
            LiveSample s = new LiveSample();
            s.Time = DateTime.Now;
            // Uptime advances one second per call even when calls are further apart.
            uptime = uptime.Add(TimeSpan.FromSeconds(1));
            s.Uptime = uptime;

            // a burst every ~16s: something starts, work climbs, then it settles
            if (burst <= 0 && rnd.NextDouble() < 0.06) burst = 4 + rnd.Next(10);
            // Idle load ranges from 9−5−4+0 = 0 to 9+5+4+4 = 22 before the clamp below lifts it to
            // at least 2.
            double baseLoad = 9 + 5 * Math.Sin(t / 9.0) + 4 * Math.Sin(t / 3.1) + rnd.NextDouble() * 4;
            // During a burst the target swings with the countdown, e.g. burst 5 gives sin(1.67) ≈
            // 0.995, so about 78 plus up to 12.
            double target = burst > 0
                ? 48 + 30 * Math.Sin(burst / 3.0) + rnd.NextDouble() * 12
                : baseLoad;
            // Decrementing after the target is chosen means a burst set to n yields exactly n busy
            // ticks, using n down to 1.
            if (burst > 0) burst--;
            target = Math.Max(2, Math.Min(98, target));

            double sum = 0;
            for (int i = 0; i < cores.Length; i++)
            {
                // The factor runs from 0.55 to 1.45 and shifts per core and per tick, so cores
                // differ and trade places. Anything over 100 is clamped.
                double spread = target * (0.55 + 0.9 * (((i * 37) + (int)t * (i + 3)) % 11) / 10.0);
                double jitter = rnd.NextDouble() * 6 - 3;
                // Each core keeps 35% of its last value and takes 65% of the new one, e.g.
                // previous 20 and new 60 give 7 + 39 = 46.
                cores[i] = Math.Max(0, Math.Min(100, cores[i] * .35 + (spread + jitter) * .65));
                sum += cores[i];
            }
            // A copy is handed out because the next Read overwrites cores in place.
            s.Cores = (double[])cores.Clone();
            s.Cpu = sum / cores.Length;
            // the performance reading can exceed 100%, as turbo clocks do
            s.PerfPercent = Math.Min(173, 60 + s.Cpu * 1.6 + rnd.NextDouble() * 15);
            s.ClockMhz = 2419 * s.PerfPercent / 100.0;

            s.MemTotal = 16855035904L;
            double inUseGb = 9.2 + 0.25 * Math.Sin(t / 20.0) + (s.Cpu > 40 ? .5 : 0) + rnd.NextDouble() * .08;
            // 9.2 GiB in use is 9878424780 bytes, leaving 16855035904 − 9878424780 = 6976611124
            // available.
            s.MemAvailable = s.MemTotal - (long)(inUseGb * 1024 * 1024 * 1024);

            // Above 40% CPU the 3D engine gains 22 points, the same threshold that adds half a GiB
            // of memory.
            s.Gpu3D = Math.Max(3, Math.Min(100, 14 + 8 * Math.Sin(t / 7.0) + (s.Cpu > 40 ? 22 : 0) + rnd.NextDouble() * 6));
            s.GpuVideo = Math.Max(0, 6 + 4 * Math.Sin(t / 5.0) + rnd.NextDouble() * 2);
            // One tick in five shows a copy spike of 6–16%; otherwise the engine stays under 2%.
            s.GpuCopy = Math.Max(0, rnd.NextDouble() < .2 ? 6 + rnd.NextDouble() * 10 : rnd.NextDouble() * 2);
            // the overall reading is the busiest engine
            s.GpuAny = Math.Max(s.Gpu3D, Math.Max(s.GpuVideo, s.GpuCopy));
            s.GpuDedicated = 117440512L;            // 112 MB, within the 128 MB adapter cap
            s.GpuShared = (long)((1.1 + 0.1 * Math.Sin(t / 15.0)) * 1024 * 1024 * 1024);

            // The disk is busy on 18% of ticks, and on about half of the rest once CPU passes 45%;
            // rates are bytes per second.
            bool diskBusy = rnd.NextDouble() < .18 || (s.Cpu > 45 && rnd.NextDouble() < .5);
            s.DiskRead = diskBusy ? (40 + rnd.NextDouble() * 380) * 1e6 : rnd.NextDouble() * 1.5e6;
            s.DiskWrite = diskBusy && rnd.NextDouble() < .6 ? (10 + rnd.NextDouble() * 160) * 1e6 : rnd.NextDouble() * .8e6;
            // Combined traffic of 600 MB/s maps to 100% active, e.g. 300e6 bytes/s gives 50 plus
            // up to 2.
            s.DiskActive = Math.Min(100, (s.DiskRead + s.DiskWrite) / 6e6 + rnd.NextDouble() * 2);

            // The download baseline swings between 280000 and 520000 bytes per second before
            // occasional spikes.
            double net = 400000 * (1 + 0.3 * Math.Sin(t / 4.0));
            s.NetDown = Math.Max(0, net + (rnd.NextDouble() < .1 ? rnd.NextDouble() * 6e6 : 0) + rnd.NextDouble() * 60000);
            s.NetUp = Math.Max(0, 40000 + rnd.NextDouble() * 60000 + (rnd.NextDouble() < .05 ? 1.2e6 : 0));

            // the chassis warms with load and cools slowly, as a laptop does
            double tempTarget = 46 + s.Cpu * .42;
            // Each tick closes 18% of the gap to the target: at Cpu 50 the target is 67, so from
            // 52 the temperature rises about 2.7, ±0.3.
            temp += (tempTarget - temp) * .18 + (rnd.NextDouble() - .5) * .6;
            s.TempC = temp;
            s.TempZones = 1;
            TempReading gpu = new TempReading();
            gpu.Kind = "GPU"; gpu.Key = "gpu:demo";
            gpu.Label = "Intel Iris Xe Graphics"; gpu.Source = "graphics driver";
            s.Temps.Add(gpu);
            // The drive closes only 5% of its gap per tick, heading to 46 while the disk is over
            // 20% active and to 40 otherwise.
            ssdTemp += ((s.DiskActive > 20 ? 46 : 40) - ssdTemp) * 0.05 + (rnd.NextDouble() - .5) * .2;
            TempReading disk = new TempReading();
            disk.Kind = "Drive"; disk.Key = "disk:0";
            disk.Label = "SK hynix PC711 NVMe 512GB"; disk.Source = "NVMe drive";
            disk.TempC = Math.Round(ssdTemp);
            disk.WarnC = 83; disk.CritC = 86;
            s.Temps.Add(disk);

            // One percent is lost every 90 reads, with a floor of 5; after 5400 reads 64 − 60 = 4
            // is lifted to 5.
            s.BatteryPercent = Math.Max(5, 64 - (int)(t / 90.0));
            s.OnAc = false;
            // Draw is negative while OnAc is false and grows with load, e.g. Cpu 20 gives −10.4 to
            // −11.6.
            s.BatteryWatts = -(6.2 + s.Cpu * .21 + rnd.NextDouble() * 1.2);
            // Next(-2, 3) returns −2 through 2, so on one tick in ten the process count moves by
            // up to two.
            if (rnd.NextDouble() < .1) procs += rnd.Next(-2, 3);
            s.Processes = procs;
            return s;
        }

        /// <summary>
        /// Nothing to release; LiveSampler still calls this when its loop ends.
        /// </summary>
        public void Dispose() { }
    }
}
