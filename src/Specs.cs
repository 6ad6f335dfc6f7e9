/*
 * Holds one snapshot of the PC's hardware and Windows facts as plain mutable classes, one per
 * area, all reached through SystemSpecs. The area objects and lists have no setters, so the code
 * that fills them works in place on the instances created here. Only Machine and Battery are ever
 * assigned whole. Fields carry their own "unknown" value (0, -1, NaN, null or ""), and Report
 * tests for each of these before it prints a row. SystemSpecs also finds the Windows disk and
 * volume by scanning its own lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.SysInfo
{
    // The hardware facts Collector reads and DemoData makes up. Unknown doubles start as NaN,
    // unknown counts as -1 where callers test for that, and the lists exist from the start.
    // Missing, Displays, Disks, Volumes and Network are also lock objects for the collector
    // threads, so they are never replaced.
    internal class SystemSpecs
    {
        /// <summary>
        /// When set, both report formats add a line saying the data is demo data and not this PC.
        /// </summary>
        public bool IsDemo { get; set; }
        public MachineInfo Machine { get; set; }
        public List<string> Missing { get; } = new List<string>();

        public string OsName { get; set; }
        public string OsVersion { get; set; }       // display version, e.g. "23H2"
        public string OsBuild { get; set; }         // full build, e.g. "22631.4890"
        public int OsBuildNumber { get; set; }      // 0 = unknown
        public string OsEdition { get; set; }       // EditionID, e.g. "Professional"
        public string OsArch { get; set; }
        public TimeSpan Uptime { get; set; }
        /// <summary>
        /// Must use the same form as VolumeSpec.Letter. SystemVolume and the report compare the two
        /// with ==, which is case-sensitive, so "c" would not match "C".
        /// </summary>
        public string WindowsLetter { get; set; }   // "C", no colon

        public CpuSpec Cpu { get; } = new CpuSpec();
        public MemorySpec Memory { get; } = new MemorySpec();
        public List<GpuSpec> Gpus { get; } = new List<GpuSpec>();
        public List<DisplaySpec> Displays { get; } = new List<DisplaySpec>();
        public List<DiskSpec> Disks { get; } = new List<DiskSpec>();
        public List<VolumeSpec> Volumes { get; } = new List<VolumeSpec>();
        public BoardSpec Board { get; } = new BoardSpec();
        public List<NetSpec> Network { get; } = new List<NetSpec>();
        public DeviceSpec Devices { get; } = new DeviceSpec();
        public BatterySpec Battery { get; set; }    // null = no battery

        /// <summary>
        /// When null, the report title falls back to "This PC".
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Gates the "System" and "Product code" rows in the report.
        /// </summary>
        public bool ModelKnown { get; set; }
        public string Chassis { get; set; }
        /// <summary>
        /// Decides whether a missing battery reads "Not found" or "None (desktop PC)" in the
        /// report.
        /// </summary>
        public bool IsLaptop { get; set; }
        public bool IsVm { get; set; }

        /// <summary>
        /// The first disk flagged IsSystem, or null when none is flagged.
        /// </summary>
        public DiskSpec SystemDisk { get { return Disks.FirstOrDefault(d => d.IsSystem); } }
        /// <summary>
        /// The volume whose letter equals WindowsLetter, or null when no volume matches.
        /// </summary>
        public VolumeSpec SystemVolume { get { return Volumes.FirstOrDefault(v => v.Letter == WindowsLetter); } }
    }

    internal class CpuSpec
    {
        public string Name { get; set; }
        public string Vendor { get; set; }
        /// <summary>
        /// The report mentions the CPU count only when this is above 1.
        /// </summary>
        public int Sockets { get; set; }
        public int Cores { get; set; }              // 0 = unknown
        public int Threads { get; set; }
        public int BaseMhz { get; set; }
        public double EffectiveMhz { get; set; } = double.NaN;
        /// <summary>
        /// Cache sizes in KB, passed to SpecText.Cache by the report.
        /// </summary>
        public long L1Kb { get; set; }
        public long L2Kb { get; set; }
        public long L3Kb { get; set; }
        public string Architecture { get; set; }
        public string Socket { get; set; }
        public string Virtualization { get; set; }  // null = unknown
        public Tone VirtualizationTone { get; set; }
        public bool VirtualizationOff { get; set; }
    }

    internal class MemorySpec
    {
        /// <summary>
        /// The report shows this only when it falls more than 64 MiB short of InstalledBytes.
        /// </summary>
        public long UsableBytes { get; set; }
        public long InstalledBytes { get; set; }
        public List<MemoryModule> Modules { get; } = new List<MemoryModule>();
        public string Type { get; set; }            // "DDR4"; null = unknown
        public int SpeedMts { get; set; }
        public string Form { get; set; }            // "DIMM", "SO-DIMM", "Soldered" or null
        public bool Soldered { get; set; }
        public int SlotsTotal { get; set; }
        /// <summary>
        /// Derived from the module list rather than stored, so adding a MemoryModule is what raises
        /// it. For example, two modules listed with SlotsTotal 4 give 2 of 4.
        /// </summary>
        public int SlotsUsed { get { return Modules.Count; } }
        public long MaxBytes { get; set; }          // 0 = unknown
    }

    internal class MemoryModule
    {
        public string Slot { get; set; }
        public long Bytes { get; set; }
        public string Type { get; set; }
        public int SpeedMts { get; set; }
        public int RatedMts { get; set; }
        public string Form { get; set; }
        public string Maker { get; set; }
        public string Part { get; set; }
    }

    internal class GpuSpec
    {
        public string Name { get; set; }
        public long VramBytes { get; set; }         // 0 = unknown
        public string DriverVersion { get; set; }
        public DateTime? DriverDate { get; set; }
        public bool BasicDriver { get; set; }
        /// <summary>
        /// Changes the VRAM wording in the report: integrated memory reads "+ shared", dedicated
        /// memory reads "VRAM".
        /// </summary>
        public bool Integrated { get; set; }
        public double TempC { get; set; } = double.NaN;
        /// <summary>
        /// The report hides a value of 0.
        /// </summary>
        public int FanRpm { get; set; }
    }

    internal class DisplaySpec
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Hz { get; set; }
        /// <summary>
        /// The report prints this only when it is higher than Hz.
        /// </summary>
        public int MaxHz { get; set; }
        public int ScalePercent { get; set; }       // 0 = unknown
        /// <summary>
        /// The report labels a display "main display" only when more than one display is listed.
        /// </summary>
        public bool Primary { get; set; }
        public bool Internal { get; set; }
        public string Connection { get; set; }
        public double Inches { get; set; }          // 0 = unknown
    }

    internal class DiskSpec
    {
        public int Number { get; set; } = -1;       // physical disk number; -1 = unknown
        public string Model { get; set; }
        public long SizeBytes { get; set; }
        public string Bus { get; set; }
        public string Media { get; set; }           // "HDD", "SSD" or null
        public string Health { get; set; }          // "Healthy", "Warning", "Unhealthy" or null
        /// <summary>
        /// Letters are stored without a colon, and the report adds one: "C" and "D" print as "holds
        /// C:, D:".
        /// </summary>
        public List<string> Letters { get; } = new List<string>();
        public bool IsSystem { get; set; }
        public double TempC { get; set; } = double.NaN;
        public int WarnC { get; set; }              // 0 = unknown
        public int CritC { get; set; }
    }

    internal class VolumeSpec
    {
        public string Letter { get; set; }          // uppercase, no colon
        public string FileSystem { get; set; }
        public long SizeBytes { get; set; }
        public long FreeBytes { get; set; }
        /// <summary>
        /// Starts at -1, the same value DiskSpec.Number uses for unknown.
        /// </summary>
        public int DiskNumber { get; set; } = -1;
    }

    internal class BoardSpec
    {
        public string Maker { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        public string BiosVendor { get; set; }
        public string BiosVersion { get; set; }
        public DateTime? BiosDate { get; set; }
        public string Smbios { get; set; }
        public string Firmware { get; set; }        // "UEFI", "Legacy BIOS" or null
        /// <summary>
        /// Nullable, so a third state besides on and off can be kept. SpecText.SecureBoot turns the
        /// value into text.
        /// </summary>
        public bool? SecureBoot { get; set; }
        public string Tpm { get; set; }             // "2.0"; "" = none found, null = unknown
    }

    internal class NetSpec
    {
        public string Name { get; set; }
        public string Kind { get; set; }            // "Wi-Fi", "Ethernet", "Cellular", "Bluetooth", "Other"
        public bool? Connected { get; set; }
        public long SpeedBps { get; set; }
        public string WifiStandard { get; set; }
    }

    internal class DeviceSpec
    {
        public bool HasWifi { get; set; }
        public string WifiName { get; set; }
        public string WifiStandard { get; set; }
        public bool HasBluetooth { get; set; }
        public List<string> Audio { get; } = new List<string>();
        public List<string> Cameras { get; } = new List<string>();
    }

    internal class BatterySpec
    {
        /// <summary>
        /// The report adds a "Batteries" row only when this is above 1.
        /// </summary>
        public int Count { get; set; }
        public int Cycles { get; set; } = -1;       // -1 = not reported
        public string Chemistry { get; set; }
        public long DesignMwh { get; set; }
        public long FullMwh { get; set; }
        public string PartName { get; set; }
        public string Maker { get; set; }
        public int Percent { get; set; } = -1;      // -1 = unknown
        public bool? OnAc { get; set; }

        // The fraction of design capacity lost: 42120 of 54000 mWh gives 0.22. Null unless
        // both capacities are known; a battery holding more than its design reads 0, not negative.
        public double? Wear
        {
            // The cast to double avoids integer division, which would turn 42120/54000 into 0.
            // Math.Max clamps the result: 60000 full of 54000 design gives 1 - 1.11 = -0.11, which
            // becomes 0.
            get { return DesignMwh > 0 && FullMwh > 0 ? Math.Max(0, 1 - (double)FullMwh / DesignMwh) : (double?)null; }
        }
    }
}
