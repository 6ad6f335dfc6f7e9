using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LanmeLio.SysInfo
{
    /// <summary>One active display path: its mode, refresh rates, scale and monitor identity.</summary>
    internal sealed class DisplayMode
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Hz { get; set; }
        /// <summary>The highest refresh rate offered at the current resolution.</summary>
        public int MaxHz { get; set; }
        public int? ScalePercent { get; set; }
        public bool Primary { get; set; }
        /// <summary>"DISPLAY\GSM5B08\5&amp;…&amp;UID256", as WMI's monitor InstanceName without its "_0".</summary>
        public string MonitorInstance { get; set; }
        /// <summary>The monitor's friendly name from its EDID, often empty for built-in panels.</summary>
        public string MonitorString { get; set; }
    }

    /// <summary>
    /// Windows calls that WMI doesn't cover. Each one fails softly: where the DLL or entry point is
    /// missing, the caller gets the "unknown" value it already handles.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();

        /// <summary>Time since Windows started.</summary>
        public static TimeSpan Uptime()
        {
            try { return TimeSpan.FromMilliseconds(GetTickCount64()); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            // The runtime's own tick count also counts from boot (it wraps after 49.7 days).
            return TimeSpan.FromMilliseconds((uint)Environment.TickCount);
        }

        // MEMORYSTATUSEX (64 bytes); only the physical figures are read.
        [StructLayout(LayoutKind.Explicit, Size = 64)]
        struct MemoryStatus
        {
            [FieldOffset(0)] public uint Length;
            [FieldOffset(8)] public ulong TotalPhys;
            [FieldOffset(16)] public ulong AvailPhys;
        }

        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        /// <summary>Physical RAM visible to Windows and how much of it is available; false on failure.</summary>
        public static bool Memory(out long total, out long available)
        {
            total = available = 0;
            try
            {
                var m = new MemoryStatus { Length = 64 };
                if (!GlobalMemoryStatusEx(ref m)) return false;
                total = (long)m.TotalPhys;
                available = (long)m.AvailPhys;
                return true;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PowerStatus
        {
            public byte AcLine, BatteryFlag, Percent, SystemStatus;
            public int LifeTime, FullLifeTime;
        }

        [DllImport("kernel32.dll")] static extern bool GetSystemPowerStatus(out PowerStatus status);

        /// <summary>Battery charge (-1 unknown or no battery) and whether mains power is connected (null unknown).</summary>
        public static void Power(out int percent, out bool? onAc)
        {
            percent = -1; onAc = null;
            try
            {
                PowerStatus p;
                if (!GetSystemPowerStatus(out p)) return;
                // 255 means unknown; battery flag 128 means there is no system battery.
                if (p.Percent <= 100 && (p.BatteryFlag & 128) == 0) percent = p.Percent;
                if (p.AcLine <= 1) onAc = p.AcLine == 1;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        // ---- Displays: QueryDisplayConfig for the paths, EnumDisplaySettings for the best refresh ----

        // DISPLAYCONFIG_PATH_INFO (72 bytes): source and target adapter/id, target refresh rate.
        [StructLayout(LayoutKind.Explicit, Size = 72)]
        struct PathInfo
        {
            [FieldOffset(0)] public uint SourceAdapterLow;
            [FieldOffset(4)] public int SourceAdapterHigh;
            [FieldOffset(8)] public uint SourceId;
            [FieldOffset(12)] public uint SourceModeIndex;
            [FieldOffset(20)] public uint TargetAdapterLow;
            [FieldOffset(24)] public int TargetAdapterHigh;
            [FieldOffset(28)] public uint TargetId;
            [FieldOffset(48)] public uint RefreshNumerator;
            [FieldOffset(52)] public uint RefreshDenominator;
        }

        // DISPLAYCONFIG_MODE_INFO (64 bytes); for a source mode: size and desktop position.
        [StructLayout(LayoutKind.Explicit, Size = 64)]
        struct ModeInfo
        {
            [FieldOffset(0)] public int InfoType;
            [FieldOffset(16)] public int Width;
            [FieldOffset(20)] public int Height;
            [FieldOffset(28)] public int X;
            [FieldOffset(32)] public int Y;
        }

        // DISPLAYCONFIG_TARGET_DEVICE_NAME (420 bytes).
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TargetName
        {
            public int Type, Size;
            public uint AdapterLow;
            public int AdapterHigh;
            public uint Id;
            public uint Flags, OutputTechnology;
            public ushort EdidMaker, EdidProduct;
            public uint ConnectorInstance;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string FriendlyName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DevicePath;
        }

        // DISPLAYCONFIG_SOURCE_DEVICE_NAME (84 bytes): the GDI name, e.g. "\\.\DISPLAY1".
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SourceName
        {
            public int Type, Size;
            public uint AdapterLow;
            public int AdapterHigh;
            public uint Id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string GdiName;
        }

        // DEVMODEW (220 bytes); only the size, resolution and refresh fields are used.
        [StructLayout(LayoutKind.Explicit, Size = 220)]
        struct DevMode
        {
            [FieldOffset(68)] public ushort Size;
            [FieldOffset(172)] public int Width;
            [FieldOffset(176)] public int Height;
            [FieldOffset(184)] public int Frequency;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Point { public int X, Y; }

        const uint QdcOnlyActivePaths = 2;
        const int ModeTypeSource = 1;
        const int GetSourceName = 1, GetTargetName = 2;

        [DllImport("user32.dll")] static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
        [DllImport("user32.dll")] static extern int QueryDisplayConfig(uint flags, ref uint paths, [Out] PathInfo[] pathArray,
            ref uint modes, [Out] ModeInfo[] modeArray, IntPtr topology);
        [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref TargetName request);
        [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref SourceName request);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettingsW(string device, int mode, ref DevMode dm);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(Point pt, uint flags);
        [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

        /// <summary>One entry per active display path; empty when Windows can't say.</summary>
        public static IEnumerable<DisplayMode> ActiveDisplays()
        {
            var list = new List<DisplayMode>();
            IntPtr oldContext = IntPtr.Zero;
            try
            {
                // Per-monitor aware on this thread only, so the DPI read below is the monitor's own.
                try { oldContext = SetThreadDpiAwarenessContext(new IntPtr(-4)); }
                catch (EntryPointNotFoundException) { }

                uint pathCount, modeCount;
                if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out pathCount, out modeCount) != 0) return list;
                var paths = new PathInfo[pathCount];
                var modes = new ModeInfo[modeCount];
                if (QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0)
                    return list;

                for (int i = 0; i < pathCount; i++)
                {
                    PathInfo p = paths[i];
                    if (p.SourceModeIndex >= modeCount || modes[p.SourceModeIndex].InfoType != ModeTypeSource) continue;
                    ModeInfo src = modes[p.SourceModeIndex];
                    var d = new DisplayMode { Width = src.Width, Height = src.Height, Primary = src.X == 0 && src.Y == 0 };
                    if (p.RefreshDenominator > 0) d.Hz = (int)Math.Round((double)p.RefreshNumerator / p.RefreshDenominator);

                    var target = new TargetName { Type = GetTargetName, Size = Marshal.SizeOf(typeof(TargetName)),
                        AdapterLow = p.TargetAdapterLow, AdapterHigh = p.TargetAdapterHigh, Id = p.TargetId };
                    if (DisplayConfigGetDeviceInfo(ref target) == 0)
                    {
                        d.MonitorString = target.FriendlyName;
                        d.MonitorInstance = Instance(target.DevicePath);
                    }

                    var source = new SourceName { Type = GetSourceName, Size = Marshal.SizeOf(typeof(SourceName)),
                        AdapterLow = p.SourceAdapterLow, AdapterHigh = p.SourceAdapterHigh, Id = p.SourceId };
                    if (DisplayConfigGetDeviceInfo(ref source) == 0) d.MaxHz = MaxHz(source.GdiName, d.Width, d.Height);

                    try
                    {
                        IntPtr monitor = MonitorFromPoint(new Point { X = src.X, Y = src.Y }, 0);
                        uint dpiX, dpiY;
                        // 0 = MDT_EFFECTIVE_DPI; 96 dpi is 100 %.
                        if (monitor != IntPtr.Zero && GetDpiForMonitor(monitor, 0, out dpiX, out dpiY) == 0 && dpiX > 0)
                            d.ScalePercent = (int)Math.Round(dpiX * 100.0 / 96);
                    }
                    catch (DllNotFoundException) { }
                    catch (EntryPointNotFoundException) { }
                    list.Add(d);
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            finally
            {
                if (oldContext != IntPtr.Zero) SetThreadDpiAwarenessContext(oldContext);
            }
            return list;
        }

        /// <summary>"\\?\DISPLAY#GSM5B08#5&amp;…&amp;UID256#{guid}" becomes "DISPLAY\GSM5B08\5&amp;…&amp;UID256".</summary>
        private static string Instance(string devicePath)
        {
            if (string.IsNullOrEmpty(devicePath)) return null;
            string p = devicePath.StartsWith(@"\\?\", StringComparison.Ordinal) ? devicePath.Substring(4) : devicePath;
            int guid = p.LastIndexOf("#{", StringComparison.Ordinal);
            if (guid >= 0) p = p.Substring(0, guid);
            return p.Replace('#', '\\');
        }

        /// <summary>The highest refresh rate among the modes with this resolution (either orientation).</summary>
        private static int MaxHz(string device, int width, int height)
        {
            int best = 0;
            var dm = new DevMode { Size = 220 };
            for (int i = 0; EnumDisplaySettingsW(device, i, ref dm); i++)
            {
                bool same = (dm.Width == width && dm.Height == height) || (dm.Width == height && dm.Height == width);
                if (same && dm.Frequency > best) best = dm.Frequency;
            }
            return best;
        }

        // ---- Firmware, TPM, Bluetooth ---------------------------------------------------------

        [DllImport("kernel32.dll")] static extern bool GetFirmwareType(out int type);

        /// <summary>"UEFI", "Legacy BIOS", or null when unknown.</summary>
        public static string FirmwareType()
        {
            try
            {
                int t;
                if (!GetFirmwareType(out t)) return null;
                return t == 2 ? "UEFI" : t == 1 ? "Legacy BIOS" : null;
            }
            catch (DllNotFoundException) { return null; }
            catch (EntryPointNotFoundException) { return null; }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct TpmDeviceInfo { public uint StructVersion, TpmVersion, InterfaceType, ImpRevision; }

        [DllImport("tbs.dll")] static extern uint Tbsi_GetDeviceInfo(uint size, out TpmDeviceInfo info);

        const uint TbsTpmNotFound = 0x8028400F;

        /// <summary>"2.0" or "1.2"; "" when there is no TPM; null when unknown.</summary>
        public static string TpmVersion()
        {
            try
            {
                TpmDeviceInfo info;
                uint r = Tbsi_GetDeviceInfo((uint)Marshal.SizeOf(typeof(TpmDeviceInfo)), out info);
                if (r == TbsTpmNotFound) return "";
                if (r != 0) return null;
                return info.TpmVersion == 2 ? "2.0" : info.TpmVersion == 1 ? "1.2" : null;
            }
            catch (DllNotFoundException) { return null; }
            catch (EntryPointNotFoundException) { return null; }
        }

        [DllImport("bthprops.cpl")] static extern IntPtr BluetoothFindFirstRadio(ref int findParamsSize, out IntPtr radio);
        [DllImport("bthprops.cpl")] static extern bool BluetoothFindRadioClose(IntPtr find);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

        /// <summary>True when Windows sees a Bluetooth radio.</summary>
        public static bool HasBluetoothRadio()
        {
            try
            {
                int size = 4;   // BLUETOOTH_FIND_RADIO_PARAMS holds only its own size
                IntPtr radio;
                IntPtr find = BluetoothFindFirstRadio(ref size, out radio);
                if (find == IntPtr.Zero) return false;
                CloseHandle(radio);
                BluetoothFindRadioClose(find);
                return true;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }

        /// <summary>CPU time this process has used, for the monitor's own-overhead figure.</summary>
        public static TimeSpan OwnCpuTime()
        {
            using (Process p = Process.GetCurrentProcess()) return p.TotalProcessorTime;
        }
    }
}
