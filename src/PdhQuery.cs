using System;
using System.Runtime.InteropServices;

namespace LanmeLio.SysInfo
{
    /// <summary>
    /// Thin wrapper over the Pdh performance-counter API, shared by disk and CPU live monitoring. The
    /// counter-value struct is declared with explicit offsets so the 16-byte union layout holds on 32-bit
    /// as well as 64-bit.
    /// </summary>
    internal sealed class PdhQuery : IDisposable
    {
        /// <summary>
        /// Explicit offsets put the status at 0 and the double at 8, matching the native layout
        /// where the value union is 8-byte aligned.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct PDH_FMT_COUNTERVALUE
        {
            [FieldOffset(0)] public uint CStatus;
            [FieldOffset(8)] public double doubleValue;
        }

        const uint PDH_FMT_DOUBLE = 0x00000200;
        const uint PDH_FMT_NOCAP100 = 0x00008000;     // lets "% Processor Time" go above 100 on multi-CPU boxes
        /// <summary>
        /// Returned when the buffer is too small; size is then set to the bytes needed.
        /// </summary>
        const uint PDH_MORE_DATA = 0x800007D2;
        const int ItemSize = 24;                      // PDH_FMT_COUNTERVALUE_ITEM_W: name pointer (padded to 8) + status(4) + pad(4) + value(8)
        nint query, buffer;
        uint bufferSize;

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern uint PdhOpenQuery(string dataSource, IntPtr userData, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr userData, out IntPtr counter);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern uint PdhAddCounter(IntPtr query, string path, IntPtr userData, out IntPtr counter);
        [DllImport("pdh.dll")] static extern uint PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll")] static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint format, out uint type, out PDH_FMT_COUNTERVALUE value);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr buffer);
        [DllImport("pdh.dll")] static extern uint PdhCloseQuery(IntPtr query);

        PdhQuery(IntPtr q) { query = q; }

        /// <summary>Null on machines without Pdh.dll or when the query can't be opened.</summary>
        public static PdhQuery Open()
        {
            try
            {
                IntPtr q;
                // Needs both a success status and a non-zero handle.
                return PdhOpenQuery(null, IntPtr.Zero, out q) == 0 && q != IntPtr.Zero ? new PdhQuery(q) : null;
            }
            catch (DllNotFoundException) { return null; }
            catch (EntryPointNotFoundException) { return null; }
        }

        /// <summary>Registers a counter "\Object(Instance)\Counter"; IntPtr.Zero when the OS rejects the path.</summary>
        public nint Add(string path)
        {
            if (query == IntPtr.Zero) return IntPtr.Zero;
            IntPtr c;
            // English paths work whatever the display language. The localized call is the fallback
            // only when the English entry point is missing.
            try { if (PdhAddEnglishCounter(query, path, IntPtr.Zero, out c) == 0) return c; }
            catch (EntryPointNotFoundException) { if (PdhAddCounter(query, path, IntPtr.Zero, out c) == 0) return c; }
            return IntPtr.Zero;
        }

        /// <summary>Samples every counter; rate counters need two collects to produce a value.</summary>
        public bool Collect()
        {
            return query != IntPtr.Zero && PdhCollectQueryData(query) == 0;
        }

        /// <summary>The counter's double value; NaN before the second sample or on any failure.</summary>
        public double Value(IntPtr counter)
        {
            if (counter == IntPtr.Zero) return double.NaN;
            uint type;
            PDH_FMT_COUNTERVALUE v;
            var status = PdhGetFormattedCounterValue(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, out type, out v);
            // CStatus 0 and 1 are valid and new data; any other status gives NaN.
            return status == 0 && (v.CStatus == 0 || v.CStatus == 1) ? v.doubleValue : double.NaN;
        }

        /// <summary>Runs callback(instance, value) for each instance of a wildcard counter; -1 on failure.</summary>
        public int Each(nint counter, Action<string, double> callback)
        {
            if (counter == IntPtr.Zero) return -1;
            // The first call uses the current buffer, which may be zero-sized; PDH then answers
            // with more-data and the size it needs.
            var size = bufferSize;
            uint count;
            var status = PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, buffer);
            // Retries only once. If instances grew in between, this returns -1 and the next call
            // grows again.
            if (status == PDH_MORE_DATA) { Grow(size); size = bufferSize; status = PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, buffer); }
            if (status != 0) return -1;
            for (var i = 0; i < (int)count; i++)
            {
                // Items sit at a fixed 24-byte stride: name pointer at 0, status at 8, value at
                // 16.
                var item = new IntPtr(((IntPtr)buffer).ToInt64() + i * ItemSize);
                var valueStatus = (uint)Marshal.ReadInt32(item, 8);
                if (valueStatus != 0 && valueStatus != 1) continue; // new or valid only
                var namePtr = Marshal.ReadIntPtr(item, 0);
                var value = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, 16));
                // The name is copied to a managed string, since its memory belongs to the reused
                // buffer.
                callback(namePtr == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(namePtr), value);
            }
            return (int)count;
        }

        void Grow(uint needed)
        {
            // Adds at least 4 KB of headroom, or doubles. Needing 1000 bytes with no buffer gives
            // 5096.
            var newSize = Math.Max(needed + 4096, bufferSize * 2);
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            // The old contents aren't kept, because the next PDH call refills the buffer.
            buffer = Marshal.AllocHGlobal((int)newSize);
            bufferSize = newSize;
        }

        public void Dispose()
        {
            // Handles are zeroed, so Dispose can run twice and later calls fail softly.
            if (query != IntPtr.Zero) { PdhCloseQuery(query); query = IntPtr.Zero; }
            if (buffer != IntPtr.Zero) { Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero; bufferSize = 0; }
        }
    }
}
