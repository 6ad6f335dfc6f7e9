using System;
using System.Collections.Generic;

namespace LanmeLio.SysInfo
{
    // One reading of the live monitor. Readings a source could not take stay NaN (or -1 for
    // the counts callers test with >= 0), so they are told apart from a true zero.
    internal class LiveSample
    {
        public DateTime Time { get; set; }
        public TimeSpan Uptime { get; set; }
        public double Cpu { get; set; } = double.NaN;
        public double[] Cores { get; set; } = new double[0];
        public double PerfPercent { get; set; } = double.NaN;
        public double ClockMhz { get; set; } = double.NaN;
        public long MemTotal { get; set; }          // 0 = not read
        public long MemAvailable { get; set; }
        public long MemUsed { get { return MemTotal - MemAvailable; } }
        public double Gpu3D { get; set; } = double.NaN;
        public double GpuVideo { get; set; } = double.NaN;
        public double GpuCopy { get; set; } = double.NaN;
        public double GpuAny { get; set; } = double.NaN;
        public long GpuDedicated { get; set; } = -1;
        public long GpuShared { get; set; } = -1;
        public double DiskRead { get; set; } = double.NaN;
        public double DiskWrite { get; set; } = double.NaN;
        public double DiskActive { get; set; } = double.NaN;
        public double NetDown { get; set; } = double.NaN;
        public double NetUp { get; set; } = double.NaN;
        public double TempC { get; set; } = double.NaN;     // hottest thermal zone
        public int TempZones { get; set; }
        public List<TempReading> Temps { get; } = new List<TempReading>();
        public int BatteryPercent { get; set; } = -1;
        public bool? OnAc { get; set; }
        public double BatteryWatts { get; set; } = double.NaN;  // negative while discharging
        public int Processes { get; set; }
        public double CpuTempC { get; set; } = double.NaN;
        public string CpuTempSource { get; set; }
        public bool ZoneTrusted { get; set; }
    }

    // A GPU or drive sensor reading.
    internal class TempReading
    {
        public string Kind { get; set; }            // "GPU" or "Drive"
        public string Key { get; set; }             // stable series key: "gpu:…" or "disk:N"
        public string Label { get; set; }
        public string Source { get; set; }
        public double TempC { get; set; } = double.NaN;
        public int FanRpm { get; set; }             // 0 = none
        public int WarnC { get; set; }              // 0 = unknown
        public int CritC { get; set; }
        public double PowerPercent { get; set; } = double.NaN;
    }
}
