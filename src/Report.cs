/*
 * Turns a SystemSpecs snapshot into a shareable report, either as aligned plain text or as a
 * standalone HTML page that can also list notes. Text and Html both walk the list that Sections
 * builds, so each section and row appears in both formats in the same order. Sections decides
 * which rows exist and how each value is worded, using SpecText, Fmt and the local Join helpers.
 * The Join helpers drop unknown parts. In the HTML output, every title, key, value, note text and
 * link passes through E before it is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.SysInfo
{
    // The specs as a plain-text list (clipboard, .txt) or an HTML page (with the notes). Both
    // render the same sections. Nothing personal goes in: no serial numbers, MAC or IP
    // addresses, user or computer names.
    internal static class Report
    {
        /// <summary>
        /// Invariant culture keeps digit grouping and decimals the same on every PC, so "N0" always
        /// gives "1,234" and "0.#" always gives "15.6", whatever the user's locale.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        public static string Text(SystemSpecs s)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Title(s));
            if (s.IsDemo) { sb.AppendLine("Demo data, not this PC."); }
            foreach (Section sec in Sections(s))
            {
                sb.AppendLine().AppendLine(sec.Title);
                // Max is never called on an empty list, because Sections drops sections that have
                // no rows. Keys are padded to the longest key plus two spaces: with "Name" and
                // "Cores / threads" (15 characters), "Name" is padded to 17 characters so all
                // values line up.
                int w = sec.Rows.Max(r => r.Key.Length);
                foreach (var r in sec.Rows) { sb.AppendLine("  " + r.Key.PadRight(w + 2) + r.Value); }
            }
            return sb.ToString();
        }

        public static string Html(SystemSpecs s, List<Note> notes)
        {
            var sb = new StringBuilder();
            // The whole page is self-contained, with the style block inline. The title is encoded
            // once for the title element and again for the heading.
            sb.Append("<!DOCTYPE html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><title>").Append(E(Title(s))).Append("</title>\n<style>")
              .Append("body{font:14px/1.45 'Segoe UI',Arial,sans-serif;color:#1f2328;max-width:860px;margin:24px auto;padding:0 16px}")
              .Append("h1{font-size:22px;margin:0 0 8px}h2{font-size:16px;margin:24px 0 6px;padding-bottom:4px;border-bottom:1px solid #d8dee4}")
              .Append("table{border-collapse:collapse;width:100%}td{padding:3px 12px 3px 0;vertical-align:top}td:first-child{color:#59636e;width:32%}")
              .Append(".note{margin:8px 0;padding:6px 10px;border-left:4px solid #8c959f;background:#f6f8fa}")
              .Append(".bad{border-color:#cf222e}.warn{border-color:#d4a72c}.good{border-color:#1a7f37}.info{border-color:#4f46e5}")
              .Append("</style></head><body>\n<h1>").Append(E(Title(s))).Append("</h1>\n");
            if (s.IsDemo) { sb.Append("<p>Demo data, not this PC.</p>\n"); }
            if (notes != null && notes.Count > 0)
            {
                sb.Append("<h2>Notes</h2>\n");
                foreach (Note n in notes)
                {
                    // The Tone value, lower-cased, becomes a second CSS class next to "note". A
                    // tone with one of the names bad, warn, good or info picks up the matching
                    // border colour from the style block.
                    sb.Append("<div class=\"note ").Append(n.Tone.ToString().ToLowerInvariant()).Append("\"><b>").Append(E(n.Title)).Append("</b><br>").Append(E(n.Detail));
                    // A link is written only when the note has a Url. When ActionText is null, the
                    // Url itself is the link text. A note that has only a Settings page gets no
                    // link in the HTML.
                    if (n.Url != null) { sb.Append(" <a href=\"").Append(E(n.Url)).Append("\">").Append(E(n.ActionText ?? n.Url)).Append("</a>"); }
                    sb.Append("</div>\n");
                }
            }
            foreach (Section sec in Sections(s))
            {
                sb.Append("<h2>").Append(E(sec.Title)).Append("</h2>\n<table>\n");
                foreach (var r in sec.Rows) { sb.Append("<tr><td>").Append(E(r.Key)).Append("</td><td>").Append(E(r.Value)).Append("</td></tr>\n"); }
                sb.Append("</table>\n");
            }
            return sb.Append("</body></html>\n").ToString();
        }

        // "L1 320 KB · L2 5 MB · L3 8 MB"; null when no level is known.
        public static string CacheLine(CpuSpec c)
        {
            // Each Level call gives null for a size that SpecText.Cache can't format, and Join
            // drops it. With only L2 and L3 known the line reads "L2 5 MB · L3 8 MB", and with
            // none known it is null.
            return Join(Level("L1", c.L1Kb), Level("L2", c.L2Kb), Level("L3", c.L3Kb));
        }

        // Binary gigabytes with one decimal: 16855035904 gives "15.7 GB".
        public static string Usable(long bytes)
        {
            return SpecText.Gb(bytes);
        }

        // "8 GB · DDR4 3200 MT/s · SO-DIMM · SK hynix · HMA81GS6DJR8N-XN"; unknown parts are left out.
        public static string ModuleLine(MemoryModule m)
        {
            // Type and speed are first joined with a space into a single part, such as "DDR4 3200
            // MT/s". When both are unknown, Joined returns null and that part drops out of the
            // outer Join.
            return Join(m.Bytes > 0 ? Fmt.Memory(m.Bytes) : null, Joined(" ", new[] { m.Type, SpecText.Mts(m.SpeedMts) }), m.Form, m.Maker, m.Part);
        }

        static string Title(SystemSpecs s)
        {
            // With no DisplayName and a Chassis of "Laptop", this gives "PC specs: This PC
            // (Laptop)".
            return "PC specs: " + (s.DisplayName ?? "This PC") + (s.Chassis != null ? " (" + s.Chassis + ")" : "");
        }

        // The sections both formats show, in the order of the Specs view; empty ones are left out.
        static List<Section> Sections(SystemSpecs s)
        {
            var list = new List<Section>();

            CpuSpec c = s.Cpu;
            // A Cores count of zero means unknown, so the row gets null. A second socket adds a
            // suffix: 8 cores, 16 threads and 2 sockets read "8 cores, 16 threads (2 CPUs)". When
            // the CPU architecture is null, the row falls back to OsArch alone.
            list.Add(new Section("Processor")
                .Add("Name", c.Name)
                .Add("Cores / threads", c.Cores > 0 ? c.Cores + " cores, " + c.Threads + " threads" + (c.Sockets > 1 ? " (" + c.Sockets + " CPUs)" : "") : null)
                .Add("Base clock", SpecText.Ghz(c.BaseMhz))
                .Add("Clock when read", SpecText.Ghz(c.EffectiveMhz) is string eff ? eff + " (effective)" : null)
                .Add("Cache", CacheLine(c))
                .Add("Architecture", c.Architecture != null ? c.Architecture + (s.OsArch != null ? ", " + s.OsArch + " Windows" : "") : s.OsArch)
                .Add("Socket", c.Socket)
                .Add("Virtualization", c.Virtualization));

            MemorySpec m = s.Memory;
            // Usable is shown only when it is more than 64 MiB below Installed. For example, 16
            // GiB installed (17179869184 bytes) and 16855035904 usable differ by about 310 MiB, so
            // "15.7 GB" appears. A usable figure within 64 MiB of installed is left out.
            var mem = new Section("Memory")
                .Add("Installed", m.InstalledBytes > 0 ? Fmt.Memory(m.InstalledBytes) : null)
                .Add("Usable", m.UsableBytes > 0 && m.UsableBytes < m.InstalledBytes - 64L * 1024 * 1024 ? Usable(m.UsableBytes) : null)
                .Add("Type / speed", Join(m.Type, SpecText.Mts(m.SpeedMts)))
                .Add("Form factor", m.Form)
                .Add("Slots", SpecText.Slots(m))
                .Add("Max supported", m.MaxBytes > 0 ? Fmt.Memory(m.MaxBytes) + " (firmware)" : null);
            // Each module gets its own row, keyed by its slot name or by "Module" when no slot is
            // known.
            foreach (MemoryModule mm in m.Modules) { mem.Add(mm.Slot ?? "Module", ModuleLine(mm)); }
            list.Add(mem);

            var gpus = new Section("Graphics");
            foreach (GpuSpec g in s.Gpus)
            {
                // The VRAM wording depends on the GPU kind: an integrated GPU's memory is followed
                // by "+ shared", a dedicated one's by "VRAM". A NaN temperature and a zero fan
                // speed are both treated as not read.
                gpus.Add(g.Name, Join(g.Integrated ? "Integrated" : "Dedicated",
                    g.VramBytes > 0 ? Fmt.Memory(g.VramBytes) + (g.Integrated ? " + shared" : " VRAM") : null,
                    g.DriverVersion != null ? "driver " + g.DriverVersion + (SpecText.Date(g.DriverDate) is string dd ? " from " + dd : "") : null,
                    g.BasicDriver ? "no vendor graphics driver" : null,
                    double.IsNaN(g.TempC) ? null : Fmt.Celsius(g.TempC),
                    g.FanRpm > 0 ? "fan " + g.FanRpm.ToString("N0", C) + " RPM" : null));
            }
            list.Add(gpus);

            var displays = new Section("Displays");
            foreach (DisplaySpec d in s.Displays)
            {
                // "up to" is added only when MaxHz is above the current rate, so 60 of 165 Hz
                // reads "60 Hz (up to 165 Hz)". Inches use "0.#", so 27.0 gives 27" and 15.6 gives
                // 15.6". "main display" appears only when there is more than one display.
                displays.Add(d.Name, Join(d.Width > 0 ? d.Width.ToString(C) + " × " + d.Height.ToString(C) : null,
                    d.Hz > 0 ? d.Hz.ToString(C) + " Hz" + (d.MaxHz > d.Hz ? " (up to " + d.MaxHz.ToString(C) + " Hz)" : "") : null,
                    d.Inches > 0 ? d.Inches.ToString("0.#", C) + "\"" : null,
                    d.ScalePercent > 0 ? d.ScalePercent.ToString(C) + "% scaling" : null,
                    d.Connection,
                    d.Primary && s.Displays.Count > 1 ? "main display" : null));
            }
            list.Add(displays);

            var disks = new Section("Drives");
            foreach (DiskSpec d in s.Disks)
            {
                disks.Add(d.Model ?? "Drive", Join(SpecText.DiskSize(d.SizeBytes), SpecText.DiskKind(d), d.IsSystem ? "Windows" : null, d.Health,
                    double.IsNaN(d.TempC) ? null : Fmt.Celsius(d.TempC),
                    d.Letters.Count > 0 ? "holds " + string.Join(", ", d.Letters.Select(l => l + ":")) : null));
            }
            list.Add(disks);

            var volumes = new Section("Volumes");
            // The Windows volume comes first, and the rest follow sorted by letter.
            foreach (VolumeSpec v in s.Volumes.OrderBy(x => x.Letter == s.WindowsLetter ? 0 : 1).ThenBy(x => x.Letter))
            {
                // Math.Max keeps a zero-size volume from dividing by zero. For example, 100 GB
                // free of 400 GB gives 1 - 0.25 = 0.75, printed as "75% used".
                double used = 1.0 - (double)v.FreeBytes / Math.Max(1L, v.SizeBytes);
                volumes.Add(v.Letter + ":" + (v.Letter == s.WindowsLetter ? " (Windows)" : ""),
                    Join(Fmt.Bytes(v.FreeBytes) + " free of " + Fmt.Bytes(v.SizeBytes), Math.Round(used * 100).ToString("0", C) + "% used", v.FileSystem));
            }
            list.Add(volumes);

            BoardSpec b = s.Board;
            // Machine may be null, so code is null too in that case. Because code != null implies
            // Machine is set, the FriendlyModel read in the product-code test below is reached
            // only when Machine exists.
            string code = s.Machine?.ProductCode;
            list.Add(new Section("Motherboard & firmware")
                .Add("System", s.ModelKnown ? s.DisplayName : null)
                // The product code only when it adds to the model name, as in the Specs view.
                .Add("Product code", s.ModelKnown && code != null && !string.Equals(code, s.Machine.FriendlyModel, StringComparison.OrdinalIgnoreCase)
                    && (s.DisplayName == null || s.DisplayName.IndexOf(code, StringComparison.OrdinalIgnoreCase) < 0) ? code : null)
                .Add("Motherboard", SpecText.Board(b) is string board ? board + (b.Version != null ? " (" + b.Version + ")" : "") : null)
                .Add("BIOS / UEFI", Join(b.BiosVendor, SpecText.Bios(b)))
                .Add("Firmware type", b.Firmware)
                .Add("Secure Boot", SpecText.SecureBoot(b))
                .Add("TPM", SpecText.Tpm(b))
                .Add("SMBIOS", b.Smbios));

            var net = new Section("Network adapters");
            // Each adapter row is keyed by its Kind, or by "Adapter" when the kind is unknown.
            foreach (NetSpec n in s.Network) { net.Add(n.Kind ?? "Adapter", SpecText.Net(n)); }
            list.Add(net);

            DeviceSpec dev = s.Devices;
            // Every row here always has a value, even if only "Not found", so this section is
            // never dropped.
            list.Add(new Section("Devices")
                .Add("Wi-Fi", dev.HasWifi ? "Yes" + (dev.WifiStandard != null ? " · " + dev.WifiStandard : "") : "No Wi-Fi adapter")
                .Add("Bluetooth", dev.HasBluetooth ? "Yes" : "Not found")
                .Add("Audio", dev.Audio.Count > 0 ? string.Join(", ", dev.Audio) : "Not found")
                .Add("Camera", dev.Cameras.Count > 0 ? string.Join(", ", dev.Cameras) : "Not found"));

            BatterySpec bat = s.Battery;
            var battery = new Section("Battery");
            // A null battery is described by chassis: a laptop without one reads "Not found", any
            // other PC reads "None (desktop PC)".
            if (bat == null) { battery.Add("Battery", s.IsLaptop ? "Not found" : "None (desktop PC)"); }
            else
            {
                // Capacities in mWh are divided by 1000, so 54000 is passed on as 54 Wh. A Wear of
                // 0.22 prints "22%". A Cycles value of -1 fails the > 0 test and is hidden, as is
                // a Percent of -1.
                battery.Add("Charge when read", bat.Percent >= 0 ? bat.Percent + "%" + (bat.OnAc == true ? " · plugged in" : bat.OnAc == false ? " · on battery" : "") : null)
                    .Add("Design capacity", bat.DesignMwh > 0 ? Fmt.WattHours(bat.DesignMwh / 1000.0) : null)
                    .Add("Full charge now", bat.FullMwh > 0 ? Fmt.WattHours(bat.FullMwh / 1000.0) : null)
                    .Add("Wear", bat.Wear is double w ? Math.Round(w * 100).ToString("0", C) + "%" : null)
                    .Add("Charge cycles", bat.Cycles > 0 ? bat.Cycles.ToString("N0", C) : null)
                    .Add("Chemistry", bat.Chemistry)
                    .Add("Battery model", bat.PartName != null ? bat.PartName + (bat.Maker != null ? " (" + bat.Maker + ")" : "") : null)
                    .Add("Batteries", bat.Count > 1 ? bat.Count.ToString(C) : null);
            }
            list.Add(battery);

            list.Add(new Section("Windows")
                .Add("Version", SpecText.Windows(s))
                .Add("Up time", SpecText.Uptime(s.Uptime) + " since the last restart"));

            // Sections whose rows all came out empty are removed here, which Text relies on when
            // it measures key widths.
            return list.Where(x => x.Rows.Count > 0).ToList();
        }

        static string Level(string name, long kb)
        {
            // Gives, for example, "L2 5 MB", or null when SpecText.Cache returns no text for the
            // size.
            return SpecText.Cache(kb) is string size ? name + " " + size : null;
        }

        // The non-empty parts joined with " · "; null when there are none.
        static string Join(params string[] parts)
        {
            return Joined(" · ", parts);
        }

        static string Joined(string separator, string[] parts)
        {
            // Null and empty parts are skipped. When nothing is left, the result is null rather
            // than "", so the caller's part or row drops out as well.
            var kept = parts.Where(p => !string.IsNullOrEmpty(p)).ToArray();
            return kept.Length > 0 ? string.Join(separator, kept) : null;
        }

        static string E(string text)
        {
            return WebUtility.HtmlEncode(text);
        }
    }
}
