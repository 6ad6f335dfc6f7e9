/*
 * Samples live system state on each Read call. Memory and battery come from native and WMI calls,
 * and temperatures come from GPU sensors, per-drive reads and a found monitor app. CPU, GPU, disk,
 * network and thermal-zone figures come from one PDH query whose counters the constructor
 * registers. Battery and sensor data are gathered before the query is collected, so a missing
 * query or a failed collect still yields a sample with those fields set. A tick counter, bumped
 * once per Read, throttles the slower sources: drive temperatures every fifth call, battery rate
 * every third, CPU temperature every second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.SysInfo
{
    // 活検体。Open で CPU 使用率/周波数/電力、GPU エンジン、
    // ディスク I/O、ネットワーク、温度面、電池の計数器を 1 つの
    // クエリーに登録し Read で 1 秒ごとに読む。
    internal sealed class PdhSource : ISampleSource, IDisposable
    {
        /// <summary>
        /// Null when PdhQuery.Open fails; every counter handle below then keeps its default
        /// IntPtr.Zero, and Read skips all counter work.
        /// </summary>
        private readonly PdhQuery q;
        private readonly IntPtr cpuTotal;          // _Total の % Processor Utility
        private readonly IntPtr cpuCores;
        private readonly IntPtr perf;               // % Processor Performance (_Total)
        private readonly IntPtr freq;               // Processor Frequency      (_Total)  MHz
        private readonly IntPtr gpuEngine;          // % Utilization, instance = LUID + engtype
        private readonly IntPtr gpuMemDedicated;
        private readonly IntPtr gpuMemShared;
        private readonly IntPtr diskRead;
        private readonly IntPtr diskWrite;
        private readonly IntPtr diskIdle;           // % Idle Time, instance 0 C: ...
        private readonly IntPtr netDown;
        private readonly IntPtr netUp;
        private readonly IntPtr thermalHp;          // _K
        private readonly IntPtr thermal;            // _K (10_0), High Precision がない既定
        private readonly int baseMhz;
        private readonly bool hasBattery;
        /// <summary>
        /// Incremented at the start of each Read before any throttled source runs, so the first
        /// Read sees tick 1 and every "tick % n == 1" check fires on that first call.
        /// </summary>
        private int tick;
        /// <summary>
        /// NaN until the first WMI battery query returns a row; a NaN value also forces a requery
        /// on the next Read.
        /// </summary>
        private double batteryWatts = double.NaN;

        // GPU エンジンは同じ LUID の PID ごとにインスタンスが増えるので、
        // エンジン種別ごとに足し上げてから最大値を取る。再利用して
        // 1 秒ごとの確保をやめる。
        private readonly Dictionary<string, double> engineSum = new Dictionary<string, double>(StringComparer.Ordinal);
        // engine instance name → 種別。テンソルコアやビデオの計算済み種別を
        // 文字列解析で何度もやり直さない。
        private readonly Dictionary<string, string> engineType = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Reused on each Read to pair each core's sort key with its clamped utilization before
        /// ordering.
        /// </summary>
        private readonly List<KeyValuePair<int, double>> coreList = new List<KeyValuePair<int, double>>();

        private readonly GpuSensors gpuSensors;
        private readonly List<DiskSpec> drives = new List<DiskSpec>();
        /// <summary>
        /// Keyed by disk number; holds the last reading so drives still appear in samples between
        /// throttled refreshes.
        /// </summary>
        private readonly Dictionary<int, TempReading> driveCache = new Dictionary<int, TempReading>();
        private double cpuTempCache = double.NaN;
        private readonly string monitorApp;        // 見つかった管理アプリの exe

        public PdhSource(SystemSpecs specs)
        {
            baseMhz = specs.Cpu.BaseMhz;
            hasBattery = specs.Battery != null;
            gpuSensors = GpuSensors.Open();
            // USB disks and entries with a negative Number are excluded from drive temperature
            // polling.
            drives.AddRange(specs.Disks.Where(d => d.Bus != "USB" && d.Number >= 0));
            monitorApp = HardwareMonitorApps.Find();
            q = PdhQuery.Open();
            // Without a query, only the fields set above are initialized.
            if (q == null) return;
            cpuTotal = q.Add(@"\Processor Information(_Total)\% Processor Utility");
            if (cpuTotal == IntPtr.Zero) cpuTotal = q.Add(@"\Processor(_Total)\% Processor Time");
            cpuCores = q.Add(@"\Processor Information(*)\% Processor Utility");
            if (cpuCores == IntPtr.Zero) cpuCores = q.Add(@"\Processor(*)\% Processor Time");
            perf = q.Add(@"\Processor Information(_Total)\% Processor Performance");
            freq = q.Add(@"\Processor Information(_Total)\Processor Frequency");
            gpuEngine = q.Add(@"\GPU Engine(*)\Utilization Percentage");
            gpuMemDedicated = q.Add(@"\GPU Adapter Memory(*)\Dedicated Usage");
            gpuMemShared = q.Add(@"\GPU Adapter Memory(*)\Shared Usage");
            diskRead = q.Add(@"\PhysicalDisk(_Total)\Disk Read Bytes/sec");
            diskWrite = q.Add(@"\PhysicalDisk(_Total)\Disk Write Bytes/sec");
            diskIdle = q.Add(@"\PhysicalDisk(*)\% Idle Time");
            netDown = q.Add(@"\Network Interface(*)\Bytes Received/sec");
            netUp = q.Add(@"\Network Interface(*)\Bytes Sent/sec");
            thermalHp = q.Add(@"\Thermal Zone Information(*)\High Precision Temperature");
            thermal = q.Add(@"\Thermal Zone Information(*)\Temperature");
        }

        public void Prime()
        {
            // 最初の DiskActive/Cpu が時刻 0 のダミー値にならないよう、
            // 計数器を一度読んでから最初の Read を迎える。
            if (q != null) q.Collect();
        }

        public LiveSample Read()
        {
            // Memory fields stay at their defaults when the native call reports failure.
            var s = new LiveSample { Time = DateTime.Now, Uptime = NativeMethods.Uptime() };
            long memTotal, memAvail;
            if (NativeMethods.Memory(out memTotal, out memAvail)) { s.MemTotal = memTotal; s.MemAvailable = memAvail; }
            tick++;
            if (hasBattery) ReadBattery(s);
            ReadSensors(s);
            // The return here skips only the counter-based fields; battery, memory and sensor
            // values are already filled in.
            if (q == null || !q.Collect()) return s;

            s.Cpu = Clamp(q.Value(cpuTotal));
            ReadCores(s);
            double perfPercent = q.Value(perf);
            double freqMhz = q.Value(freq);
            // The nominal base clock stands in when the frequency counter is missing or
            // non-positive.
            if (double.IsNaN(freqMhz) || freqMhz <= 0) freqMhz = baseMhz;   // 足りなければ公称
            if (!double.IsNaN(perfPercent) && perfPercent > 0 && freqMhz > 0)
            {
                s.PerfPercent = perfPercent;
                // Effective clock is frequency scaled by the performance percent, e.g. 2400 MHz at
                // 125 % gives 3000 MHz. Both fields stay unset when the percent is missing or
                // zero.
                s.ClockMhz = freqMhz * perfPercent / 100;
            }
            ReadGpu(s);
            s.DiskRead = NonNegative(q.Value(diskRead));
            s.DiskWrite = NonNegative(q.Value(diskWrite));
            // DiskActive は各ディスクのうち「最大の活性率」として読む。
            // _Total はキャッシュなどの寄与で実際より活性として見えるため使わない。
            double minIdle = double.NaN;
            // Finds the lowest idle percentage over all disks, e.g. disks idle 95 and 40 give
            // DiskActive 60. Without any disk instance, DiskActive is left unset.
            q.Each(diskIdle, (name, v) => {
                if (name == "_Total") return;
                if (double.IsNaN(minIdle) || v < minIdle) minIdle = v;
            });
            if (!double.IsNaN(minIdle)) s.DiskActive = Clamp(100 - minIdle);
            s.NetDown = SumNet(netDown);
            s.NetUp = SumNet(netUp);
            ReadTemperature(s);
            return s;
        }

        /// <summary>
        /// Instance names are "group,number" or a bare number, and any name containing _Total is
        /// skipped. The key group*1024+num orders cores by group, then number, e.g. "1,3" becomes
        /// 1027 and sorts after every group-0 core. Names that fail to parse are dropped, so the
        /// array holds only cores that parsed.
        /// </summary>
        private void ReadCores(LiveSample s)
        {
            coreList.Clear();
            q.Each(cpuCores, (name, v) => {
                if (name.IndexOf("_Total", StringComparison.OrdinalIgnoreCase) >= 0) return;
                int g = name.IndexOf(','), group = 0, num;
                string numPart = g >= 0 ? name.Substring(g + 1) : name;
                if (g > 0 && !int.TryParse(name.Substring(0, g), NumberStyles.Integer, CultureInfo.InvariantCulture, out group))
                    return;
                if (!int.TryParse(numPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out num)) return;
                coreList.Add(new KeyValuePair<int, double>(group * 1024 + num, Clamp(v)));
            });
            coreList.Sort((a, b) => a.Key.CompareTo(b.Key));
            var arr = new double[coreList.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = coreList[i].Value;
            s.Cores = arr;
        }

        private void ReadGpu(LiveSample s)
        {
            if (gpuEngine == IntPtr.Zero) return;
            engineSum.Clear();
            // The key is the text from "luid_" up to "_engtype_", so entries from different
            // processes on the same engine add up, e.g. 30 and 25 give 55. Each total is capped at
            // 100 below.
            int n = q.Each(gpuEngine, (name, v) => {
                // "pid_1234_luid_0x...._0x...._engtype_3D" → 3D
                int luid = name.IndexOf("luid_", StringComparison.Ordinal);
                int et = name.IndexOf("_engtype_", StringComparison.Ordinal);
                if (luid < 0 || et < luid) return;
                string key = name.Substring(luid, et - luid);
                double c; engineSum[key] = (engineSum.TryGetValue(key, out c) ? c : 0) + v;
                // The type is derived from the text after "_engtype_" (9 characters) only the
                // first time a key is seen.
                if (!engineType.ContainsKey(key)) engineType[key] = TypeOf(name.Substring(et + 9));
            });
            // A negative count from Each is treated as a failed read, and the GPU fields keep
            // their defaults.
            if (n < 0) return;
            double max3d = 0, maxVideo = 0, maxCopy = 0, maxAny = 0;
            foreach (var kv in engineSum)
            {
                double util = Math.Min(100, kv.Value);
                string t; engineType.TryGetValue(kv.Key, out t);
                // Engines of type Other raise only GpuAny.
                if (t == "3D") max3d = Math.Max(max3d, util);
                else if (t == "Video") maxVideo = Math.Max(maxVideo, util);
                else if (t == "Copy") maxCopy = Math.Max(maxCopy, util);
                maxAny = Math.Max(maxAny, util);
            }
            // 複数の GPU/ノートPCのリセットに合わせて増え続けすぎないよう、上限を作って取り直す。
            if (engineType.Count > 4096) engineType.Clear();
            s.Gpu3D = max3d; s.GpuVideo = maxVideo; s.GpuCopy = maxCopy; s.GpuAny = maxAny;
            // Both stay -1 when no adapter instance is reported. The largest single adapter value
            // is kept, not a sum.
            long ded = -1, sh = -1;
            q.Each(gpuMemDedicated, (name, v) => { if (v > ded) ded = (long)v; });
            q.Each(gpuMemShared, (name, v) => { if (v > sh) sh = (long)v; });
            s.GpuDedicated = ded; s.GpuShared = sh;
        }

        /// <summary>
        /// Matches on a lowercased prefix, so "VideoDecode" and "VideoEncode" both map to "Video",
        /// and unknown types map to "Other".
        /// </summary>
        private static string TypeOf(string engtype)
        {
            string t = engtype.ToLowerInvariant();
            if (t.StartsWith("3d", StringComparison.Ordinal)) return "3D";
            if (t.StartsWith("video", StringComparison.Ordinal)) return "Video";
            if (t.StartsWith("copy", StringComparison.Ordinal)) return "Copy";
            return "Other";
        }

        // 足し算は _Total を使わず、各インターフェイスの値を足し合わせる。
        private double SumNet(IntPtr counter)
        {
            double sum = 0;
            // 論理インスタンスはループバックで二重計上することがあるので除外する。
            int n = q.Each(counter, (name, v) => {
                string ln = name.ToLowerInvariant();
                if (ln.Contains("isatap") || ln.Contains("teredo") || ln.Contains("loopback") ||
                    ln.Contains("6to4") || ln.Contains("pseudo") || ln.Contains("vethernet") ||
                    ln.Contains("hyper-v virtual ethernet")) return;
                if (v > 0) sum += v;
            });
            return n < 0 ? double.NaN : sum;
        }

        private void ReadTemperature(LiveSample s)
        {
            // HighPrecision は K/10 → (v/10) - 273.15 = 摂氏
            double best = double.NaN; int zones = 0;
            // Tries the high-precision counter first, e.g. 3011 becomes 301.1 K, which is 27.95
            // °C. Readings outside 5–125 °C are discarded. If that read fails or no zone passes
            // the range, the plain Temperature counter is used instead. zones counts only accepted
            // zones, and best keeps the hottest.
            if (q.Each(thermalHp, (name, v) => {
                    double c = v / 10 - 273.15;
                    if (c < 5 || c > 125) return;       // 異常値/ゼロリング対策
                    zones++;
                    if (double.IsNaN(best) || c > best) best = c;
                }) < 0 || zones == 0)
            {
                // 旧式: Temperature は K 単位
                q.Each(thermal, (name, v) => {
                    double c = v - 273.15;
                    if (c < 5 || c > 125) return;
                    zones++;
                    if (double.IsNaN(best) || c > best) best = c;
                });
            }
            s.TempC = best; s.TempZones = zones;
        }

        // 使う水準。0..100 で丸める (NaN はそのまま、「値なし」と区別するため)。
        private static double Clamp(double v) { return double.IsNaN(v) ? v : Math.Max(0, Math.Min(100, v)); }

        // 負の調整値。読み取り回数の都合で除算の直前に起きることがある。表示側で
        // 「マイナス数百万 BPS」と出さないよう、就処理側で 0 に丸める。
        private static double NonNegative(double v) { return double.IsNaN(v) ? v : Math.Max(0, v); }

        // GPU/ドライブ/CPU の温度を集める。ドライブと CPU は数秒ごとで十分。
        private void ReadSensors(LiveSample s)
        {
            if (gpuSensors != null) s.Temps.AddRange(gpuSensors.Read());
            // Drives are re-read on ticks 1, 6, 11 and so on, or whenever the cache is empty.
            if (tick % 5 == 1 || driveCache.Count == 0)
                foreach (var d in drives)
                {
                    int warn, crit;
                    var t = new TempReading { Kind = "Drive", Key = "disk:" + d.Number.ToString(CultureInfo.InvariantCulture),
                        Label = d.Model, Source = d.Bus == "NVMe" ? "NVMe drive" : "drive",
                        TempC = DriveTemps.Read(d.Number, out warn, out crit) };
                    t.WarnC = warn; t.CritC = crit;
                    driveCache[d.Number] = t;
                }
            // Output follows the drives order, and only drives with a cached reading are added.
            foreach (var d in drives) { TempReading t; if (driveCache.TryGetValue(d.Number, out t)) s.Temps.Add(t); }
            if (monitorApp != null)
            {
                // Re-queried on odd ticks, or at once whenever the last query gave NaN.
                if (tick % 2 == 1 || double.IsNaN(cpuTempCache))
                    cpuTempCache = HardwareMonitorApps.CpuTemp(monitorApp);
                s.CpuTempC = cpuTempCache;
                // The source label depends only on the suffix of the found app path.
                s.CpuTempSource = monitorApp.EndsWith("LibreHardwareMonitor", StringComparison.Ordinal) ? "LibreHardwareMonitor" : "OpenHardwareMonitor";
            }
        }

        // WMI の充放電レート (mW) を W にして返す。放電中は負。
        private void ReadBattery(LiveSample s)
        {
            int pct; bool? ac;
            NativeMethods.Power(out pct, out ac);
            s.BatteryPercent = pct; s.OnAc = ac;
            // Percent and AC state are read on every call; the WMI rate refreshes on ticks 1, 4, 7
            // and so on, or after a NaN. A row adds negative watts when Discharging is true,
            // otherwise positive charge watts, e.g. 15000 mW discharging gives -15 W. Rates
            // outside 0–400000 mW count as 0, and no rows leaves NaN.
            if (tick % 3 == 1 || double.IsNaN(batteryWatts))
            {
                double w = double.NaN;
                foreach (var row in Wmi.Query(@"root\wmi", "SELECT ChargeRate, DischargeRate, Charging, Discharging FROM BatteryStatus", 3000))
                {
                    long chargeMw = Wmi.Long(row, "ChargeRate") ?? 0;
                    long drainMw = Wmi.Long(row, "DischargeRate") ?? 0;
                    if (chargeMw < 0 || chargeMw > 400000) chargeMw = 0;     // 読み飛ばし/異常 (>400W)
                    if (drainMw < 0 || drainMw > 400000) drainMw = 0;
                    bool? disch = Wmi.Bool(row, "Discharging");
                    double one = disch == true ? -drainMw / 1000.0
                                               : chargeMw / 1000.0;
                    w = double.IsNaN(w) ? one : w + one;   // 複数電池なら足し合わせ
                }
                batteryWatts = w;
            }
            s.BatteryWatts = batteryWatts;
        }

        public void Dispose() { if (q != null) q.Dispose(); if (gpuSensors != null) gpuSensors.Dispose(); }
    }
}
