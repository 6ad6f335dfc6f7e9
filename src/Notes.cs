/*
 * Turns a SystemSpecs snapshot into advice notes for the user. Build runs five checks in a fixed
 * order: Windows lifecycle, memory, storage, battery, then everything else. Each check appends
 * zero or more Note objects to one shared list. The list is then sorted by tone. Where a note has
 * a next step, it gets either a site link from SiteLinks.Go or a Settings URI. Shop links start
 * from the machine's identifying parameters and add query values for the part being suggested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.SysInfo
{
    /// <summary>Turns the gathered facts into plain-language notes with a next step where one exists.</summary>
    internal static class Notes
    {
        /// <summary>
        /// Invariant culture keeps numbers and dates in URLs and note text independent of the
        /// user's regional settings.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        public static List<Note> Build(SystemSpecs s)
        {
            var list = new List<Note>();
            Windows(s, list);
            Memory(s, list);
            Storage(s, list);
            Battery(s, list);
            Other(s, list);
            // OrderBy is a stable sort, so Bad notes come first, then Warn, then every other tone.
            // Within a tone, notes keep the order in which the checks added them.
            return list.OrderBy(n => n.Tone == Tone.Bad ? 0 : n.Tone == Tone.Warn ? 1 : 2).ToList();
        }

        /// <summary>
        /// Base link parameters describing this machine, which every shop link extends with
        /// SiteLinks.With or passes straight to SiteLinks.Go.
        /// </summary>
        static Dictionary<string, string> Machine(SystemSpecs s)
        {
            return SiteLinks.Machine(s.Machine);
        }

        // ---------- Windows lifecycle ----------

        static void Windows(SystemSpecs s, List<Note> list)
        {
            var name = s.OsName ?? "";
            var ed = s.OsEdition ?? "";
            // Server editions get no lifecycle note at all.
            if (name.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0) return;
            // An edition string ending in "S" or "SN" counts as ltsc, and ltsc editions skip both
            // the Windows 10 and the Windows 11 notes.
            var ltsc = ed.EndsWith("S", StringComparison.Ordinal) || ed.EndsWith("SN", StringComparison.Ordinal);

            var today = DateTime.Today;
            // A build of 0 means unknown and is skipped. Windows 10 is recognised by a build below
            // 22000 together with "Windows 10" in the OS name.
            if (s.OsBuildNumber > 0 && s.OsBuildNumber < 22000 && name.IndexOf("Windows 10", StringComparison.OrdinalIgnoreCase) >= 0 && !ltsc)
            {
                // The wording and the tone switch on the same cutoff date: the note is Warn before
                // it and Bad from that day on.
                var after = today >= new DateTime(2026, 10, 13)
                    ? "and the consumer Extended Security Updates (ESU) program ended on Oct 13, 2026."
                    : "and consumer Extended Security Updates (ESU) run only until Oct 13, 2026.";
                list.Add(new Note
                {
                    Tone = today >= new DateTime(2026, 10, 13) ? Tone.Bad : Tone.Warn,
                    Glyph = Glyphs.Shield, Title = "Windows 10 no longer gets security updates",
                    Detail = "Microsoft support for Windows 10 ended on Oct 14, 2025, " + after + " Move to Windows 11 if this PC qualifies — the guide shows how to check.",
                    ActionText = "Windows 11 upgrade guide", ActionGlyph = Glyphs.Open, Url = SiteLinks.Go("guide", SiteLinks.P("topic", "windows-11-upgrade"))
                });
                // A Windows 10 machine has nothing further to check here.
                return;
            }
            // Any build from 22000 up is treated as Windows 11; the OS name is not checked on this
            // path.
            if (s.OsBuildNumber >= 22000 && !ltsc)
            {
                // Enterprise and Education get the longer servicing dates in Windows11End; Pro
                // Education ("ProfessionalEducation") follows Pro.
                var business = ed.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0
                    || ed.StartsWith("Education", StringComparison.OrdinalIgnoreCase);
                string version;
                // Builds missing from the Windows11End table return null, so no note is produced
                // for them.
                var end = Windows11End(s.OsBuildNumber, business, out version);
                // The comparison is strict, so on the end date itself no note is shown yet.
                if (end != null && today > end.Value)
                {
                    list.Add(new Note
                    {
                        Tone = Tone.Warn, Glyph = Glyphs.Shield,
                        Title = "Windows 11 " + (version ?? "") + " no longer gets security updates",
                        Detail = (business ? "Enterprise and Education" : "Home and Pro") + " editions of version " + version + " reached end of servicing on " + end.Value.ToString("MMM d, yyyy", C) + ". Install the latest Windows 11 version from Windows Update — it's free.",
                        ActionText = "Open Windows Update", ActionGlyph = Glyphs.Refresh, Settings = "ms-settings:windowsupdate"
                    });
                }
            }
        }

        /// <summary>
        /// Looks up the end-of-servicing date for an exact Windows 11 build number. The business
        /// flag picks the longer of two dates. For example, 22631 sets version to "23H2". Any other
        /// build returns null and leaves version null.
        /// </summary>
        public static DateTime? Windows11End(int build, bool business, out string version)
        {
            // An out parameter must be assigned on every path, including the default case.
            version = null;
            switch (build)
            {
                case 22000: version = "21H2"; return business ? new DateTime(2024, 10, 8) : new DateTime(2023, 10, 10);
                case 22621: version = "22H2"; return business ? new DateTime(2025, 10, 14) : new DateTime(2024, 10, 8);
                case 22631: version = "23H2"; return business ? new DateTime(2026, 11, 10) : new DateTime(2025, 11, 11);
                case 26100: version = "24H2"; return business ? new DateTime(2027, 10, 12) : new DateTime(2026, 10, 13);
                case 26200: version = "25H2"; return business ? new DateTime(2028, 10, 10) : new DateTime(2027, 10, 12);
                default: return null;
            }
        }

        // ---------- Memory ----------

        static void Memory(SystemSpecs s, List<Note> list)
        {
            var mem = s.Memory;
            // Converts bytes to GiB and rounds, so 17,045,651,456 bytes (15.875 GiB) counts as 16.
            // A missing or zero size ends the check.
            var gb = (long)Math.Round(mem.InstalledBytes / 1073741824.0);
            if (gb <= 0) return;
            // A link to buy RAM is offered only for socketed, non-soldered memory whose type is
            // known.
            var upgradable = !mem.Soldered && mem.Type != null && (mem.Form == "DIMM" || mem.Form == "SO-DIMM");
            var type = mem.Type;
            // Lower-case form values for the URL; any form other than DIMM or SO-DIMM is sent as
            // null.
            var form = mem.Form == "SO-DIMM" ? "sodimm" : mem.Form == "DIMM" ? "dimm" : null;
            // Uses the fastest speed seen: the configured speed or the highest module rating,
            // whichever is larger. With no module list, the configured speed is used alone.
            var speed = mem.Modules.Count > 0 ? Math.Max(mem.SpeedMts, mem.Modules.Max(x => x.RatedMts)) : mem.SpeedMts;
            // Made of the memory-type text followed by the form, for example the type plus "
            // SO-DIMM". A Soldered form is left out, and the leading space of a missing type is
            // removed later by Trim.
            var kind = (SpecText.MemoryType(mem) ?? "") + (mem.Form != null && mem.Form != "Soldered" ? " " + mem.Form : "");

            // Below 16 GB: under 8 is Bad, and 8 to 15 is Warn.
            if (gb < 16)
            {
                // Suggest a pair of modules when the machine has at least two slots.
                int slots = Math.Max(1, mem.SlotsTotal), target = 16, count = slots >= 2 ? 2 : 1;
                // The detail text is extended below depending on whether the memory can be
                // upgraded.
                var n = new Note
                {
                    Tone = gb < 8 ? Tone.Bad : Tone.Warn, Glyph = Glyphs.Memory,
                    Title = gb < 8 ? gb + " GB of RAM is not enough for Windows 11 today" : "8 GB of RAM is the practical minimum for Windows 11 today",
                    Detail = "16 GB is recommended for a browser with many tabs, video calls and Office at the same time."
                };
                // The target is 16 GB split across the suggested modules. With two or more slots,
                // count is 2 and size is 8. With one slot or an unknown slot count, one 16 GB
                // module is suggested.
                if (upgradable)
                {
                    // The slot phrase appears only when the slot count is known, that is, greater
                    // than 0.
                    n.Detail += " This PC uses " + kind.Trim() + (mem.SlotsTotal > 0 ? " with " + mem.SlotsUsed + " of " + mem.SlotsTotal + " slots in use" : "") + ".";
                    n.ActionText = "Find compatible RAM"; n.ActionGlyph = Glyphs.Cart;
                    // A speed of 0 is passed as null rather than "0".
                    n.Url = SiteLinks.Go("ram", SiteLinks.With(Machine(s), "type", type, "form", form, "speed", speed > 0 ? speed.ToString(C) : null,
                        "size", (target / count).ToString(C), "count", count.ToString(C)));
                }
                else if (mem.Soldered) n.Detail += " Memory on this model is soldered to the board, so it can't be upgraded.";
                // A note is added even when the memory is neither upgradable nor soldered; it then
                // has no action.
                list.Add(n);
            }
            else if (gb == 16 && upgradable && mem.SlotsTotal >= 1 && (mem.MaxBytes == 0 || mem.MaxBytes >= 32L * 1073741824))
            {
                // Only offer 32 GB when the firmware doesn't report a lower maximum.
                int count = mem.SlotsTotal >= 2 ? 2 : 1;
                // Suggests 32 GB as two 16 GB modules when there are two or more slots, or one 32
                // GB module otherwise. A MaxBytes of 0 (unknown maximum) still allows the offer.
                list.Add(new Note
                {
                    Tone = Tone.Info, Glyph = Glyphs.Memory, Title = "Memory can be upgraded",
                    Detail = "16 GB of " + kind.Trim() + " in " + mem.SlotsUsed + " of " + mem.SlotsTotal + (mem.SlotsTotal == 1 ? " slot" : " slots") + (mem.MaxBytes > 0 ? ". The firmware reports support for up to " + Fmt.Memory(mem.MaxBytes) : "") + ". 32 GB helps with large spreadsheets, photo editing and virtual machines.",
                    ActionText = "See RAM upgrades", ActionGlyph = Glyphs.Cart,
                    Url = SiteLinks.Go("ram", SiteLinks.With(Machine(s), "type", type, "form", form, "speed", speed > 0 ? speed.ToString(C) : null, "size", (32 / count).ToString(C), "count", count.ToString(C)))
                });
            }
        }

        // ---------- Storage ----------

        static int Tier(double gb)
        {
            // Snaps a decimal-GB size to a marketed capacity with 8% headroom. For example, 240
            // maps to 256, and 1024 maps to 1000 because 1024 ≤ 1080. Anything above 8640 maps to
            // 8000.
            int[] tiers = { 128, 256, 512, 1000, 2000, 4000, 8000 };
            foreach (var t in tiers) if (gb <= t * 1.08) return t;
            return 8000;
        }

        static int NextTier(double gb)
        {
            // Picks the first tier at least 1.9 times the current tier. For example, 256 gives 512
            // and 1000 gives 2000. Anything above about 4210 falls back to 8000.
            int[] tiers = { 256, 512, 1000, 2000, 4000, 8000 };
            foreach (var t in tiers) if (t >= gb * 1.9) return t;
            return 8000;
        }

        static void Storage(SystemSpecs s, List<Note> list)
        {
            var sys = s.SystemDisk;
            var vol = s.SystemVolume;
            // An HDD system disk gets a note that Windows runs from a hard disk, independent of
            // the free-space note below.
            if (sys != null && sys.Media == "HDD")
            {
                // Sizes use decimal GB, matching drive labels. For example, a 320 GB disk maps to
                // tier 512. The suggested size is never below 500, so a 128 or 256 tier asks for
                // 500.
                var tier = Tier(sys.SizeBytes / 1000000000.0);
                list.Add(new Note
                {
                    Tone = Tone.Warn, Glyph = Glyphs.HardDrive, Title = "Windows runs from a hard disk",
                    Detail = "Moving Windows to an SSD is the single biggest speed-up for this PC: faster start-up, apps and updates. A 2.5-inch SATA SSD replaces this drive directly.",
                    ActionText = "See SSDs that fit", ActionGlyph = Glyphs.Cart,
                    Url = SiteLinks.Go("ssd", SiteLinks.With(Machine(s), "interface", "sata", "form", "2.5in",
                        "size", Math.Max(500, tier).ToString(C), "current", tier.ToString(C)))
                });
            }
            // A zero size would divide by zero in the percentage, so such volumes are skipped.
            if (vol != null && vol.SizeBytes > 0)
            {
                var freeGb = vol.FreeBytes / 1000000000.0;
                var freeP = (double)vol.FreeBytes / vol.SizeBytes;
                // Warns under 15 GB free, or under 10% free while also under 30 GB. For example,
                // 25 GB free of 1 TB (2.5%) triggers it, but 40 GB free of 500 GB does not.
                if (freeGb < 15 || (freeP < 0.10 && freeGb < 30))
                {
                    // Below 5 GB free the note becomes Bad.
                    var n = new Note
                    {
                        Tone = freeGb < 5 ? Tone.Bad : Tone.Warn, Glyph = Glyphs.HardDrive,
                        Title = "Drive " + vol.Letter + ": is almost full",
                        Detail = "Only " + Fmt.Bytes(vol.FreeBytes) + " free of " + Fmt.Bytes(vol.SizeBytes) + " (" + Math.Round(freeP * 100).ToString("0", C) + "%). Windows needs about 20 GB free for updates. Clean up with Settings › Storage, or move to a larger SSD."
                    };
                    // A bigger-SSD link is offered only for a known, non-USB system disk. An
                    // unrecognised bus sends a null interface.
                    if (sys != null && sys.Bus != "USB")
                    {
                        var tier = Tier(sys.SizeBytes / 1000000000.0);
                        var iface = sys.Bus == "NVMe" ? "nvme" : (sys.Bus == "SATA" || sys.Bus == "ATA") ? "sata" : null;
                        n.ActionText = "See bigger SSDs"; n.ActionGlyph = Glyphs.Cart;
                        // Doubles the class of the current disk. For example, a 256 tier asks for
                        // 512.
                        n.Url = SiteLinks.Go("ssd", SiteLinks.With(Machine(s), "interface", iface, "size", NextTier(tier).ToString(C), "current", tier.ToString(C)));
                    }
                    list.Add(n);
                }
            }
            // Produces one note per drive reporting Warning or Unhealthy, in the order of s.Disks.
            // Unhealthy is Bad and Warning is Warn.
            foreach (var d in s.Disks.Where(x => x.Health == "Warning" || x.Health == "Unhealthy"))
            {
                list.Add(new Note
                {
                    Tone = d.Health == "Unhealthy" ? Tone.Bad : Tone.Warn, Glyph = Glyphs.HardDrive,
                    Title = d.Model + " reports a health problem",
                    Detail = "Windows marks this drive as \"" + d.Health.ToLowerInvariant() + "\". Back up important files now and check the drive's health details.",
                    ActionText = "Drive health guide", ActionGlyph = Glyphs.Open, Url = SiteLinks.Go("guide", SiteLinks.P("topic", "ssd-health"))
                });
            }
        }

        // ---------- Battery ----------

        static void Battery(SystemSpecs s, List<Note> list)
        {
            var b = s.Battery;
            // No battery, or wear that can't be measured, yields no note.
            if (b == null || b.Wear == null) return;
            var wear = b.Wear.Value;
            // Wear below 20% is not reported.
            if (wear < 0.20) return;
            // Remaining capacity as a percentage. For example, wear 0.27 gives 73.
            var pct = (int)Math.Round((1 - wear) * 100);
            // Capacities are converted from mWh to Wh. The wh link parameter is the rounded design
            // capacity, sent as null when the design value is 0.
            list.Add(new Note
            {
                Tone = wear >= 0.40 ? Tone.Bad : Tone.Warn, Glyph = Glyphs.Battery,
                Title = "Battery holds " + pct + "% of its original capacity",
                Detail = "Full charge " + Fmt.WattHours(b.FullMwh / 1000.0) + " of " + Fmt.WattHours(b.DesignMwh / 1000.0) + " design"
                    + (b.Cycles > 0 ? " after " + b.Cycles.ToString("N0", C) + " charge cycles" : "")
                    + ". " + (wear >= 0.40 ? "Expect much shorter runtime than when new — a replacement brings it back." : "Runtime is noticeably shorter than when new."),
                ActionText = "Find a replacement battery", ActionGlyph = Glyphs.Cart,
                Url = SiteLinks.Go("battery", SiteLinks.With(Machine(s), "pn", b.PartName, "wh", b.DesignMwh > 0 ? SiteLinks.Num(Math.Round(b.DesignMwh / 1000.0)) : null))
            });
        }

        // ---------- other ----------

        static void Other(SystemSpecs s, List<Note> list)
        {
            // Informational only; the vendor decides which firmware setting is named, SVM for AMD
            // and VT-x otherwise.
            if (s.Cpu.VirtualizationOff)
                list.Add(new Note
                {
                    Tone = Tone.Info, Glyph = Glyphs.Processor, Title = "CPU virtualization is turned off",
                    Detail = "It's needed for WSL, Windows Sandbox, Android emulators and virtual machines. If you use any of them, enable " + (s.Cpu.Vendor == "AMD" ? "SVM" : "Intel VT-x") + " in the UEFI/BIOS setup."
                });
            // Only for desktops that are not virtual machines, have no Wi-Fi, and have at least
            // one network adapter.
            if (!s.IsLaptop && !s.IsVm && !s.Devices.HasWifi && s.Network.Count > 0)
                list.Add(new Note
                {
                    Tone = Tone.Info, Glyph = Glyphs.Wifi, Title = "No Wi-Fi adapter",
                    Detail = "This PC only has wired networking. A small USB Wi-Fi 6 adapter adds wireless in a minute — no tools needed.",
                    ActionText = "See Wi-Fi adapters", ActionGlyph = Glyphs.Cart, Url = SiteLinks.Go("wifi-adapter", SiteLinks.P("standard", "wifi6", "form", "usb"))
                });
            // Laptops whose model is known get a general parts link built from the machine
            // parameters alone.
            if (s.IsLaptop && s.ModelKnown)
                list.Add(new Note
                {
                    Tone = Tone.Info, Glyph = Glyphs.Computer, Title = "Parts for your " + s.DisplayName,
                    Detail = "Batteries, chargers, keyboards, screens, fans and upgrades that fit this exact model.",
                    ActionText = "Find parts", ActionGlyph = Glyphs.Cart, Url = SiteLinks.Go("laptop", Machine(s))
                });
        }
    }
}
