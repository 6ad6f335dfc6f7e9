using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using LanmeLio.Kit;

namespace LanmeLio.SysInfo
{
    /// <summary>
    /// Windows reports no CPU temperature of its own. When LibreHardwareMonitor or
    /// OpenHardwareMonitor runs, it publishes its sensors in WMI, and the CPU package
    /// temperature is read from there.
    /// </summary>
    internal static class HardwareMonitorApps
    {
        /// <summary>The running app's WMI namespace (@"root\LibreHardwareMonitor" first), or null.</summary>
        public static string Find()
        {
            foreach (string app in new[] { "LibreHardwareMonitor", "OpenHardwareMonitor" })
            {
                Process[] found = Process.GetProcessesByName(app);
                foreach (Process p in found) p.Dispose();
                if (found.Length > 0) return @"root\" + app;
            }
            return null;
        }

        /// <summary>The CPU package temperature in °C from the app's namespace, or NaN.</summary>
        public static double CpuTemp(string app)
        {
            foreach (var row in Wmi.Query(app, "SELECT Name, Value, Parent FROM Sensor WHERE SensorType = 'Temperature'", 3000))
            {
                // Parent is the hardware, e.g. "/intelcpu/0" or "/amdcpu/0"; AMD names the package Tctl/Tdie.
                string parent = Wmi.Str(row, "Parent") ?? "", name = Wmi.Str(row, "Name") ?? "";
                if (parent.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) < 0
                    || !Regex.IsMatch(name, @"Package|Tctl|Tdie", RegexOptions.IgnoreCase)) continue;
                double c;
                if (double.TryParse(Wmi.Str(row, "Value"), NumberStyles.Float, CultureInfo.InvariantCulture, out c) && c > 0)
                    return c;
            }
            return double.NaN;
        }
    }
}
