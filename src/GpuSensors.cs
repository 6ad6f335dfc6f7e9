using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace LanmeLio.SysInfo
{
    /// <summary>
    /// GPU temperature, fan speed and power from the graphics driver's adapter performance data
    /// (D3DKMT, Windows 10 2004 and later). Adapters stay open until Dispose. Used on one thread.
    /// </summary>
    internal sealed class GpuSensors : IDisposable
    {
        // D3DKMT_ADAPTERINFO (20 bytes).
        [StructLayout(LayoutKind.Sequential)]
        struct AdapterInfo
        {
            public uint Handle;
            public uint LuidLow;
            public int LuidHigh;
            public uint Sources;
            public int PrecisePresentRegions;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct EnumAdapters2 { public uint Count; public IntPtr Adapters; }

        [StructLayout(LayoutKind.Sequential)]
        struct QueryAdapterInfo { public uint Adapter; public int Type; public IntPtr Data; public uint DataSize; }

        // D3DKMT_ADAPTER_PERFDATA (64 bytes): fan in RPM, power in tenths of a percent of the
        // limit, temperature in tenths of a degree Celsius.
        [StructLayout(LayoutKind.Explicit, Size = 64)]
        struct PerfData
        {
            [FieldOffset(0)] public uint PhysicalAdapterIndex;
            [FieldOffset(48)] public uint FanRpm;
            [FieldOffset(52)] public uint Power;
            [FieldOffset(56)] public uint Temperature;
        }

        const int KmtAdapterRegistryInfo = 8, KmtAdapterType = 15, KmtAdapterPerfData = 62;
        const int RegistryInfoSize = 4 * 260 * 2;     // four WCHAR[MAX_PATH]; AdapterString is the first

        [DllImport("gdi32.dll")] static extern int D3DKMTEnumAdapters2(ref EnumAdapters2 e);
        [DllImport("gdi32.dll")] static extern int D3DKMTQueryAdapterInfo(ref QueryAdapterInfo q);
        [DllImport("gdi32.dll")] static extern int D3DKMTCloseAdapter(ref uint adapter);

        private sealed class Adapter { public uint Handle; public string Key, Name; }

        private readonly List<Adapter> adapters = new List<Adapter>();
        private readonly List<uint> handles = new List<uint>();

        private GpuSensors() { }

        /// <summary>Never null: without D3DKMT there are simply no adapters to read.</summary>
        public static GpuSensors Open()
        {
            var g = new GpuSensors();
            try { g.Enumerate(); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return g;
        }

        private void Enumerate()
        {
            var e = new EnumAdapters2();
            if (D3DKMTEnumAdapters2(ref e) != 0 || e.Count == 0) return;
            int size = Marshal.SizeOf(typeof(AdapterInfo));
            IntPtr buf = Marshal.AllocHGlobal(size * (int)e.Count);
            try
            {
                e.Adapters = buf;
                if (D3DKMTEnumAdapters2(ref e) != 0) return;
                for (int i = 0; i < e.Count; i++)
                {
                    var a = (AdapterInfo)Marshal.PtrToStructure(buf + i * size, typeof(AdapterInfo));
                    handles.Add(a.Handle);
                    // Only hardware adapters that render: bit 0 RenderSupported, bit 2 SoftwareDevice
                    // (the Basic Render Driver).
                    int type = (int)QueryUInt(a.Handle, KmtAdapterType);
                    if ((type & 1) == 0 || (type & 4) != 0) continue;
                    adapters.Add(new Adapter
                    {
                        Handle = a.Handle,
                        Key = "gpu:" + ((long)a.LuidHigh << 32 | a.LuidLow).ToString("x", CultureInfo.InvariantCulture),
                        Name = AdapterString(a.Handle),
                    });
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        private static int Query(uint adapter, int type, IntPtr data, int size)
        {
            var q = new QueryAdapterInfo { Adapter = adapter, Type = type, Data = data, DataSize = (uint)size };
            return D3DKMTQueryAdapterInfo(ref q);
        }

        private static uint QueryUInt(uint adapter, int type)
        {
            IntPtr p = Marshal.AllocHGlobal(4);
            try
            {
                Marshal.WriteInt32(p, 0);
                return Query(adapter, type, p, 4) == 0 ? (uint)Marshal.ReadInt32(p) : 0;
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>The driver's adapter name ("NVIDIA GeForce RTX 3060"), as Win32_VideoController names it.</summary>
        private static string AdapterString(uint adapter)
        {
            IntPtr p = Marshal.AllocHGlobal(RegistryInfoSize);
            try
            {
                if (Query(adapter, KmtAdapterRegistryInfo, p, RegistryInfoSize) != 0) return null;
                string s = Marshal.PtrToStringUni(p, 260);
                int end = s.IndexOf('\0');
                s = (end >= 0 ? s.Substring(0, end) : s).Trim();
                return s.Length > 0 ? s : null;
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>One reading per GPU; NaN or 0 where the driver reports nothing.</summary>
        public IEnumerable<TempReading> Read()
        {
            var list = new List<TempReading>();
            foreach (Adapter a in adapters)
            {
                var r = new TempReading { Kind = "GPU", Key = a.Key, Label = a.Name ?? "Graphics adapter", Source = "graphics driver" };
                var perf = new PerfData();
                int size = Marshal.SizeOf(typeof(PerfData));
                IntPtr p = Marshal.AllocHGlobal(size);
                try
                {
                    Marshal.StructureToPtr(perf, p, false);
                    if (Query(a.Handle, KmtAdapterPerfData, p, size) == 0)
                    {
                        perf = (PerfData)Marshal.PtrToStructure(p, typeof(PerfData));
                        // Drivers that don't report leave the fields at 0.
                        if (perf.Temperature > 0) r.TempC = perf.Temperature / 10.0;
                        r.FanRpm = (int)perf.FanRpm;
                        if (perf.Power > 0) r.PowerPercent = perf.Power / 10.0;
                    }
                }
                finally { Marshal.FreeHGlobal(p); }
                list.Add(r);
            }
            return list;
        }

        public void Dispose()
        {
            foreach (uint h in handles)
            {
                uint handle = h;
                D3DKMTCloseAdapter(ref handle);
            }
            handles.Clear();
            adapters.Clear();
        }
    }
}
