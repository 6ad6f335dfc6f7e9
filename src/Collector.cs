/*
 * Builds a SystemSpecs hardware inventory from WMI queries, registry values, PDH counters and
 * native helpers. Collect first takes the MachineInfo snapshot, starts the display, storage,
 * network and battery readers on background threads, and runs the OS, processor, memory, graphics
 * and board readers on the calling thread. It then joins the threads before the model
 * identification and sensor steps, which read results from both sides. Every reader runs through
 * Step, which logs an exception and records the step's name in Missing; readers also add their own
 * entries when a source yields nothing. Lists written from threads (Displays, Disks, Volumes,
 * Network, Missing) are changed under a lock on the list itself, and Q tries alternative WQL
 * schemas in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using LanmeLio.Kit;
using Microsoft.Win32;

namespace LanmeLio.SysInfo
{
    /// <summary>
    /// Reads every hardware inventory source and fills a <see cref="SystemSpecs"/>. One step
    /// failing never sinks the rest — each is wrapped, and a failed step is listed in
    /// <see cref="SystemSpecs.Missing"/>.
    /// </summary>
    internal static class Collector
    {
        /// <summary>
        /// WMI namespaces used by the readers: Cimv2 for most classes, RootWmi for the monitor and
        /// battery classes, StorageNs for partitions and physical disks, and StdCimv2 for the
        /// network-adapter class.
        /// </summary>
        private const string Cimv2 = @"root\cimv2";
        private const string RootWmi = @"root\wmi";
        private const string StorageNs = @"root\Microsoft\Windows\Storage";
        private const string StdCimv2 = @"root\StandardCimv2";

        /// <summary>
        /// Failures inside readers do not escape, since each goes through Step. Callers should
        /// check Missing to tell a failed or empty source from hardware that is simply absent.
        /// </summary>
        public static SystemSpecs Collect()
        {
            var s = new SystemSpecs();
            // MachineInfo must be read before any step starts: ReadOs, ReadCpu, ReadMemory,
            // ReadBoard and Identify read s.Machine and fall back on its values.
            s.Machine = MachineInfo.Collect();

            // Displays, storage, network and battery are independent sources, so they run on
            // their own threads while the rest is read here.
            var jobs = new List<Thread>();
            // Each Parallel call starts its thread at once, so these four readers overlap with
            // each other and with the Step calls below; that is why they touch shared lists only
            // under a lock.
            Parallel(jobs, s, "Displays", ReadDisplays);
            Parallel(jobs, s, "Storage", ReadStorage);
            Parallel(jobs, s, "Network", ReadNetworkAndDevices);
            Parallel(jobs, s, "Battery", ReadBattery);

            // These steps run one after another on the calling thread; none of them uses data
            // produced by the four background readers.
            Step(s, "Windows", ReadOs);
            Step(s, "Processor", ReadCpu);    // includes a short PDH sample of the effective clock
            Step(s, "Memory", ReadMemory);
            Step(s, "Graphics", ReadGpus);
            Step(s, "Motherboard", ReadBoard);

            // A thread still stuck after the bound is a background thread and is not waited on
            // any further. The join must come before Identify and the sensors, which use the
            // board, disk and GPU results.
            foreach (var t in jobs) t.Join(30000);

            // The joins above run in sequence, each bounded at 30 s, so four hung readers can hold
            // this point up for about two minutes. Identify reads s.Board and s.Machine;
            // ReadSensors reads s.Gpus and s.Disks.
            Step(s, "Model", Identify);
            Step(s, "Sensors", ReadSensors);
            return s;
        }

        /// <summary>
        /// Sensor polling: GPU temperatures and fan speeds, then drive temperatures.
        /// </summary>
        private static void ReadSensors(SystemSpecs s)
        {
            // GpuSensors is opened in a using block so it is disposed even when a read or match
            // throws; such an exception then reaches Step, marks Sensors missing and skips the
            // drive temperatures as well.
            using (var svc = GpuSensors.Open())
            {
                // A reading is kept when it has a temperature or a positive fan speed; one with
                // neither would only take a GPU slot without giving it any data.
                var all = svc.Read().Where(r => !double.IsNaN(r.TempC) || r.FanRpm > 0).ToList();

                // Bind each GPU sensor to the GPU of the same name; readings that match no name
                // go to the discrete GPUs that have no temperature yet, in order.
                var leftover = new List<TempReading>();
                // Example: a GPU named "Foo 123 Laptop GPU" and a sensor label "Foo 123" fail the
                // exact match but pass the substring match, because the label occurs inside the
                // name.
                foreach (var r in all)
                {
                    // The label is cleaned by CleanMarks, as ReadGpus cleans the WMI name. An exact name match is
                    // tried first, then a substring match in either direction, each among the GPUs
                    // still without a temperature, so two cards of one name take one reading each.
                    string label = CleanMarks(r.Label);
                    // g.Name is never null here, since ReadGpus skips rows without a name and
                    // cleans the rest, so only label needs the null guard in the substring test.
                    var gpu = s.Gpus.FirstOrDefault(g => double.IsNaN(g.TempC) && string.Equals(g.Name, label,
                                                       StringComparison.OrdinalIgnoreCase))
                           ?? s.Gpus.FirstOrDefault(g => double.IsNaN(g.TempC) && label != null &&
                                                      (g.Name.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0
                                                       || label.IndexOf(g.Name, StringComparison.OrdinalIgnoreCase) >= 0));
                    // A matched reading that has a fan speed but no temperature leaves TempC at
                    // NaN, so that GPU stays open to a later reading, which then overwrites its
                    // fan speed.
                    if (gpu != null) { gpu.TempC = r.TempC; gpu.FanRpm = r.FanRpm; }
                    else leftover.Add(r);
                }
                // Built after name matching, so it holds only cards still without a temperature;
                // integrated GPUs are left out, so an unmatched reading is only ever given to a
                // discrete card.
                var unbound = s.Gpus.Where(g => double.IsNaN(g.TempC) && !g.Integrated).ToList();
                // Readings and cards are paired by position and the loop stops at the shorter
                // list. Example: three leftover readings and one unbound card give that card the
                // first reading; the other two are dropped.
                for (int i = 0; i < leftover.Count && i < unbound.Count; i++)
                {
                    unbound[i].TempC = leftover[i].TempC;
                    unbound[i].FanRpm = leftover[i].FanRpm;
                }
            }

            // Ask each drive directly. USB enclosures are skipped: they either answer for nothing or
            // for the wrong device.
            foreach (var d in s.Disks.Where(d => d.Bus != "USB" && d.Number >= 0))
            {
                int warn, crit;
                // Only non-USB disks with a known number reach here. DriveTemps.Read takes the
                // physical disk number and returns the warning and critical thresholds through out
                // parameters, which are stored next to the temperature.
                d.TempC = DriveTemps.Read(d.Number, out warn, out crit);
                d.WarnC = warn; d.CritC = crit;
            }
        }

        // ---- runner ----------------------------------------------------------------------------

        private static void Step(SystemSpecs s, string name, Action<SystemSpecs> read)
        {
            // Every reader goes through here; on an exception it is logged and the step's name is
            // added to Missing, while any fields the reader set before failing are kept.
            try { read(s); }
            catch (Exception ex)
            {
                KitProgram.LogError(ex);
                // Missing is shared by the background readers and the calling thread, so every
                // writer locks the list object itself.
                lock (s.Missing) s.Missing.Add(name);
            }
        }

        /// <summary>
        /// Starts the reader on a new thread at once and records the thread so Collect can join it;
        /// Step inside the lambda keeps a reader's exception from going unhandled on that thread,
        /// which would end the process.
        /// </summary>
        private static void Parallel(List<Thread> jobs, SystemSpecs s, string name,
            Action<SystemSpecs> read)
        {
            // IsBackground lets the process exit while a reader is still blocked in a WMI or
            // device call, which the bounded join in Collect relies on.
            var t = new Thread(() => Step(s, name, read)) { IsBackground = true };
            // The apartment state has to be set before Start; the reader runs in the multithreaded
            // apartment.
            t.SetApartmentState(ApartmentState.MTA);
            t.Start();
            jobs.Add(t);
        }

        // ---- WMI helpers -----------------------------------------------------------------------

        private static List<Dictionary<string, object>> Q(string scope, params string[] wqls)
        {
            // Try the richest schema first and fall back: WMI providers stop advertising columns
            // rather than reporting blanks, so a property that's simply absent must not discard a
            // whole class.
            foreach (string wql in wqls)
            {
                // Each query gets a 12-second bound and Wmi.LastError is checked after it; on an
                // error the next, narrower query is tried. Example: ReadCpu passes a query with
                // VirtualizationFirmwareEnabled first and one without it second.
                var rows = Wmi.Query(scope, wql, 12000);
                if (Wmi.LastError == null) return rows;   // found the schema that exists — done
            }
            // Every query failed: an empty list, never null, so callers can iterate it or call
            // FirstOrDefault without checks. A working query that returns no rows also ends the
            // search early, since only an error moves on.
            return new List<Dictionary<string, object>>();
        }

        /// <summary>Useful WMI string: never null, trimmed, vendor placeholder junk dropped.</summary>
        private static string Useful(IDictionary<string, object> row, string key)
            => MachineInfo.Useful(Wmi.Str(row, key));

        /// <summary>
        /// Reads a WMI number as int; a missing value or one outside the int range gives 0, so
        /// callers cannot tell 0 from absent. Example: a UInt32 of 4294967295 becomes 0 rather than
        /// wrapping negative.
        /// </summary>
        private static int Int(IDictionary<string, object> row, string key)
        {
            long? v = Wmi.Long(row, key);
            return v.HasValue && v.Value <= int.MaxValue && v.Value >= int.MinValue ? (int)v.Value : 0;
        }

        /// <summary>
        /// On a 64-bit system the 64-bit view is opened explicitly, so a 32-bit process reads the
        /// native keys instead of the redirected WOW6432Node ones; callers dispose the returned
        /// key.
        /// </summary>
        private static RegistryKey Hklm()
            => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

        // ---- Windows ---------------------------------------------------------------------------

        private static void ReadOs(SystemSpecs s)
        {
            MachineInfo m = s.Machine;
            // A missing OsName becomes "Windows" so the name is never null. "Microsoft " is ten
            // characters long, so "Microsoft Windows 11 Pro" becomes "Windows 11 Pro".
            string name = m.OsName ?? "Windows";
            if (name.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase)) name = name.Substring(10);
            s.OsName = name.Trim();
            s.OsVersion = m.OsDisplayVersion;
            s.OsBuildNumber = m.OsBuild;

            // The full build ("26100.7623") adds the update revision (UBR) to CurrentBuild,
            // which alone stops at 26100.
            string build = m.OsBuild > 0 ? m.OsBuild.ToString(CultureInfo.InvariantCulture) : null;
            // Registry access errors are swallowed so the remaining fields are still written;
            // build then keeps the value it had from MachineInfo.
            try
            {
                using (RegistryKey k = Hklm())
                using (RegistryKey cv = k.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (cv != null)
                    {
                        object ubr = cv.GetValue("UBR");
                        // Prefer the build already collected and only fall back to the registry
                        // CurrentBuild if there was none.
                        string wmiBuild = cv.GetValue("CurrentBuild") as string;
                        // The registry CurrentBuild string is used only when MachineInfo had no
                        // build number above zero.
                        if (build == null && wmiBuild != null) build = wmiBuild;
                        // UBR is a REG_DWORD and comes back boxed as int; a zero or a value of
                        // another type leaves the build without a revision. Example: build 22631
                        // with UBR 4890 gives "22631.4890".
                        if (build != null && ubr is int && (int)ubr > 0)
                            build += "." + ((int)ubr).ToString(CultureInfo.InvariantCulture);
                        s.OsEdition = cv.GetValue("EditionID") as string;
                    }
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            // Assigned after the try so the build is stored even when the registry could not be
            // read.
            s.OsBuild = build;
            s.OsArch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            s.Uptime = NativeMethods.Uptime();

            // The Windows volume is almost always C:, but a system installed on another drive
            // must be reported as such.
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A Windows folder such as "D:\Windows" gives "D"; an empty path or one without a
            // drive colon falls back to "C".
            s.WindowsLetter = !string.IsNullOrEmpty(winDir) && winDir.Length >= 2 && winDir[1] == ':'
                ? winDir.Substring(0, 1).ToUpperInvariant() : "C";
        }

        // ---- Processor -------------------------------------------------------------------------

        private static void ReadCpu(SystemSpecs s)
        {
            // The first query asks for VirtualizationFirmwareEnabled; Q uses the second one,
            // without that column, where the first fails, and the firmware check below then has
            // nothing to go on.
            var rows = Q(Cimv2,
                "SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, " +
                "L2CacheSize, L3CacheSize, Architecture, SocketDesignation, " +
                "VirtualizationFirmwareEnabled FROM Win32_Processor",
                "SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, " +
                "L2CacheSize, L3CacheSize, Architecture, SocketDesignation FROM Win32_Processor");

            CpuSpec c = s.Cpu;
            // With no processor rows, the processor is described from MachineInfo; threads take
            // the larger of its count and Environment.ProcessorCount, and "Processor details" goes
            // into Missing although the step itself completed.
            if (rows.Count == 0)
            {
                // No processor rows: use what MachineInfo already found.
                c.Name = s.Machine.CpuName;
                c.Cores = s.Machine.CpuCores;
                c.Threads = Math.Max(s.Machine.CpuThreads, Environment.ProcessorCount);
                c.BaseMhz = s.Machine.CpuMaxMhz;
                lock (s.Missing) s.Missing.Add("Processor details");
                return;
            }

            // Name, vendor, base clock, architecture and socket are read from the first row only,
            // even when several packages are listed.
            var first = rows[0];
            c.Name = CleanCpuName(Wmi.Str(first, "Name"));
            string mfr = Wmi.Str(first, "Manufacturer") ?? "";
            // The vendor becomes a short name when the manufacturer string contains one of the
            // listed names; otherwise the string as cleaned by Useful is kept, or null for a
            // placeholder.
            c.Vendor = mfr.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ? "Intel"
                     : mfr.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 ? "AMD"
                     : mfr.IndexOf("Qualcomm", StringComparison.OrdinalIgnoreCase) >= 0 ? "Qualcomm"
                     : MachineInfo.Useful(mfr);

            // One row per package on multi-socket boards, so counts and caches are summed.
            c.Sockets = rows.Count;
            // Int gives 0 for a missing count, so such a package adds nothing. Example: two rows
            // of 16 cores and 32 threads give 32 cores and 64 threads.
            c.Cores = rows.Sum(x => Int(x, "NumberOfCores"));
            c.Threads = rows.Sum(x => Int(x, "NumberOfLogicalProcessors"));
            // A zero thread total, e.g. when the column is missing on every row, falls back to the
            // processor count the runtime sees.
            if (c.Threads <= 0) c.Threads = Environment.ProcessorCount;

            c.BaseMhz = Int(first, "MaxClockSpeed");
            // The casts make the sums 64-bit so adding many cache sizes cannot overflow int; the
            // values stay in the kilobytes WMI reports.
            c.L2Kb = rows.Sum(x => (long)Int(x, "L2CacheSize"));
            c.L3Kb = rows.Sum(x => (long)Int(x, "L3CacheSize"));

            int arch = Int(first, "Architecture");
            // Any other architecture code leaves Architecture null instead of a guessed name.
            c.Architecture = arch == 9 ? "x64" : arch == 12 ? "ARM64" : arch == 5 ? "ARM"
                           : arch == 0 ? "x86 (32-bit)" : null;

            // Only keep a designation that looks like a real socket name.
            string socket = Useful(first, "SocketDesignation");
            // Example: "LGA1700" and "AM5" pass the pattern; a designation such as "CPU 1" or
            // "U3E1" does not, and Socket stays unset.
            if (socket != null && Regex.IsMatch(
                    socket, @"^(FC)?LGA|^AM\d|^sTR|^SP\d|^TR\d|^Socket|^FM\d|^PGA", RegexOptions.IgnoreCase))
                c.Socket = socket;

            // Level 3 is the primary (L1) cache in CIM's numbering.
            foreach (var cache in Q(Cimv2,
                "SELECT Level, InstalledSize FROM Win32_CacheMemory"))
                if (Int(cache, "Level") == 3) c.L1Kb += Int(cache, "InstalledSize");

            // Virtualization is decided in precedence order: a virtual machine, then a running
            // hypervisor, then the firmware flag. When none of them is known, no branch runs and
            // Virtualization keeps its default.
            bool? firmwareVirtOn = Wmi.Bool(first, "VirtualizationFirmwareEnabled");
            // Win32_ComputerSystem is read for its single row; FirstOrDefault gives null when the
            // query returns nothing, and that null is what Wmi.Bool receives.
            var cs = Q(Cimv2, "SELECT HypervisorPresent FROM Win32_ComputerSystem")
                        .FirstOrDefault();
            bool? hyperOn = Wmi.Bool(cs, "HypervisorPresent");

            if (s.Machine.IsVirtualMachine)
            {
                c.Virtualization = "Running inside a virtual machine";
                c.VirtualizationTone = Tone.Neutral;
            }
            else if (hyperOn == true)
            {
                c.Virtualization = "Enabled (in use by Windows)";
                c.VirtualizationTone = Tone.Good;
            }
            else if (firmwareVirtOn == true)
            {
                c.Virtualization = "Enabled";
                c.VirtualizationTone = Tone.Good;
            }
            else if (firmwareVirtOn == false)
            {
                c.Virtualization = "Turned off in UEFI/BIOS";
                c.VirtualizationTone = Tone.Neutral;    // a setting, not a fault
                c.VirtualizationOff = true;
            }

            // The clock sample sleeps this thread for about 300 ms, which delays the memory,
            // graphics and board steps that follow on the same thread.
            c.EffectiveMhz = QuickEffectiveClock(c.BaseMhz);
        }

        /// <summary>
        /// Average clock while busy: processor frequency (or the base clock) × % Processor Performance.
        /// </summary>
        private static double QuickEffectiveClock(int baseMhz)
        {
            using (var q = PdhQuery.Open())
            {
                // A null query means PDH could not be opened; NaN is the "no value" result, as it
                // is for TempC in ReadSensors.
                if (q == null) return double.NaN;
                IntPtr perf = q.Add(@"\Processor Information(_Total)\% Processor Performance");
                IntPtr freq = q.Add(@"\Processor Information(_Total)\Processor Frequency");
                // Without the performance counter there is no result at all; a missing frequency
                // counter is tolerated and replaced by the base clock below.
                if (perf == IntPtr.Zero) return double.NaN;
                // Collecting twice, 300 ms apart, gives PDH two samples so the counters are
                // computed over that interval.
                q.Collect(); Thread.Sleep(300); q.Collect();
                double p = q.Value(perf);
                double f = q.Value(freq);
                if (double.IsNaN(f) || f <= 0) f = baseMhz;
                if (double.IsNaN(p) || p <= 0 || f <= 0) return double.NaN;
                // Example: a frequency of 2400 MHz and a performance of 125 % give 3000 MHz; with
                // no frequency and a base clock of 0 the result is NaN.
                return f * p / 100.0;
            }
        }

        /// <summary>"12th Gen Intel(R) Core(TM) i7-12800HX @ 1.70GHz" → "12th Gen Intel Core i7-12800HX" (trademark markers removed, frequency suffix stripped, double spaces collapsed).</summary>
        public static string CleanCpuName(string raw)
        {
            // Blank input gives null rather than an empty string, so callers can fall back with
            // ??.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Only these exact spellings are removed; a mixed-case marker such as "(Tm)" stays in
            // the name.
            string n = raw.Replace("(R)", "").Replace("(r)", "").Replace("(TM)", "").Replace("(tm)", "");
            // The steps run in order: the "@ n GHz" suffix goes first, then a trailing core count,
            // then a remaining "CPU" or "Processor" word becomes a space that the next step
            // collapses. Example: "Foo CPU 3000 @ 2.50GHz" becomes "Foo 3000".
            n = Regex.Replace(n, @"\s+@\s*[\d.]+\s*GHz", "", RegexOptions.IgnoreCase);
            // Example: "Foo 7 1234X 8-Core Processor" ends as "Foo 7 1234X"; without this step the
            // next one would leave a dangling "8-Core" at the end.
            n = Regex.Replace(n, @"\s+\d+-Core Processor\s*$", "", RegexOptions.IgnoreCase);
            n = Regex.Replace(n, @"\s+(CPU|Processor)\b", " ", RegexOptions.IgnoreCase);
            n = Regex.Replace(n, @"\s{2,}", " ");
            return n.Trim();
        }

        // ---- Memory ----------------------------------------------------------------------------

        private static void ReadMemory(SystemSpecs s)
        {
            MemorySpec mem = s.Memory;
            mem.UsableBytes = s.Machine.TotalRamBytes;       // already corrected where WMI lied
            // When MachineInfo has no total, the native physical-memory figure is used; the second
            // out value is discarded.
            if (mem.UsableBytes <= 0 && NativeMethods.Memory(out long physTotal, out _)) mem.UsableBytes = physTotal;
            // The second query drops SMBIOSMemoryType and ConfiguredClockSpeed; where those read
            // as 0, the type falls back to the legacy code and the speed to Speed.
            var rows = Q(Cimv2,
                "SELECT BankLabel, DeviceLocator, Capacity, SMBIOSMemoryType, MemoryType, Speed, " +
                "ConfiguredClockSpeed, FormFactor, Manufacturer, PartNumber FROM Win32_PhysicalMemory",
                "SELECT BankLabel, DeviceLocator, Capacity, MemoryType, Speed, " +
                "FormFactor, Manufacturer, PartNumber FROM Win32_PhysicalMemory");

            // Locator and bank label per module, in the same order as mem.Modules.
            var slotLabels = new List<KeyValuePair<string, string>>();
            foreach (var r in rows)
            {
                long cap = Wmi.Long(r, "Capacity") ?? 0;
                // Rows without a positive capacity are skipped before a slot label is recorded,
                // which keeps slotLabels and Modules aligned index by index.
                if (cap <= 0) continue;
                var module = new MemoryModule();
                module.Bytes = cap;
                module.Type = MemoryTypeName(Int(r, "SMBIOSMemoryType"), Int(r, "MemoryType"));
                int cfg = Int(r, "ConfiguredClockSpeed");
                int spd = Int(r, "Speed");
                // The configured clock wins when present, the rated Speed otherwise. Example:
                // configured 4800 and rated 5600 give SpeedMts 4800 and RatedMts 5600.
                module.SpeedMts = cfg > 0 ? cfg : spd;
                module.RatedMts = spd;
                int ff = Int(r, "FormFactor");
                // The type is passed in so an LPDDR module is reported as soldered whatever its
                // form-factor code says.
                module.Form = FormFactorName(ff, module.Type);
                module.Maker = MemoryMaker(Wmi.Str(r, "Manufacturer"));
                string part = Wmi.Str(r, "PartNumber");
                if (part != null)
                {
                    part = part.Trim();
                    // After trimming, part numbers shorter than three characters are dropped as
                    // well as the placeholder patterns.
                    if (part.Length < 3
                        // "0000", "FFFF" and the like are placeholders rather than part numbers.
                        || Regex.IsMatch(part,
                               @"^(0+|F+|Undefined|Unknown|Module\s*Part.*|Part\s*Num.*|NOT AVAILABLE|\[Empty\])$",
                               RegexOptions.IgnoreCase))
                        part = null;
                }
                module.Part = part;
                // Locator and bank label are stored after MachineInfo.Useful, so either can be
                // null.
                slotLabels.Add(new KeyValuePair<string, string>(
                    MachineInfo.Useful(Wmi.Str(r, "DeviceLocator")),
                    MachineInfo.Useful(Wmi.Str(r, "BankLabel"))));
                mem.Modules.Add(module);
            }

            for (int i = 0; i < mem.Modules.Count; i++)
            {
                var loc = slotLabels[i].Key;
                var bank = slotLabels[i].Value;

                // Locators may repeat across modules; then the bank label tells them apart.
                int sameLoc = slotLabels.Count(l => string.Equals(l.Key, loc, StringComparison.OrdinalIgnoreCase));
                string label = loc;

                // Trim a controller prefix when one is there.
                if (label != null && label.StartsWith("Controller", StringComparison.OrdinalIgnoreCase))
                {
                    int dash = label.IndexOf('-');
                    // The prefix is cut at the first dash only when something follows it. Example:
                    // "Controller0-ChannelA-DIMM0" becomes "ChannelA-DIMM0".
                    if (dash > 0 && dash < label.Length - 1) label = label.Substring(dash + 1);
                }

                // Example: two modules with locator "DIMM 0" and banks "BANK 0" and "BANK 2"
                // become "BANK 0 · DIMM 0" and "BANK 2 · DIMM 0".
                if (sameLoc > 1 && bank != null) label = bank + " · " + (label ?? "");

                // Trimming spaces and dots removes the separator left when the locator is null, so
                // "BANK 0 · " ends as "BANK 0"; with no label at all the position gives "Slot 1",
                // "Slot 2" and so on.
                mem.Modules[i].Slot = string.IsNullOrEmpty(label) ? "Slot " + (i + 1) : label.Trim(' ', '·');
            }

            // Labels still not unique: number the slots, with the channel where the locator names one.
            if (mem.Modules.Select(x => x.Slot).Distinct(StringComparer.OrdinalIgnoreCase).Count() < mem.Modules.Count)
            {
                // Once any two labels clash, every module is renumbered, not only the clashing
                // ones; the channel letter is read from the raw locator, before the controller
                // prefix was cut. Example: the second module with locator "ChannelB-DIMM1" becomes
                // "Slot 2 · Channel B".
                for (int i = 0; i < mem.Modules.Count; i++)
                {
                    var k = slotLabels[i].Key;
                    var m = Regex.Match(k ?? "", @"Channel\s*([A-H])",
                        RegexOptions.IgnoreCase);
                    mem.Modules[i].Slot = "Slot " + (i + 1) + (m.Success ? " · Channel " + m.Groups[1].Value.ToUpperInvariant() : "");
                }
            }

            mem.InstalledBytes = mem.Modules.Sum(x => x.Bytes);
            // With no usable module rows, installed memory falls back to the usable total instead
            // of staying at zero.
            if (mem.InstalledBytes <= 0) mem.InstalledBytes = mem.UsableBytes;

            if (mem.Modules.Count > 0)
            {
                // The most common module type stands for the whole set.
                mem.Type = mem.Modules.GroupBy(x => x.Type ?? "").OrderByDescending(g => g.Count()).First().Key;
                if (mem.Type.Length == 0) mem.Type = null;
                // Modules without a reported speed are ignored; if none has one, the set speed is
                // 0.
                var speeds = mem.Modules.Where(x => x.SpeedMts > 0).Select(x => x.SpeedMts).ToArray();
                mem.SpeedMts = speeds.Length > 0 ? speeds.Min() : 0;   // lowest: what the set actually runs at
                // The form comes from the first module only; it is replaced with "Soldered" below
                // when the type is LPDDR.
                mem.Form = mem.Modules[0].Form;
            }
            // Either the form-factor code or an LPDDR type marks the memory as soldered, and the
            // form is then forced to match.
            mem.Soldered = mem.Form == "Soldered"
                || (mem.Type != null && mem.Type.StartsWith("LPDDR", StringComparison.Ordinal));
            if (mem.Soldered) mem.Form = "Soldered";

            var arrays = Q(Cimv2,
                "SELECT MaxCapacity, MaxCapacityEx, MemoryDevices, Use FROM Win32_PhysicalMemoryArray",
                "SELECT MaxCapacity, MemoryDevices, Use FROM Win32_PhysicalMemoryArray");
            int devices = 0;
            long maxKb = 0;
            foreach (var a in arrays)
            {
                // Use 3 is system memory; reserved (0) and unknown (2) are accepted too.
                long use = Wmi.Long(a, "Use") ?? 3;
                if (use != 3 && use != 0 && use != 2) continue;
                devices += Int(a, "MemoryDevices");
                long exKb = Wmi.Long(a, "MaxCapacityEx") ?? 0;
                long kb = Wmi.Long(a, "MaxCapacity") ?? 0;
                // Both columns are taken as kilobytes; the larger one is used per array and the
                // arrays are summed, so a MaxCapacity too small to hold the limit is replaced by
                // MaxCapacityEx.
                maxKb += Math.Max(exKb, kb);
            }
            // The slot total is at least the number of modules found, so the report can never show
            // more modules than slots.
            mem.SlotsTotal = Math.Max(devices, mem.Modules.Count);
            // Kilobytes to bytes. Example: one array of 67108864 KB gives 64 GiB.
            mem.MaxBytes = maxKb * 1024L;

            // A "maximum" below what is already installed is the figure lying, not the machine shrinking.
            if (mem.MaxBytes < mem.InstalledBytes) mem.MaxBytes = 0;
        }

        /// <summary>
        /// The SMBIOS code is checked first and the legacy code only when that maps to nothing, for
        /// example 0; null when neither maps.
        /// </summary>
        public static string MemoryTypeName(int smbios, int legacy)
        {
            switch (smbios)
            {
                case 18: return "DDR";
                case 19: return "DDR2";
                case 20: case 21: case 22: return "DDR2";
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 27: return "LPDDR";
                case 28: return "LPDDR2";
                case 29: return "LPDDR3";
                case 30: return "LPDDR4";
                case 34: return "DDR5";
                case 35: return "LPDDR5";
            }
            // SMBIOSMemoryType is unreliable: some boards leave it unset, so fall back to the
            // legacy MemoryType.
            switch (legacy)
            {
                case 20: return "DDR";
                case 21: return "DDR2";
                case 22: return "DDR2";
                case 24: return "DDR3";
                case 26: return "DDR4";
                default: return null;
            }
        }

        /// <summary>
        /// An LPDDR type overrides the form-factor code; unlisted codes give null, and ReadMemory
        /// then leaves the form unset unless the memory is soldered.
        /// </summary>
        private static string FormFactorName(int ff, string type)
        {
            if (type != null && type.StartsWith("LPDDR", StringComparison.Ordinal)) return "Soldered";
            switch (ff)
            {
                case 8: return "DIMM";
                case 12: case 13: return "SO-DIMM";
                case 9: case 14: case 21: case 22: return "Soldered";
            }
            return null;
        }

        /// <summary>Maps JEDEC manufacturer IDs and common vendor spellings to a vendor name; placeholders and unknown IDs give null.</summary>
        private static string MemoryMaker(string raw)
        {
            string m = MachineInfo.Useful(raw);
            if (m == null) return null;
            // Upper-casing and removing spaces lets "80 ce" and "80CE" reach the same table key.
            string key = m.ToUpperInvariant().Replace(" ", "");
            // Placeholder strings give null before the table is consulted.
            if (Regex.IsMatch(key, @"^(0+|F+|UNKNOWN|UNDEFINED|MANUFACTURER\d*|NOTAVAILABLE)$"))
                return null;
            var jedec = new Dictionary<string, string>
            {
                { "80CE","Samsung" }, { "CE00","Samsung" },
                { "80AD","SK hynix" }, { "AD00","SK hynix" }, { "HYNIX","SK hynix" },
                { "802C","Micron" }, { "2C00","Micron" },
                { "859B","Crucial" }, { "9B05","Crucial" },
                { "0198","Kingston" }, { "9801","Kingston" },
                { "04CB","ADATA" },   { "CB04","ADATA" },
                { "029E","Corsair" }, { "9E02","Corsair" },
                { "04CD","G.Skill" }, { "CD04","G.Skill" },
                { "0443","Ramaxel" }, { "4304","Ramaxel" },
                { "8551","Qimonda" }, { "80C1","Infineon" }, { "8C01","Lexar" }, { "059B","Crucial" },
            };
            string mapped;
            // The table holds several spellings of an ID for the same vendor, so each of them
            // finds the same name.
            if (jedec.TryGetValue(key, out mapped)) return mapped;
            // Any other bare hex ID is unknown.
            if (Regex.IsMatch(key, @"^[0-9A-F]{4,16}$")) return null;
            if (key.StartsWith("SAMSUNG")) return "Samsung";
            if (key.StartsWith("SKHYNIX") || key.StartsWith("HYNIX")) return "SK hynix";
            if (key.StartsWith("MICRON")) return "Micron";
            // Any other text is returned as cleaned by Useful, with its original spacing and case,
            // not as the normalised key.
            return m;
        }

        // ---- Graphics --------------------------------------------------------------------------

        private static void ReadGpus(SystemSpecs s)
        {
            // There is no fallback schema here; a failed query gives no rows and the step ends
            // with "Graphics" in Missing.
            var rows = Q(Cimv2, "SELECT Name, AdapterRAM, DriverVersion, DriverDate FROM Win32_VideoController");
            // Registry sizes are keyed by DriverDesc and looked up with the raw WMI name, before
            // CleanMarks, without regard to case.
            var vram = RegistryVram();

            var gpus = new List<GpuSpec>();
            foreach (var row in rows)
            {
                string name = Wmi.Str(row, "Name");
                // Rows without a name are skipped entirely, which keeps g.Name non-null for the
                // matching in ReadSensors.
                if (name == null) continue;
                var g = new GpuSpec();
                g.Name = CleanMarks(name);

                // AdapterRAM is a 32-bit value and wrong on cards above 4 GB, so the registry's
                // 64-bit size wins where there is one.
                if (vram.TryGetValue(name, out long reg) && reg > 0) g.VramBytes = reg;
                else g.VramBytes = Wmi.Long(row, "AdapterRAM") ?? 0;
                // A negative value from either source is clamped to 0, which IsIntegrated treats
                // as no dedicated memory.
                if (g.VramBytes < 0) g.VramBytes = 0;

                g.DriverVersion = Wmi.Str(row, "DriverVersion");
                g.DriverDate = CimDate(Wmi.Str(row, "DriverDate"));
                // The raw name is tested, before cleaning; a match marks the adapter as running on
                // the generic display driver.
                g.BasicDriver = name.IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0;

                // Integrated is decided from the cleaned name and the chosen memory size; it
                // drives the ordering below and which cards take unmatched sensor readings.
                g.Integrated = IsIntegrated(g.Name, g.VramBytes);
                gpus.Add(g);
            }

            // Put a real GPU first. Discrete cards before integrated, because that is what the
            // reader means by "the graphics card".
            var skip = new[] { "Remote Display", "Basic Render", "Mirage", "DameWare", "Citrix",
                "Parsec", "Virtual Display", "Indirect Display", "Meta Virtual", "Spacedesk", "Duet" };
            // Adapters whose name contains any listed remote-desktop or virtual-display marker are
            // left out, case-insensitively.
            var real = gpus.Where(g => !skip.Any(k =>
                g.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            if (real.Count == 0) real = gpus;   // only virtual ones — still report what's there
            // Discrete before integrated, then larger memory first; OrderBy is stable, so equal
            // cards keep the WMI order.
            s.Gpus.AddRange(real.OrderBy(g => g.Integrated ? 1 : 0).ThenByDescending(g => g.VramBytes));
            // This entry is separate from Step's own: the reader ran without error but found no
            // adapter.
            if (s.Gpus.Count == 0) lock (s.Missing) s.Missing.Add("Graphics");
        }

        /// <summary>"Intel(R) Iris(R) Xe Graphics" → "Intel Iris Xe Graphics": the adapter name as listed and matched to its sensors.</summary>
        private static string CleanMarks(string name)
            => name == null ? null : name.Replace("(R)", "").Replace("(TM)", "").Replace("  ", " ").Trim();

        /// <summary>
        /// 64-bit adapter memory sizes from the display-adapter registry class, keyed by adapter name.
        ///
        /// <para>Win32_VideoController.AdapterRAM is a 32-bit field, so it cannot report the memory
        /// of current discrete cards.</para>
        ///
        /// <para>HardwareInformation.qwMemorySize (UINT64) is the truthful value where a driver
        /// implements it; HardwareInformation.MemorySize (DWORD) is the fallback.</para>
        /// </summary>
        private static Dictionary<string, long> RegistryVram()
        {
            // Keys compare case-insensitively so the WMI adapter name matches DriverDesc
            // regardless of case.
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            const string classKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            try
            {
                using (RegistryKey hklm = Hklm())
                using (RegistryKey cls = hklm.OpenSubKey(classKey))
                {
                    // No class key gives an empty map, and every adapter then uses AdapterRAM.
                    if (cls == null) return result;
                    foreach (string sub in cls.GetSubKeyNames())
                    {
                        // Adapter subkeys are 4-digit ("0000", "0001"…); everything else in the class is
                        // something else.
                        if (!Regex.IsMatch(sub, @"^\d{4}$")) continue;
                        // Access errors on one subkey are caught inside the loop so the other
                        // adapters are still read.
                        try
                        {
                            using (RegistryKey k = cls.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string desc = k.GetValue("DriverDesc") as string;
                                if (string.IsNullOrEmpty(desc)) continue;

                                long size = 0;
                                object q = k.GetValue("HardwareInformation.qwMemorySize");
                                // A QWORD value arrives boxed as long; a binary value of at least
                                // eight bytes is also accepted, read from its first eight bytes in
                                // the machine's byte order.
                                if (q is long) size = (long)q;
                                else if (q is byte[] && ((byte[])q).Length >= 8) size = BitConverter.ToInt64((byte[])q, 0);

                                if (size <= 0)
                                {
                                    object m = k.GetValue("HardwareInformation.MemorySize");
                                    // A REG_DWORD comes back as a signed int; casting through uint
                                    // keeps sizes of 2 GiB and more positive. Example: 0x80000000
                                    // reads as -2147483648 and becomes 2147483648.
                                    if (m is int) size = (uint)(int)m;
                                    else if (m is long) size = (long)m;
                                    else if (m is byte[] && ((byte[])m).Length >= 4) size = BitConverter.ToUInt32((byte[])m, 0);
                                }

                                // Two entries can carry the same DriverDesc; the larger figure wins.
                                if (size > 0 && (!result.TryGetValue(desc, out long seen) || size > seen))
                                    result[desc] = size;
                            }
                        }
                        catch (System.Security.SecurityException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            return result;
        }

        /// <summary>True on the adapters that share system memory instead of carrying their own.</summary>
        public static bool IsIntegrated(string name, long vram)
        {
            // The checks run in order and the first that decides wins, so a name matching the
            // A/B-series pattern returns false before the vendor list below could call it
            // integrated.
            string n = name ?? "";
            // Intel Arc A/B-series cards, Pro models included, are discrete even though the name says Intel.
            if (Regex.IsMatch(n, @"\bArc\s*(Pro\s*)?(A|B)\d{2,3}", RegexOptions.IgnoreCase))
                return false;
            if (Regex.IsMatch(n,
                @"Intel|Adreno|Qualcomm|Mali|PowerVR", RegexOptions.IgnoreCase))
                return true;
            // AMD's APU naming: "AMD Radeon(TM) Graphics", "Vega 8 Graphics", "Radeon 780M".
            if (Regex.IsMatch(n,
                @"Radeon\s*(\(TM\)\s*)?(Graphics|Vega\s*\d*\s*Graphics|\d{3}M\b)|Vega \d+ Graphics",
                RegexOptions.IgnoreCase)) return true;
            // Reached only when no vendor pattern matched; a basic-driver adapter is kept out of
            // the size test. Otherwise a size above 0 and below 512 MiB (536870912 bytes) means
            // integrated, and 0 gives false.
            if (n.IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // Some integrated parts do report a small dedicated share (BIOS UMA frame buffer).
            return vram > 0 && vram < 512L << 20;
        }

        /// <summary>
        /// Only the leading yyyyMMdd digits of a CIM datetime are used; time and offset are
        /// ignored. A string shorter than eight characters, non-digits, or a year of 1990 or
        /// earlier give null.
        /// </summary>
        private static DateTime? CimDate(string s)
        {
            if (s == null || s.Length < 8) return null;
            int y, mo, d;
            if (int.TryParse(s.Substring(0, 4), out y) && int.TryParse(s.Substring(4, 2), out mo)
                && int.TryParse(s.Substring(6, 2), out d) && y > 1990 && mo >= 1 && mo <= 12 && d >= 1 && d <= 31)
                return new DateTime(y, mo, d);
            return null;
        }

        // ---- Displays --------------------------------------------------------------------------

        private static void ReadDisplays(SystemSpecs s)
        {
            // Active display modes from the native side drive the loop; the three WMI monitor
            // classes only add details and may have no row for a given monitor.
            var modes = NativeMethods.ActiveDisplays();
            var monitors = Q(RootWmi, "SELECT InstanceName, UserFriendlyName, ManufacturerName FROM WmiMonitorID");
            var sizes = Q(RootWmi, "SELECT InstanceName, MaxHorizontalImageSize, MaxVerticalImageSize " +
                                   "FROM WmiMonitorBasicDisplayParams");
            var conns = Q(RootWmi, "SELECT InstanceName, VideoOutputTechnology FROM WmiMonitorConnectionParams");

            // Finds the WMI row for a monitor: a trailing "_<digits>" is removed from InstanceName
            // before a case-insensitive comparison, so "...UID4352_0" matches "...UID4352". A null
            // instance or no match gives null.
            Dictionary<string, object> Find(List<Dictionary<string, object>> list, string inst)
            {
                if (inst == null) return null;
                foreach (var r in list)
                {
                    string k = Wmi.Str(r, "InstanceName");
                    if (k == null) continue;
                    k = Regex.Replace(k, @"_\d+$", "");
                    if (string.Equals(k, inst, StringComparison.OrdinalIgnoreCase))
                        return r;
                }
                return null;
            }

            // Primary first: OrderByDescending on a bool puts true ahead of false, and the stable
            // sort keeps the native order among the rest.
            foreach (var m in modes.OrderByDescending(x => x.Primary))
            {
                var d = new DisplaySpec();
                d.Width = m.Width;
                d.Height = m.Height;
                d.Hz = m.Hz;
                // MaxHz never reports less than the current rate, even when the native maximum is
                // missing or lower.
                d.MaxHz = Math.Max(m.Hz, m.MaxHz);
                d.ScalePercent = m.ScalePercent ?? 0;
                d.Primary = m.Primary;

                var mon = Find(monitors, m.MonitorInstance);
                var size = Find(sizes, m.MonitorInstance);
                var conn = Find(conns, m.MonitorInstance);

                // No connection row or no value gives -1, which counts as neither internal nor a
                // named connection.
                long tech = Wmi.Long(conn, "VideoOutputTechnology") ?? -1;
                // Internal panels: 0x80000000 (internal), LVDS (6), embedded DisplayPort (11) and
                // embedded UDI (13).
                d.Internal = tech == 0x80000000L || tech == 11 || tech == 6 || tech == 13;
                d.Connection = ConnectionName(tech);

                long wcm = Wmi.Long(size, "MaxHorizontalImageSize") ?? 0;
                long hcm = Wmi.Long(size, "MaxVerticalImageSize") ?? 0;
                // Sizes of 0 mean unknown, and widths of 400 cm or heights of 300 cm and above are
                // dropped. Example: 31 cm by 17 cm gives sqrt(961 + 289) ≈ 35.36 cm, or 13.9
                // inches.
                if (wcm > 0 && hcm > 0 && wcm < 400 && hcm < 300)
                    d.Inches = Math.Round(Math.Sqrt((double)wcm * wcm + (double)hcm * hcm) / 2.54, 1);

                // The name is the monitor's model, else "Built-in display" for an internal panel,
                // else the vendor, else the native monitor string, else "Display". An internal
                // panel with a model then gets the vendor added unless the model already starts
                // with it.
                string model = WmiString(mon, "UserFriendlyName");
                string maker = PnpMaker(WmiString(mon, "ManufacturerName"));
                if (model != null) d.Name = model;
                else if (d.Internal) d.Name = "Built-in display";
                else if (maker != null) d.Name = maker + " monitor";
                else d.Name = MachineInfo.Useful(m.MonitorString) ?? "Display";

                // "Built-in display (LG Display LP140WF)" reads better than the panel code alone.
                if (d.Internal && model != null && maker != null && !model.StartsWith(maker, StringComparison.OrdinalIgnoreCase))
                    d.Name = "Built-in display (" + maker + " " + model + ")";
                else if (d.Internal && model != null)
                    d.Name = "Built-in display (" + model + ")";

                // Displays is locked because this reader runs on its own thread.
                lock (s.Displays) s.Displays.Add(d);
            }

            // An empty mode list, not an error, is what puts "Displays" into Missing here.
            if (s.Displays.Count == 0) lock (s.Missing) s.Missing.Add("Displays");
        }

        private static string WmiString(IDictionary<string, object> row, string key)
        {
            // Monitor strings arrive as arrays of character codes; decoding stops at the first 0
            // and skips codes below 32 and from 0xFFFF up. Example: [65, 66, 67, 0, 0] gives
            // "ABC". An empty array gives null.
            long[] chars = Wmi.Longs(row, key);
            if (chars.Length == 0) return null;
            var sb = new System.Text.StringBuilder();
            foreach (long c in chars)
            {
                if (c == 0) break;
                if (c >= 32 && c < 0xFFFF) sb.Append((char)c);
            }
            return MachineInfo.Useful(sb.ToString().Trim());
        }

        /// <summary>
        /// Unknown codes, including the -1 used for a missing row, give null, so the display has no
        /// connection type.
        /// </summary>
        private static string ConnectionName(long tech)
        {
            switch (tech)
            {
                case 0: return "VGA";
                case 4: return "DVI";
                case 5: return "HDMI";
                case 6: case 11: case 13: return "Built-in";
                case 10: return "DisplayPort";
                case 15: return "Wireless (Miracast)";
                case 0x80000000L: return "Built-in";
            }
            return null;
        }

        /// <summary>
        /// Monitors report a three-letter PNP ID rather than a vendor name: "GSM", not "LG".
        /// This maps the common ones.
        /// </summary>
        private static string PnpMaker(string code)
        {
            // Codes are matched case-insensitively; an unlisted code gives null, and for an
            // external monitor with no model the name then falls back to the native monitor
            // string.
            if (code == null) return null;
            switch (code.ToUpperInvariant())
            {
                case "GSM": return "LG";
                case "LGD": return "LG Display";
                case "DEL": return "Dell";
                case "SAM": case "SEC": return "Samsung";
                case "SDC": return "Samsung";
                case "AUO": return "AU Optronics";
                case "BOE": return "BOE";
                case "CMN": return "Innolux";
                case "SHP": return "Sharp";
                case "ACR": return "Acer";
                case "AUS": return "ASUS";
                case "BNQ": return "BenQ";
                case "HWP": case "HPN": return "HP";
                case "LEN": return "Lenovo";
                case "PHL": return "Philips";
                case "VSC": return "ViewSonic";
                case "AOC": return "AOC";
                case "MSI": return "MSI";
                case "GBT": return "Gigabyte";
                case "IVM": return "iiyama";
                case "NEC": return "NEC";
                case "APP": return "Apple";
                case "HKC": return "HKC";
                case "CSO": return "CSOT";
                case "IVO": return "InfoVision";
                case "MEI": return "Panasonic";
            }
            return null;
        }

        // ---- Storage ---------------------------------------------------------------------------

        private static void ReadStorage(SystemSpecs s)
        {
            // ReadOs sets s.WindowsLetter on the other thread, possibly later, so this reader
            // works out the letter itself.
            string winLetter = WindowsLetter();

            // Map every drive letter to its physical disk number.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var r in Q(StorageNs,
                "SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))
            {
                object letter;
                // Partitions without a letter are skipped; the letter may come back as a char or
                // as a numeric character code, and both become a char.
                if (!r.TryGetValue("DriveLetter", out letter) || letter == null) continue;
                char ch = letter is char ? (char)letter : Convert.ToChar(Convert.ToInt32(letter, CultureInfo.InvariantCulture));
                // Non-letters are ignored; a later partition with the same letter overwrites the
                // earlier entry.
                if (char.IsLetter(ch)) map[ch.ToString().ToUpperInvariant()] = Int(r, "DiskNumber");
            }

            // MSFT_PhysicalDisk is tried first; when it yields no rows, the Win32_DiskDrive branch
            // below is used instead.
            var physical = Q(StorageNs,
                "SELECT DeviceId, FriendlyName, Model, MediaType, BusType, Size, HealthStatus, SpindleSpeed " +
                "FROM MSFT_PhysicalDisk");

            if (physical.Count > 0)
            {
                foreach (var r in physical)
                {
                    var d = new DiskSpec();
                    int number;
                    // DeviceId is a string here; one that does not parse gives -1, and ReadSensors
                    // skips such disks.
                    d.Number = int.TryParse(Wmi.Str(r, "DeviceId"), out number) ? number : -1;
                    d.Model = Useful(r, "FriendlyName") ?? Useful(r, "Model") ?? "Drive";
                    d.SizeBytes = Wmi.Long(r, "Size") ?? 0;
                    d.Bus = BusName(Int(r, "BusType"));
                    long rpm = Wmi.Long(r, "SpindleSpeed") ?? 0;
                    int media = Int(r, "MediaType");
                    // MediaType 3, 4 and 5 decide directly; otherwise NVMe implies SSD and a
                    // spindle speed above 0 and below 0xFFFFFFFF implies HDD, and anything else
                    // leaves Media unset.
                    switch (media)
                    {
                        case 3: d.Media = "HDD"; break;
                        case 4: d.Media = "SSD"; break;
                        case 5: d.Media = "SSD"; break;   // storage-class memory
                        default:
                            if (d.Bus == "NVMe") d.Media = "SSD";        // NVMe is solid-state by definition
                            else if (rpm > 0 && rpm < 0xFFFFFFFFL) d.Media = "HDD";
                            break;
                    }
                    int health = Int(r, "HealthStatus");
                    switch (health)
                    {
                        case 0: d.Health = "Healthy"; break;
                        case 1: d.Health = "Warning"; break;
                        case 2: d.Health = "Unhealthy"; break;
                        default: d.Health = null; break;
                    }

                    // A drive can hold several volumes; list them all in letter order.
                    foreach (var kv in map.OrderBy(k => k.Key))
                        if (kv.Value == d.Number) d.Letters.Add(kv.Key);
                    // The map is walked in key order, so Letters are alphabetical; a disk that
                    // holds the Windows letter is marked as the system disk.
                    d.IsSystem = d.Letters.Contains(winLetter);
                    lock (s.Disks) s.Disks.Add(d);
                }
            }
            else
            {
                foreach (var r in Q(Cimv2,
                    "SELECT Index, Model, Size, InterfaceType FROM Win32_DiskDrive"))
                {
                    var d = new DiskSpec();
                    // Index serves as the disk number matched against the partition map.
                    d.Number = Int(r, "Index");
                    d.Model = Useful(r, "Model") ?? "Drive";
                    d.SizeBytes = Wmi.Long(r, "Size") ?? 0;
                    string iface = Wmi.Str(r, "InterfaceType");
                    // IDE is reported as SATA; other interface strings are kept as WMI gives them.
                    d.Bus = iface == "USB" ? "USB" : iface == "IDE" ? "SATA" : iface;
                    // Unlike the first branch, letters are added in the dictionary's own order,
                    // not sorted.
                    foreach (var kv in map)
                        if (kv.Value == d.Number) d.Letters.Add(kv.Key);
                    d.IsSystem = d.Letters.Contains(winLetter);
                    lock (s.Disks) s.Disks.Add(d);
                }
            }

            // System drive first, then by disk number.
            lock (s.Disks)
            {
                // System disk first, then ascending disk number; a sorted copy replaces the list
                // contents while the lock is held.
                List<DiskSpec> ordered = s.Disks.OrderByDescending(d => d.IsSystem).ThenBy(d => d.Number).ToList();
                s.Disks.Clear();
                s.Disks.AddRange(ordered);
            }

            // DriveType = 3 limits the volumes to local fixed disks.
            foreach (var r in Q(Cimv2,
                "SELECT DeviceID, FileSystem, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3"))
            {
                string letter = Wmi.Str(r, "DeviceID");
                if (letter == null) continue;
                var v = new VolumeSpec();
                // "D:" becomes "D", the same key form used in the partition map.
                v.Letter = letter.TrimEnd(':').ToUpperInvariant();
                v.FileSystem = Wmi.Str(r, "FileSystem");
                v.SizeBytes = Wmi.Long(r, "Size") ?? 0;
                v.FreeBytes = Wmi.Long(r, "FreeSpace") ?? 0;
                // A volume whose letter has no partition entry gets -1.
                v.DiskNumber = map.TryGetValue(v.Letter, out int n) ? n : -1;
                // Volumes with no size are skipped.
                if (v.SizeBytes > 0) lock (s.Volumes) s.Volumes.Add(v);
            }

            // "Storage" is recorded only when disks and volumes are both empty; either one alone
            // is enough.
            if (s.Disks.Count == 0 && s.Volumes.Count == 0)
                lock (s.Missing) s.Missing.Add("Storage");
        }

        private static string WindowsLetter()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(dir) || dir.Length < 2 || dir[1] != ':') return "C";
            return dir.Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// Unlisted bus codes, including 0, give null.
        /// </summary>
        private static string BusName(int bus)
        {
            switch (bus)
            {
                case 1: return "SCSI";
                case 3: return "ATA";
                case 4: return "FireWire";
                case 6: return "Fibre Channel";
                case 7: return "USB";
                case 8: return "RAID";
                case 9: return "iSCSI";
                case 10: return "SAS";
                case 11: return "SATA";
                case 12: return "SD card";
                case 13: return "eMMC";
                case 14: case 15: return "Virtual";
                case 16: return "Storage Spaces";
                case 17: return "NVMe";
                case 18: return "SCM";
                case 19: return "UFS";
            }
            return null;
        }

        // ---- Motherboard / firmware ------------------------------------------------------------

        private static void ReadBoard(SystemSpecs s)
        {
            BoardSpec b = s.Board;
            // Only the first baseboard row is used; bb is null when there are no rows, and that
            // null is passed on to the helpers.
            var bb = Q(Cimv2, "SELECT Manufacturer, Product, Version FROM Win32_BaseBoard").FirstOrDefault();
            // The maker goes through MachineInfo.CleanMaker rather than Useful.
            b.Maker = MachineInfo.CleanMaker(Wmi.Str(bb, "Manufacturer"));
            b.Product = Useful(bb, "Product");
            b.Version = Useful(bb, "Version");

            var bios = Q(Cimv2,
                "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate, SMBIOSMajorVersion, " +
                "SMBIOSMinorVersion FROM Win32_BIOS").FirstOrDefault();
            b.BiosVendor = Useful(bios, "Manufacturer");
            // Each BIOS field falls back to what MachineInfo already found.
            b.BiosVersion = Useful(bios, "SMBIOSBIOSVersion") ?? s.Machine.BiosVersion;
            b.BiosDate = CimDate(Wmi.Str(bios, "ReleaseDate")) ?? s.Machine.BiosDate;
            long major = Wmi.Long(bios, "SMBIOSMajorVersion") ?? 0;
            long minor = Wmi.Long(bios, "SMBIOSMinorVersion") ?? 0;
            // Example: major 3 and minor 4 give "3.4"; an unknown major leaves Smbios unset.
            if (major > 0) b.Smbios = major.ToString(CultureInfo.InvariantCulture) + "."
                + minor.ToString(CultureInfo.InvariantCulture);

            b.Firmware = NativeMethods.FirmwareType();
            // Secure Boot stays unknown unless the firmware reports it; legacy BIOS has none.
            try
            {
                using (RegistryKey k = Hklm())
                using (RegistryKey sb = k.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
                {
                    // Secure Boot is set only from an integer registry value, or to false on
                    // legacy firmware when the value is absent; in every other case SecureBoot
                    // keeps its default.
                    object val = sb == null ? null : sb.GetValue("UEFISecureBootEnabled");
                    if (val is int) b.SecureBoot = (int)val != 0;
                    else if (b.Firmware == "Legacy BIOS") b.SecureBoot = false;
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }

            b.Tpm = NativeMethods.TpmVersion();
        }

        // ---- Network adapters and other devices ------------------------------------------------
        private static void ReadNetworkAndDevices(SystemSpecs s)
        {
            // MSFT_NetAdapter is preferred; with no rows, the Win32_NetworkAdapter branch
            // classifies adapters by name alone.
            var rows = Q(StdCimv2,
                "SELECT InterfaceDescription, NdisPhysicalMedium, Speed, MediaConnectState, " +
                "HardwareInterface, Virtual FROM MSFT_NetAdapter");

            bool bluetooth = false;
            if (rows.Count > 0)
            {
                foreach (var r in rows)
                {
                    string desc = Useful(r, "InterfaceDescription");
                    if (desc == null) continue;
                    long medium = Wmi.Long(r, "NdisPhysicalMedium") ?? 0;
                    // A Bluetooth adapter only sets the presence flag and is not listed as a
                    // network adapter.
                    if (medium == 10) { bluetooth = true; continue; }          // NdisPhysicalMediumBluetooth
                    // Skip virtual adapters and anything that isn't a hardware interface.
                    if (Wmi.Bool(r, "Virtual") == true) continue;
                    if (Wmi.Bool(r, "HardwareInterface") == false) continue;

                    var n = new NetSpec();
                    n.Name = desc.Replace("(R)", "").Replace("(TM)", "").Replace("  ", " ").Trim();
                    n.Kind = NetKind(medium, desc);
                    long cs = Wmi.Long(r, "MediaConnectState") ?? 0;
                    // MediaConnectState 1 and 2 map to connected and disconnected; any other value
                    // leaves Connected null.
                    n.Connected = cs == 1 ? true : cs == 2 ? false : (bool?)null;
                    n.SpeedBps = Wmi.Long(r, "Speed") ?? 0;

                    if (n.Kind == "Wi-Fi") n.WifiStandard = WifiStandard(desc);
                    // Some drivers report a nonsensical speed; drop it.
                    if (n.SpeedBps < 0 || n.SpeedBps > 1000000000000L) n.SpeedBps = 0;
                    // Network is locked because this reader runs on its own thread.
                    lock (s.Network) s.Network.Add(n);
                }
            }
            else
            {
                // Older systems / odd drivers: fall back to Win32_NetworkAdapter and gauge the interface type from the name alone.
                foreach (var r in Q(Cimv2,
                    "SELECT Name, NetConnectionStatus, Speed FROM Win32_NetworkAdapter " +
                    "WHERE PhysicalAdapter = TRUE"))
                {
                    string name = Useful(r, "Name");
                    if (name == null) continue;
                    var n = new NetSpec();
                    n.Name = name.Replace("(R)", "").Replace("(TM)", "").Trim();
                    // With no physical-medium code, NetKind decides from the name alone.
                    n.Kind = NetKind(0, name);
                    if (n.Kind == "Bluetooth") { bluetooth = true; continue; }
                    long cs = Wmi.Long(r, "NetConnectionStatus") ?? -1;
                    // NetConnectionStatus 2 counts as connected and 7 as disconnected; other
                    // states leave Connected null.
                    n.Connected = cs == 2 ? true : cs == 7 ? false : (bool?)null;
                    n.SpeedBps = Wmi.Long(r, "Speed") ?? 0;
                    if (n.Kind == "Wi-Fi") n.WifiStandard = WifiStandard(name);
                    lock (s.Network) s.Network.Add(n);
                }
            }

            // Connected adapters first, then Wi-Fi, then wired: the first
            // line of the report should describe the connection the user has right now.
            lock (s.Network)
            {
                // OrderBy and ThenBy are stable, so adapters keep the query order within each
                // group.
                List<NetSpec> ordered = s.Network
                    .OrderByDescending(n => n.Connected == true)
                    .ThenBy(n => n.Kind == "Wi-Fi" ? 0 : n.Kind == "Ethernet" ? 1 : 2)
                    .ToList();
                s.Network.Clear();
                s.Network.AddRange(ordered);
            }

            // Wi-Fi and Bluetooth presence.
            s.Devices.HasWifi = s.Network.FirstOrDefault(n => n.Kind == "Wi-Fi") != null;
            var wifi = s.Network.FirstOrDefault(n => n.Kind == "Wi-Fi");
            if (wifi != null) { s.Devices.WifiName = wifi.Name; s.Devices.WifiStandard = wifi.WifiStandard; }
            // Bluetooth is checked through the adapter list and the native radio check; only if
            // both say no are Bluetooth PnP devices with status "OK" consulted.
            s.Devices.HasBluetooth = bluetooth || NativeMethods.HasBluetoothRadio();
            if (!s.Devices.HasBluetooth)
            {
                var radios = Q(Cimv2,
                    "SELECT Status FROM Win32_PnPEntity WHERE PNPClass = 'Bluetooth'");
                s.Devices.HasBluetooth = radios.Any(r =>
                    string.Equals(Wmi.Str(r, "Status"), "OK", StringComparison.OrdinalIgnoreCase));
            }

            // Audio: virtual endpoints (VB-Cable, Steam Streaming, Voicemeeter, NVIDIA Broadcast)
            // would clutter the list with devices that aren't there.
            var virtualAudio = new[] { "virtual", "streaming", "vb-audio", "voicemeeter", "steam",
                "nvidia broadcast", "krisp", "oculus", "remote audio", "wave extensible" };
            foreach (var r in Q(Cimv2, "SELECT Name FROM Win32_SoundDevice"))
            {
                string name = Useful(r, "Name");
                // The name is tested against the list case-insensitively, before the trademark
                // markers are removed.
                if (name == null || virtualAudio.Any(v =>
                        name.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                name = name.Replace("(R)", "").Replace("(TM)", "").Trim();
                // Duplicates are skipped after cleaning; List.Contains compares strings ordinally,
                // so names differing only in case both stay.
                if (!s.Devices.Audio.Contains(name)) s.Devices.Audio.Add(name);
            }

            foreach (var r in Q(Cimv2, "SELECT Name FROM Win32_PnPEntity " +
                "WHERE PNPClass = 'Camera' OR PNPClass = 'Image'"))
            {
                string name = Useful(r, "Name");
                if (name == null || name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Names containing "virtual" are dropped, duplicates are skipped, and at most the
                // first three cameras in query order are kept.
                if (!s.Devices.Cameras.Contains(name) && s.Devices.Cameras.Count < 3) s.Devices.Cameras.Add(name);
            }
        }

        /// <summary>
        /// A handled physical-medium code decides first; otherwise the name is tested with
        /// Bluetooth before Wi-Fi and Wi-Fi before Ethernet, so "Bluetooth Wireless" is not taken
        /// for Wi-Fi and "WLAN" is not caught by the "LAN" pattern.
        /// </summary>
        private static string NetKind(long medium, string name)
        {
            if (medium == 9 || medium == 1) return "Wi-Fi";
            if (medium == 14) return "Ethernet";
            if (medium == 8) return "Cellular";
            if (medium == 10) return "Bluetooth";
            string n = name ?? "";
            if (Regex.IsMatch(n, "Bluetooth", RegexOptions.IgnoreCase)) return "Bluetooth";
            if (Regex.IsMatch(n, @"Wi-?Fi|Wireless|802\.11|WLAN|Centrino", RegexOptions.IgnoreCase)) return "Wi-Fi";
            if (Regex.IsMatch(n, "Ethernet|GbE|Gigabit|LAN|Family Controller", RegexOptions.IgnoreCase)) return "Ethernet";
            if (Regex.IsMatch(n, "LTE|5G|WWAN|Mobile Broadband|Cellular", RegexOptions.IgnoreCase)) return "Cellular";
            // Unmatched names give "Other", which sorts after Wi-Fi and Ethernet in the adapter
            // list.
            return "Other";
        }

        /// <summary>Wi-Fi generation, read from the device name — which is the only place Windows records it.</summary>
        public static string WifiStandard(string name)
        {
            // Null input is treated as an empty name and gives null.
            string n = name ?? "";
            // Newest first; chip model numbers cover adapters whose names don't say the generation.
            if (Regex.IsMatch(n, @"Wi-?Fi\s?7\b|\bBE\d{3}\b|802\.11be", RegexOptions.IgnoreCase)) return "Wi-Fi 7";
            if (Regex.IsMatch(n, @"Wi-?Fi\s?6E|\bAX21[01]\b|\bAX411\b|\bMT7922\b|\bRZ616\b|\bNCM865\b|\bQCNFA765\b|\bWCN685\d", RegexOptions.IgnoreCase)) return "Wi-Fi 6E";
            if (Regex.IsMatch(n, @"Wi-?Fi\s?6\b|\bAX\d{3}\b|802\.11ax|\bMT7921\b|\bRZ608\b|\b8852[A-Z]{2}\b|\bQCA6391\b", RegexOptions.IgnoreCase)) return "Wi-Fi 6";
            if (Regex.IsMatch(n, @"Wireless-AC|\bAC\s?\d{4}\b|802\.11ac|Wi-?Fi\s?5\b|\b8822[A-Z]{2}\b|\b8821[A-Z]{2}\b|QCA61[17]4|QCA9377", RegexOptions.IgnoreCase)) return "Wi-Fi 5";
            if (Regex.IsMatch(n, @"Wireless-N|802\.11n|Wi-?Fi\s?4\b|\bN\s?\d{4}\b|\b8723[A-Z]{2}\b|\b8188[A-Z]{2}\b|AR9\d{3}", RegexOptions.IgnoreCase)) return "Wi-Fi 4";
            // No match leaves the adapter's WifiStandard null.
            return null;
        }

        // ---- Battery ---------------------------------------------------------------------------

        private static void ReadBattery(SystemSpecs s)
        {
            var rows = Q(Cimv2, "SELECT EstimatedChargeRemaining, Chemistry FROM Win32_Battery");
            // With no battery rows, the method returns without setting s.Battery, and no Missing
            // entry is added.
            if (rows.Count == 0) return;

            var b = new BatterySpec();
            b.Count = rows.Count;
            // -1 marks the cycle count as not reported until a valid count is found.
            b.Cycles = -1;

            // Chemistry is read from the first battery only; unlisted codes leave it null.
            int chem = Int(rows[0], "Chemistry");
            switch (chem)
            {
                case 3: b.Chemistry = "Lead acid"; break;
                case 4: b.Chemistry = "Nickel cadmium"; break;
                case 5: b.Chemistry = "Nickel metal hydride"; break;
                case 6: b.Chemistry = "Lithium-ion"; break;
                case 8: b.Chemistry = "Lithium polymer"; break;
                default: b.Chemistry = null; break;
            }

            foreach (var r in Q(RootWmi,
                "SELECT DesignedCapacity, DeviceName, ManufactureName FROM BatteryStaticData"))
            {
                long d = Wmi.Long(r, "DesignedCapacity") ?? 0;
                // Design capacities are summed across batteries, each only when between 1000 and
                // 500000; the first non-empty name and maker are kept.
                if (d >= 1000 && d <= 500000) b.DesignMwh += d;
                if (b.PartName == null) b.PartName = Useful(r, "DeviceName");
                if (b.Maker == null) b.Maker = Useful(r, "ManufactureName");
            }
            foreach (var r in Q(RootWmi, "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
            {
                // Full-charge capacities are summed the same way, with a floor of 500. Example:
                // two batteries reporting 30000 and 25000 give FullMwh 55000.
                long f = Wmi.Long(r, "FullChargedCapacity") ?? 0;
                // Values outside a plausible range are ignored.
                if (f >= 500 && f <= 500000) b.FullMwh += f;
            }
            foreach (var r in Q(RootWmi, "SELECT CycleCount FROM BatteryCycleCount"))
            {
                // Math.Max turns the -1 marker into 0 on the first valid count, then counts add
                // up: 120 and 80 give 200. If no battery reports a count, Cycles stays -1.
                long c = Wmi.Long(r, "CycleCount") ?? -1;
                // Zero and implausible counts mean the battery doesn't report cycles.
                if (c > 0 && c < 100000) b.Cycles = Math.Max(0, b.Cycles) + (int)c;
            }

            NativeMethods.Power(out int pct, out bool? onAc);
            // The native charge percentage is preferred; a negative value falls back to the first
            // WMI row's estimate.
            b.Percent = pct >= 0 ? pct : Int(rows[0], "EstimatedChargeRemaining");
            b.OnAc = onAc;
            // The battery is assigned only after all its fields are set.
            s.Battery = b;
        }

        // ---- Identity --------------------------------------------------------------------------

        private static void Identify(SystemSpecs s)
        {
            MachineInfo m = s.Machine;
            string product = m.FriendlyModel;

            // Either MachineInfo's detection or a board product naming a virtual machine marks the
            // system as a VM.
            s.IsVm = m.IsVirtualMachine || (s.Board.Product != null
                && s.Board.Product.IndexOf("Virtual Machine", StringComparison.OrdinalIgnoreCase) >= 0);

            // A friendly model counts as known only on real hardware.
            s.ModelKnown = product != null && !s.IsVm;
            if (product != null)
            {
                // With a friendly model, MachineInfo's display name is used; otherwise the board
                // name is built, prefixed with the maker unless the product already starts with
                // it. Example: maker "Foo" and product "Bar Z9" give "Foo Bar Z9".
                s.DisplayName = m.DisplayName;
            }
            else if (s.Board.Product != null)
            {
                s.DisplayName = (s.Board.Maker != null
                    && !s.Board.Product.StartsWith(s.Board.Maker, StringComparison.OrdinalIgnoreCase)
                    ? s.Board.Maker + " " : "") + s.Board.Product;
            }
            else
            {
                // Last resort: the system maker, or "This PC".
                s.DisplayName = m.Maker ?? "This PC";
            }

            // A VM is never reported as a laptop, even when MachineInfo says so.
            s.IsLaptop = m.IsLaptop && !s.IsVm;

            // Chassis type is finer than laptop-or-not.
            var encl = Q(Cimv2, "SELECT ChassisTypes FROM Win32_SystemEnclosure").FirstOrDefault();
            // ChassisTypes is an array; the first code with a mapping wins and unmapped codes are
            // passed over. Example: [1, 10] gives "Laptop".
            long[] types = Wmi.Longs(encl, "ChassisTypes");
            string fromEnclosure = null;
            foreach (long t in types)
            {
                // SMBIOS chassis type → something a reader can recognise.
                switch (t)
                {
                    case 3: case 4: case 5: case 6: case 7: case 15: case 16: case 24:
                        fromEnclosure = "Desktop"; break;
                    case 8: case 9: case 10: case 14:
                        fromEnclosure = "Laptop"; break;
                    case 11: fromEnclosure = "Handheld"; break;
                    case 30: fromEnclosure = "Tablet"; break;
                    case 31: fromEnclosure = "Convertible laptop"; break;
                    case 32: fromEnclosure = "Detachable 2-in-1"; break;
                    case 13: fromEnclosure = "All-in-one"; break;
                    case 35: fromEnclosure = "Mini PC"; break;
                    case 36: fromEnclosure = "Stick PC"; break;
                    case 17: case 23: case 28: fromEnclosure = "Server"; break;
                }
                if (fromEnclosure != null) break;
            }
            // With no mapped code, MachineInfo's laptop flag decides between "Laptop" and
            // "Desktop".
            if (fromEnclosure == null) fromEnclosure = s.IsLaptop ? "Laptop" : "Desktop";
            // The laptop flag overrides a desktop or server enclosure but keeps finer kinds such
            // as tablet or convertible.
            if (s.IsLaptop && (fromEnclosure == "Desktop" || fromEnclosure == "Server")) fromEnclosure = "Laptop";
            // "Virtual machine" replaces whatever the enclosure said.
            if (s.IsVm) fromEnclosure = "Virtual machine";
            s.Chassis = fromEnclosure;
        }
    }
}
