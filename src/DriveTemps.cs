using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanmeLio.SysInfo
{
    /// <summary>
    /// A drive's own temperature and thresholds, asked of the drive through the storage stack
    /// (StorageDeviceTemperatureProperty). NVMe drives answer; many SATA and USB drives don't.
    /// </summary>
    internal static class DriveTemps
    {
        const uint IoctlStorageQueryProperty = 0x2D1400;
        const int StorageDeviceTemperatureProperty = 52, PropertyStandardQuery = 0;
        const int BufferSize = 512;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
            uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle device, uint code, int[] input, int inputSize,
            byte[] output, int outputSize, out int returned, IntPtr overlapped);

        /// <summary>°C, or NaN when the drive doesn't report; warnC/critC are 0 when unknown.</summary>
        public static double Read(int diskNumber, out int warnC, out int critC)
        {
            warnC = critC = 0;
            try
            {
                // No access rights are needed for a property query, so this works without elevation.
                using (SafeFileHandle h = CreateFileW(@"\\.\PhysicalDrive" + diskNumber.ToString(CultureInfo.InvariantCulture),
                    0, 3 /* share read | write */, IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero))
                {
                    if (h.IsInvalid) return double.NaN;
                    // STORAGE_PROPERTY_QUERY: property id, query type, one byte of parameters.
                    int[] query = { StorageDeviceTemperatureProperty, PropertyStandardQuery, 0 };
                    var buf = new byte[BufferSize];
                    int got;
                    if (!DeviceIoControl(h, IoctlStorageQueryProperty, query, 12, buf, buf.Length, out got, IntPtr.Zero) || got < 32)
                        return double.NaN;
                    // STORAGE_TEMPERATURE_DATA_DESCRIPTOR: critical at 8, warning at 10, info count
                    // at 12, then 16-byte STORAGE_TEMPERATURE_INFO entries from 24; the first entry
                    // (temperature at 26) is the drive's composite reading.
                    if (BitConverter.ToUInt16(buf, 12) == 0) return double.NaN;
                    short temp = BitConverter.ToInt16(buf, 26);
                    if (temp <= 0) return double.NaN;
                    critC = Math.Max(0, (int)BitConverter.ToInt16(buf, 8));
                    warnC = Math.Max(0, (int)BitConverter.ToInt16(buf, 10));
                    return temp;
                }
            }
            catch (DllNotFoundException) { return double.NaN; }
            catch (EntryPointNotFoundException) { return double.NaN; }
        }
    }
}
