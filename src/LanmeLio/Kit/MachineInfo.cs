using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Who made this PC, what it is called, and the basic OS, firmware, processor and memory
    /// facts, read from WMI and the registry. No serial numbers are read.
    /// </summary>
    internal sealed class MachineInfo
    {
        private const string Cimv2 = @"root\cimv2";
        private const int Timeout = 12000;

        public string Manufacturer { get; set; }
        /// <summary>The model name; on Lenovo machines the friendly name, not the type code.</summary>
        public string Model { get; set; }
        public string Family { get; set; }
        /// <summary>The model as the firmware reports it (Win32_ComputerSystem.Model).</summary>
        public string ProductCode { get; set; }
        public string BiosVersion { get; set; }
        public DateTime? BiosDate { get; set; }
        public bool IsLaptop { get; set; }
        public bool HasBattery { get; set; }
        public string OsName { get; set; }
        public string OsVersion { get; set; }
        public int OsBuild { get; set; }
        public string OsDisplayVersion { get; set; }
        public bool Is64BitOs { get; set; }
        public string CpuName { get; set; }
        public int CpuCores { get; set; }
        public int CpuThreads { get; set; }
        public int CpuMaxMhz { get; set; }
        public long TotalRamBytes { get; set; }

        /// <summary>The model name a person would recognise; null when the firmware gave none.</summary>
        public string FriendlyModel { get { return Useful(Model); } }

        public string Maker { get { return CleanMaker(Manufacturer); } }

        /// <summary>Maker and model, e.g. "Dell Latitude 5420"; the maker is not repeated.</summary>
        public string DisplayName
        {
            get
            {
                string model = FriendlyModel, maker = Maker;
                if (model == null) return maker;
                return maker != null && !model.StartsWith(maker, StringComparison.OrdinalIgnoreCase)
                    ? maker + " " + model : model;
            }
        }

        public bool IsVirtualMachine
        {
            get
            {
                string all = Manufacturer + " " + Model + " " + ProductCode;
                return Regex.IsMatch(all, @"virtual|vmware|qemu|\bkvm\b|bochs|parallels|innotek|^\s*xen\b|hvm domu",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
        }

        /// <summary>Reads everything it can; never throws, never null.</summary>
        public static MachineInfo Collect()
        {
            var m = new MachineInfo();
            try { m.Read(); }
            catch (Exception ex) { KitProgram.LogError(ex); }
            return m;
        }

        private void Read()
        {
            const string csQuery = "SELECT Manufacturer, Model, {0}PCSystemType, TotalPhysicalMemory FROM Win32_ComputerSystem";
            var cs = Wmi.Query(Cimv2, string.Format(csQuery, "SystemFamily, "), Timeout).FirstOrDefault();
            // Windows before 10 lacks SystemFamily and refuses the whole query.
            if (Wmi.LastError != null) cs = Wmi.Query(Cimv2, string.Format(csQuery, ""), Timeout).FirstOrDefault();
            Manufacturer = Useful(Wmi.Str(cs, "Manufacturer"));
            ProductCode = Useful(Wmi.Str(cs, "Model"));
            Family = Useful(Wmi.Str(cs, "SystemFamily"));
            Model = ProductCode;
            TotalRamBytes = Wmi.Long(cs, "TotalPhysicalMemory") ?? 0;

            // Lenovo puts the machine type ("20XW0026US") in Model and the name in Version.
            if (Maker == "Lenovo")
            {
                var product = Wmi.Query(Cimv2, "SELECT Version FROM Win32_ComputerSystemProduct", Timeout).FirstOrDefault();
                string name = Useful(Wmi.Str(product, "Version"));
                if (name != null && !name.Equals("Lenovo", StringComparison.OrdinalIgnoreCase)) Model = name;
            }

            var os = Wmi.Query(Cimv2, "SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem", Timeout)
                        .FirstOrDefault();
            OsName = Wmi.Str(os, "Caption");
            OsVersion = Wmi.Str(os, "Version");
            int build;
            if (int.TryParse(Wmi.Str(os, "BuildNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out build))
                OsBuild = build;
            Is64BitOs = Environment.Is64BitOperatingSystem;
            OsDisplayVersion = DisplayVersion();

            var bios = Wmi.Query(Cimv2, "SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", Timeout).FirstOrDefault();
            BiosVersion = Useful(Wmi.Str(bios, "SMBIOSBIOSVersion"));
            BiosDate = CimDate(Wmi.Str(bios, "ReleaseDate"));

            var cpus = Wmi.Query(Cimv2, "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed " +
                                        "FROM Win32_Processor", Timeout);
            if (cpus.Count > 0)
            {
                // One row per socket.
                CpuName = Useful(Wmi.Str(cpus[0], "Name"));
                CpuCores = (int)cpus.Sum(r => Wmi.Long(r, "NumberOfCores") ?? 0);
                CpuThreads = (int)cpus.Sum(r => Wmi.Long(r, "NumberOfLogicalProcessors") ?? 0);
                CpuMaxMhz = (int)(Wmi.Long(cpus[0], "MaxClockSpeed") ?? 0);
            }

            // Laptop: a portable chassis type (notebook, tablet, convertible ...) or a mobile
            // system type (PCSystemType 2).
            var encl = Wmi.Query(Cimv2, "SELECT ChassisTypes FROM Win32_SystemEnclosure", Timeout).FirstOrDefault();
            long[] portable = { 8, 9, 10, 14, 30, 31, 32 };
            IsLaptop = Wmi.Longs(encl, "ChassisTypes").Any(t => portable.Contains(t)) || Wmi.Long(cs, "PCSystemType") == 2;
            HasBattery = Wmi.Query(Cimv2, "SELECT Chemistry FROM Win32_Battery", Timeout).Count > 0;
        }

        /// <summary>"23H2"; older Windows 10 releases name it ReleaseId ("1909").</summary>
        private static string DisplayVersion()
        {
            try
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                using (RegistryKey cv = k.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (cv == null) return null;
                    return Useful(cv.GetValue("DisplayVersion") as string) ?? Useful(cv.GetValue("ReleaseId") as string);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>The date of a CIM datetime such as "20230814000000.000000+000".</summary>
        private static DateTime? CimDate(string s)
        {
            DateTime d;
            return s != null && s.Length >= 8 && DateTime.TryParseExact(s.Substring(0, 8), "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d) && d.Year > 1990 ? d : (DateTime?)null;
        }

        private static readonly Regex Junk = new Regex(
            @"^(to be filled by o\.?e\.?m\.?|system (product name|manufacturer|version|family|sku)|default string|" +
            @"not applicable|not specified|not available|n/?a|none|null|unknown|invalid|o\.?e\.?m\.?|x\.x+|0+|" +
            @"base board (product name|manufacturer)|type\d? ?-? ?(board )?product ?(name|config ?id)\d*)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The value trimmed, or null when blank or vendor placeholder junk.</summary>
        public static string Useful(string raw)
        {
            string s = raw == null ? null : raw.Trim();
            return string.IsNullOrEmpty(s) || Junk.IsMatch(s) ? null : s;
        }

        private static readonly Regex Suffix = new Regex(
            @"[\s,]+(inc\.?|incorporated|corporation|corp\.?|co\.?,?\s*ltd\.?|ltd\.?|limited|llc|gmbh|ag|s\.a\.|b\.v\.|co\.?)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The short maker name: "Dell Inc." gives "Dell", "ASUSTeK COMPUTER INC." gives "ASUS".</summary>
        public static string CleanMaker(string raw)
        {
            string s = Useful(raw);
            if (s == null) return null;
            string[,] known =
            {
                { "Hewlett", "HP" }, { "HP", "HP" }, { "ASUS", "ASUS" }, { "Micro-Star", "MSI" },
                { "Dell", "Dell" }, { "Gigabyte", "Gigabyte" }, { "Samsung", "Samsung" }, { "Fujitsu", "Fujitsu" },
            };
            for (int i = 0; i < known.GetLength(0); i++)
                if (Regex.IsMatch(s, "^" + Regex.Escape(known[i, 0]) + @"(\b|TeK)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return known[i, 1];
            string prev;
            do { prev = s; s = Suffix.Replace(s, ""); } while (s != prev);
            // "LENOVO" reads "Lenovo"; short capitals such as "MSI" or "NEC" stay.
            if (s.Length > 4 && s == s.ToUpperInvariant() && Regex.IsMatch(s, "^[A-Z]+$"))
                s = s.Substring(0, 1) + s.Substring(1).ToLowerInvariant();
            return s.Length == 0 ? null : s;
        }
    }
}
