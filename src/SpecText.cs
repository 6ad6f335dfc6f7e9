/*
 * Turns collected system specs and live readings into short display strings. Each formatter reads
 * one spec object or raw number and joins whatever facts it has with separators such as " · ".
 * Composite lines like Memory, Storage, Firmware and Bios build on the smaller formatters
 * (MemoryType, DiskSize, DiskKind, Tpm, Date). Rate, Bits and Pct give a dash for NaN rather than
 * null, so a caller always has text to show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.SysInfo
{
    // Plain-text renderings of specs and sensor values.  Everything here is invariant-culture
    // and returns null when there is nothing worth showing.
    internal static class SpecText
    {
        /// <summary>
        /// Shared so that every ToString call uses "." as the decimal separator whatever the user's
        /// locale.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Zero, negative and NaN give null; 3600 MHz gives "3.60 GHz", always with two decimals.
        /// </summary>
        public static string Ghz(double mhz)
        {
            if (double.IsNaN(mhz) || mhz <= 0) { return null; }
            return (mhz / 1000.0).ToString("0.00", C) + " GHz";
        }

        /// <summary>
        /// Whole megabytes drop the decimal: 8192 KB gives "8 MB", 1536 KB gives "1.5 MB", and
        /// anything below 1024 stays in KB.
        /// </summary>
        public static string Cache(long kb)
        {
            if (kb <= 0) { return null; }
            if (kb >= 1024)
            {
                double mb = kb / 1024.0;
                return mb.ToString(kb % 1024 == 0 ? "0" : "0.#", C) + " MB";
            }
            return kb.ToString(C) + " KB";
        }

        public static string Mts(int mts)
        {
            return mts > 0 ? mts.ToString(C) + " MT/s" : null;
        }

        public static string DiskSize(long bytes)
        {
            return bytes > 0 ? Fmt.Bytes(bytes) : null;
        }

        /// <summary>
        /// Whole gigabits drop the decimal (1000000000 gives "1 Gbps", 2500000000 gives "2.5
        /// Gbps"). From 100 Mbps up, megabits are whole numbers; below that one decimal is kept, so
        /// 5500000 gives "5.5 Mbps".
        /// </summary>
        public static string Link(long bps)
        {
            if (bps <= 0) { return null; }
            if (bps >= 1000000000L)
            {
                double g = bps / 1e9;
                return g.ToString(bps % 1000000000L == 0 ? "0" : "0.#", C) + " Gbps";
            }
            double m = bps / 1e6;
            return m.ToString(bps >= 100000000L ? "0" : "0.#", C) + " Mbps";
        }

        /// <summary>
        /// Negative spans clamp to "0 min", and 90 minutes gives "1 h 30 min". Past a day minutes
        /// are dropped: 50 hours gives "2 days 2 h".
        /// </summary>
        public static string Uptime(TimeSpan t)
        {
            if (t.TotalMinutes < 60) { return Math.Max(0, (int)t.TotalMinutes) + " min"; }
            if (t.TotalHours < 24) { return (int)t.TotalHours + " h " + t.Minutes + " min"; }
            int days = (int)t.TotalDays;
            return days + (days == 1 ? " day " : " days ") + t.Hours + " h";
        }

        public static string Date(DateTime? d)
        {
            // The invariant culture makes the month an English abbreviation, with no leading zero
            // on the day and a four-digit year.
            return d.HasValue ? d.Value.ToString("MMM d, yyyy", C) : null;
        }

        // A throughput rate, not a size; decimal prefixes.
        public static string Rate(double bytesPerSec)
        {
            // Negative values fall through to the B/s branch. For example, 2.5e8 gives "250 MB/s",
            // 5.2e6 gives "5.2 MB/s" and 1.234e9 gives "1.23 GB/s".
            if (double.IsNaN(bytesPerSec)) { return "—"; }
            if (bytesPerSec >= 1e9) { return (bytesPerSec / 1e9).ToString("0.0#", C) + " GB/s"; }
            if (bytesPerSec >= 1e6) { return (bytesPerSec / 1e6).ToString(bytesPerSec >= 1e8 ? "0" : "0.0", C) + " MB/s"; }
            if (bytesPerSec >= 1e3) { return (bytesPerSec / 1e3).ToString("0", C) + " KB/s"; }
            return bytesPerSec.ToString("0", C) + " B/s";
        }

        // The same rate in network units, which are decimal and in bits.
        public static string Bits(double bytesPerSec)
        {
            if (double.IsNaN(bytesPerSec)) { return "—"; }
            // 1.5e6 bytes per second becomes 12e6 bps, which gives "12.0 Mbps".
            double bps = bytesPerSec * 8;
            if (bps >= 1e9) { return (bps / 1e9).ToString("0.0#", C) + " Gbps"; }
            if (bps >= 1e6) { return (bps / 1e6).ToString(bps >= 1e8 ? "0" : "0.0", C) + " Mbps"; }
            if (bps >= 1e3) { return (bps / 1e3).ToString("0", C) + " kbps"; }
            return bps.ToString("0", C) + " bps";
        }

        // Sizes in gigabytes of 1024³ bytes, one decimal.
        public static string Gb(long bytes) { return (bytes / 1073741824.0).ToString("0.0", C) + " GB"; }

        public static string Pct(double v)
        {
            // Math.Round rounds halves to even by default, so 2.5 shows as "2%" and 3.5 as "4%".
            return double.IsNaN(v) ? "—" : Math.Round(v).ToString("0", C) + "%";
        }

        public static string Cpu(SystemSpecs s)
        {
            CpuSpec c = s.Cpu;
            var parts = new List<string>();
            // The Cores check guards both counts, so threads are listed only when cores are known.
            if (c.Cores > 0) { parts.Add(Fmt.Plural(c.Cores, "core", "cores") + ", " + Fmt.Plural(c.Threads, "thread", "threads")); }
            if (c.BaseMhz > 0) { parts.Add(Ghz(c.BaseMhz) + " base"); }
            // A missing name falls back to "Processor"; with no parts, no separator is added.
            return (c.Name ?? "Processor") + (parts.Count > 0 ? " · " + string.Join(" · ", parts) : "");
        }

        public static string MemoryType(MemorySpec m)
        {
            if (m.Type == null) { return null; }
            // Speed is appended with a hyphen only when positive; a type T at 3200 gives "T-3200".
            return m.Type + (m.SpeedMts > 0 ? "-" + m.SpeedMts.ToString(C) : "");
        }

        public static string Memory(SystemSpecs s)
        {
            MemorySpec m = s.Memory;
            // Without an installed total the line is null, even when modules are listed.
            if (m.InstalledBytes <= 0) { return null; }

            string head = Fmt.Memory(m.InstalledBytes);
            string type = MemoryType(m);
            if (type != null) { head += " " + type; }

            // Modules of equal size are counted together: "2 × 8 GB".
            if (m.Modules.Count > 0)
            {
                // Groups keep first-seen order, so sizes A, A, B become "2 × A + B", each size
                // formatted by Fmt.Memory.
                var sizes = m.Modules.GroupBy(x => x.Bytes).Select(g =>
                    (g.Count() > 1 ? g.Count() + " × " : "") + Fmt.Memory(g.Key)).ToList();
                // The bracket is left out only for a single soldered module, where the ",
                // soldered" suffix already describes it.
                if (m.Modules.Count != 1 || !m.Soldered) { head += " (" + string.Join(" + ", sizes) + ")"; }
            }
            if (m.Soldered) { head += ", soldered"; }
            return head;
        }

        // The name, with the card's memory or "(integrated)" when either is known.
        public static string Gpu(GpuSpec g)
        {
            // Integrated takes priority: an integrated GPU that reports VRAM still shows
            // "(integrated)". With neither fact known, the name appears alone.
            string memory = g.VramBytes > 0 && !g.Integrated ? " (" + Fmt.Memory(g.VramBytes) + ")" : g.Integrated ? " (integrated)" : "";
            return g.Name + memory;
        }

        public static string Gpus(SystemSpecs s)
        {
            return s.Gpus.Count == 0 ? null : string.Join(", ", s.Gpus.Select(Gpu));
        }

        public static string DiskKind(DiskSpec d)
        {
            // Bus names match exactly and case-sensitively. NVMe always reads as an SSD whatever
            // Media says, and ATA is shown as SATA. Any other bus with a known media shows the
            // media alone.
            if (d.Bus == "NVMe") { return "NVMe SSD"; }
            if (d.Bus == "USB") { return d.Media != null ? "USB " + d.Media : "USB drive"; }
            if (d.Media == null) { return d.Bus != null ? d.Bus + " drive" : "Drive"; }
            return (d.Bus == "SATA" || d.Bus == "ATA" ? "SATA " : "") + d.Media;
        }

        public static string Storage(SystemSpecs s)
        {
            // When no disks are listed, fall back to what the volumes report.
            if (s.Disks.Count == 0)
            {
                return s.Volumes.Count == 0
                    ? null
                    : string.Join(", ", s.Volumes.Select(v => v.Letter + ": " + DiskSize(v.SizeBytes)));
            }
            // Unlike the volume fallback, an unknown disk size is marked "?".
            return string.Join(", ", s.Disks.Select(d => (DiskSize(d.SizeBytes) ?? "?") + " " + DiskKind(d)));
        }

        public static string Display(DisplaySpec d)
        {
            var bits = new List<string>();
            // Only Width is checked; Height is printed as-is once Width is positive.
            if (d.Width > 0) { bits.Add(d.Width.ToString(C) + " × " + d.Height.ToString(C)); }
            if (d.Hz > 0) { bits.Add(d.Hz.ToString(C) + " Hz"); }
            if (d.Inches > 0) { bits.Add(d.Inches.ToString("0.#", C) + "\""); }
            return d.Name + (bits.Count > 0 ? " · " + string.Join(" · ", bits) : "");
        }

        public static string Displays(SystemSpecs s)
        {
            // Displays are separated by "; " so they stay apart from the " · " inside each
            // display's own line.
            return s.Displays.Count == 0 ? null : string.Join("; ", s.Displays.Select(Display));
        }

        public static string Windows(SystemSpecs s)
        {
            var bits = new List<string>();
            bits.Add(s.OsName ?? "Windows");
            // The version joins the first element, so it stays with the OS name rather than
            // becoming its own " · " part.
            if (s.OsVersion != null) { bits[0] += " " + s.OsVersion; }
            if (s.OsBuild != null) { bits.Add("build " + s.OsBuild); }
            if (s.OsArch != null) { bits.Add(s.OsArch); }
            return string.Join(" · ", bits);
        }

        public static string SecureBoot(BoardSpec b)
        {
            if (b.SecureBoot == null) { return null; }
            // Off becomes "Not available (legacy BIOS)" only when Firmware is exactly "Legacy
            // BIOS".
            if (!b.SecureBoot.Value) { return b.Firmware == "Legacy BIOS" ? "Not available (legacy BIOS)" : "Off"; }
            return "On";
        }

        public static string Tpm(BoardSpec b)
        {
            if (b.Tpm == null) { return null; }
            // Null means unknown and returns null; an empty string means no TPM was found.
            return b.Tpm.Length == 0 ? "Not found" : "TPM " + b.Tpm;
        }

        // Firmware line; null when no fact is known.
        public static string Firmware(SystemSpecs s)
        {
            BoardSpec b = s.Board;
            var bits = new List<string>();
            if (b.Firmware != null) { bits.Add(b.Firmware); }
            if (b.SecureBoot != null) { bits.Add("Secure Boot " + (b.SecureBoot.Value ? "on" : "off")); }
            // The pattern match guarantees b.Tpm is non-null here; the empty case uses the shorter
            // "no TPM" instead of Tpm's "Not found".
            if (Tpm(b) is string tpm) { bits.Add(b.Tpm.Length == 0 ? "no TPM" : tpm); }
            return bits.Count == 0 ? null : string.Join(" · ", bits);
        }

        public static string Board(BoardSpec b)
        {
            // With no product, the maker alone is returned, which may itself be null.
            if (b.Product == null) { return b.Maker; }
            // The maker is not repeated when the product already starts with it, ignoring case:
            // maker "M" and product "m X" give "m X".
            bool contains = b.Maker == null || b.Product.StartsWith(b.Maker, StringComparison.OrdinalIgnoreCase);
            return (contains ? "" : b.Maker + " ") + b.Product;
        }

        public static string Bios(BoardSpec b)
        {
            if (b.BiosVersion == null) { return null; }
            string date = Date(b.BiosDate);
            return b.BiosVersion + (date != null ? " (" + date + ")" : "");
        }

        public static string Battery(BatterySpec b)
        {
            // Null means no battery ("None"), while a battery with no usable figures reads
            // "Present". Capacities are in mWh and are divided by 1000, so 56000 goes to
            // Fmt.WattHours as 56.0. A wear of 0.123 gives "12% wear".
            if (b == null) { return "None"; }
            var bits = new List<string>();
            if (b.FullMwh > 0) { bits.Add(Fmt.WattHours(b.FullMwh / 1000.0) + " now"); }
            if (b.DesignMwh > 0) { bits.Add(Fmt.WattHours(b.DesignMwh / 1000.0) + " design"); }
            if (b.Wear is double w) { bits.Add(Math.Round(w * 100).ToString("0", C) + "% wear"); }
            return bits.Count == 0 ? "Present" : string.Join(" · ", bits);
        }

        public static string Net(NetSpec n)
        {
            // Many virtual adapters have no speed at all; say what the rest do without faking one.
            string link = n.Connected == true ? Link(n.SpeedBps) ?? "connected" : n.Connected == false ? "not connected" : Link(n.SpeedBps);
            return n.Name + " (" + n.Kind + (n.WifiStandard != null ? ", " + n.WifiStandard : "") + (link != null ? ", " + link : "") + ")";
        }

        // Slot occupancy; null when there are no slots to report on.
        public static string Slots(MemorySpec m)
        {
            // One or no slots with soldered memory reads "Soldered"; otherwise the count looks
            // like "2 of 4 slots".
            if (m.Soldered && m.SlotsTotal <= 1) { return "Soldered"; }
            return m.SlotsTotal > 0 ? m.SlotsUsed + " of " + m.SlotsTotal + " slots" : null;
        }
    }
}
