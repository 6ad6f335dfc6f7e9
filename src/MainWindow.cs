/*
 * Builds the main window of a system-information tool with two views: a specs view filled once
 * from a SystemSpecs snapshot, and a live monitor fed by a LiveSampler. Start clears all state and
 * reads the specs, or demo data, through RunAsync. Render then either writes a report file and
 * closes, or fills the spec cards, creates the sampler and shows the chosen view. Samples cross to
 * the UI thread through BeginInvoke and are dropped unless their generation still matches, then
 * kept in a bounded history that every chart reads through Series. Sampling runs only while the
 * monitor view is shown and the window isn't minimized, and monitor cards redraw only when a text
 * signature of their content changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.SysInfo {
    /// <summary>
    /// The window keeps the card objects of both views alive for its whole life; ShowSpecs and
    /// ShowMonitor only choose which of them ShowCards displays and in what order, and FillSpecs
    /// and UpdateMonitor rewrite their contents in place.
    /// </summary>
    internal sealed class MainWindow : AppWindow {
        /// <summary>
        /// Also the fixed length of every chart series: Series pads a shorter history with NaN at
        /// the front, and Ingest trims the history back to this many entries, gap markers included.
        /// </summary>
        private const int HistoryLength = 120; // two minutes of one-second samples

        /// <summary>
        /// Every number is formatted with the invariant culture, so decimal points and thousands
        /// separators stay the same whatever the user's regional settings are.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Read by Start to choose between DemoData and Collector; flipped by ToggleDemo and set by
        /// the error card's demo action.
        /// </summary>
        private bool demo;
        /// <summary>
        /// May be true before any specs exist (startOnMonitor); SwitchView ignores view changes
        /// until Render has stored specs.
        /// </summary>
        private bool monitorView;
        /// <summary>
        /// Updated only in OnResize, and only on a change; UpdateSampling and OnSample read it to
        /// pause sampling and skip drawing while minimized.
        /// </summary>
        private bool minimized;
        /// <summary>
        /// Rebuilt by Render from the specs; feeds the smart-notes card, the HTML report and the
        /// drive tone of the storage stat card.
        /// </summary>
        private List<Note> notes = new List<Note>();

        // Static hardware (collected on a worker thread)
        private SystemSpecs specs;

        // Live sampling
        private LiveSampler sampler;
        /// <summary>
        /// Set when UpdateSampling pauses the sampler, so the next resume adds a null gap to the
        /// history; CreateSampler clears it for a fresh sampler.
        /// </summary>
        private bool samplerPaused;
        /// <summary>
        /// Bumped by every StopSampler and CreateSampler. Each sampler callback captures the value
        /// at creation, so a sample from an old sampler that is still queued on the UI thread is
        /// dropped.
        /// </summary>
        private int generation;
        /// <summary>
        /// Oldest first, at most HistoryLength entries. Null entries mark pauses: Last skips them
        /// and Series turns them into NaN.
        /// </summary>
        private readonly List<LiveSample> history = new List<LiveSample>();
        /// <summary>
        /// Last signature each monitor card was drawn with; Changed compares against it, and
        /// ShowMonitor clears it so every card is redrawn when the view is shown.
        /// </summary>
        private readonly Dictionary<CardBase, string> drawn = new Dictionary<CardBase, string>();
        /// <summary>
        /// Counts samples ingested since Start, demo prefill included; ContentReady waits for 20 of
        /// them in the monitor view.
        /// </summary>
        private int samplesSeen;
        /// <summary>
        /// Highest effective clock in MHz seen since Start; shown as the peak on the clock stat
        /// card.
        /// </summary>
        private double peakClock;
        /// <summary>
        /// Fed the zone temperature and CPU load of each sample; its Trusted verdict is copied onto
        /// the sample and decides whether the thermal zone is shown or charted.
        /// </summary>
        private readonly ThermalJudge thermal = new ThermalJudge();
        /// <summary>
        /// Never reset, so ContentReady is called at most once for the window's lifetime, by
        /// whichever view first has content.
        /// </summary>
        private bool readySignalled;
        /// <summary>
        /// Null after Start, so the first UpdateMonitorNotice always sets the notice; afterwards it
        /// holds the key of the notice currently shown, with an empty string for none.
        /// </summary>
        private string monitorNoticeKey;

        // Self-measurement (About card)
        private readonly Stopwatch overheadWatch = new Stopwatch();
        /// <summary>
        /// Process CPU time at the start of the current measuring window; the stopwatch times the
        /// same window in wall-clock time.
        /// </summary>
        private TimeSpan overheadCpu;
        /// <summary>
        /// NaN until the first measurement, which the About card shows as "measuring…".
        /// </summary>
        private double overhead = double.NaN;
        /// <summary>
        /// Samples since sampling last resumed; OnSample uses it to schedule baselines and
        /// measurements.
        /// </summary>
        private int overheadCount;

        // Header actions
        private readonly FlatButton specsButton, monitorButton, copyButton;

        // Specs view
        private readonly NoticeCard specNotice;
        /// <summary>
        /// Four headline cards at the top of the specs view, filled by FillSpecs.
        /// </summary>
        private readonly StatCard sCpu, sRam, sGpu, sDisk;
        private readonly KeyValueCard summary, cpuCard, memCard, boardCard, devicesCard, batteryCard;
        private readonly ItemsCard notesCard, gpuCard, diskCard, netCard;
        private readonly UsageListCard volumesCard;
        private readonly ActionsCard shareCard;
        private readonly FlatButton demoButton;
        private readonly ToolsCard tools;

        // Monitor view
        private readonly NoticeCard monNotice;
        /// <summary>
        /// Headline cards of the monitor view; after construction their content is only written
        /// through SetStat, so the signature check sees every change.
        /// </summary>
        private readonly StatCard mCpu, mClock, mRam, mGpu, mDisk, mNet, mTemp, mPower;
        private readonly CoreBarsCard cores;
        /// <summary>
        /// All half-width charts built by Chart, filled from the history by UpdateMonitor.
        /// </summary>
        private readonly ChartCard cCpu, cClock, cRam, cGpu, cDisk, cNet, cTemp, cPower;
        private readonly ItemsCard tempList, aboutCard;

        /// <summary>
        /// When not null the window runs in report mode: Render writes this file and closes without
        /// showing any view.
        /// </summary>
        private readonly string reportPath;

        /// <summary>
        /// Only creates header buttons and cards; nothing is read from the PC until OnShown calls
        /// Start.
        /// </summary>
        public MainWindow(bool demo, bool startOnMonitor, string reportPath)
            : base(MarkStyle.SystemInfo) {
            this.demo = demo;
            this.reportPath = reportPath;
            monitorView = startOnMonitor;

            InitialSize = new Size(1260, 860);
            MinimumWindowSize = new Size(820, 600);
            PrivacyText = "System Info reads hardware details from Windows on this PC (WMI, performance counters and drivers) without admin rights. It never collects serial numbers, MAC or IP addresses, product keys, user or computer names, and it sends nothing: the only network use is opening lanmelio.com pages in your browser when you click a link. Reports are saved only where you choose.";

            // These view buttons call SwitchView, which does nothing until specs have been read.
            specsButton = AddHeaderButton("Specs", Glyphs.Computer, ButtonKind.Primary, "Everything about this PC", delegate {
                SwitchView(false);
            });
            monitorButton = AddHeaderButton("Live monitor", Glyphs.Chart, ButtonKind.Secondary, "CPU, memory, GPU, disks, network and temperatures, every second", delegate {
                SwitchView(true);
            });
            // Kept in a field so CopySpecs can relabel it briefly after a copy.
            copyButton = AddHeaderButton("Copy specs", Glyphs.Copy, ButtonKind.Secondary, "Copy a plain-text spec list (no serial numbers or names)", CopySpecs);
            AddStandardButtons("/apps/system-info");

            // --- Specs view cards ---
            specNotice = new NoticeCard(T);

            sCpu = new StatCard(T, "Processor");
            sRam = new StatCard(T, "Memory");
            sGpu = new StatCard(T, "Graphics");
            sDisk = new StatCard(T, "Storage");

            summary = new KeyValueCard(T, "Summary");
            notesCard = new ItemsCard(T, "Smart notes");

            // Span 6 pairs these cards two to a row; ShowSpecs orders them so no half-width card
            // is left alone.
            cpuCard = Half(new KeyValueCard(T, "Processor"));
            memCard = Half(new KeyValueCard(T, "Memory"));
            gpuCard = Half(new ItemsCard(T, "Graphics & displays"));
            boardCard = Half(new KeyValueCard(T, "Motherboard & firmware"));
            diskCard = Half(new ItemsCard(T, "Drives"));
            volumesCard = Half(new UsageListCard(T, "Volumes"));
            netCard = Half(new ItemsCard(T, "Network adapters"));
            // A note beside the card title, shown with the adapter list.
            netCard.TitleNote = "no MAC or IP addresses read";
            devicesCard = Half(new KeyValueCard(T, "Devices"));
            batteryCard = Half(new KeyValueCard(T, "Battery"));

            shareCard = new ActionsCard(T, "Share your specs");
            shareCard.SetText("Copy a clean spec list for a forum post, a buyer or tech support, or save it as an HTML report. Serial numbers, network addresses, user and computer names are never included.");
            shareCard.AddAction("Copy specs", ButtonKind.Primary, Glyphs.Copy, CopySpecs);
            shareCard.AddAction("Save report", ButtonKind.Secondary, Glyphs.Save, SaveReport);
            // Kept so FillSpecs can switch its label between "Show demo" and "Show my PC".
            demoButton = shareCard.AddAction("Show demo", ButtonKind.Link, Glyphs.Play, ToggleDemo);

            // The same tools card ends both views.
            tools = new ToolsCard(T, this);

            // --- Monitor view cards ---
            monNotice = new NoticeCard(T);
            mCpu = new StatCard(T, "CPU usage");
            mClock = new StatCard(T, "CPU clock");
            mRam = new StatCard(T, "Memory");
            mGpu = new StatCard(T, "GPU");
            mDisk = new StatCard(T, "Disk");
            mNet = new StatCard(T, "Network");
            mTemp = new StatCard(T, "Temperature");
            mPower = new StatCard(T, "Battery");
            cores = new CoreBarsCard(T, "CPU threads");
            // CPU and GPU charts have a fixed 0 to 100 range; the others pass no maximum, and cRam
            // gets its maximum later from total memory.
            cCpu = Chart("CPU usage", "%", 0, 100);
            // One decimal on the axis, e.g. 3.4 GHz.
            cClock = Chart("CPU clock", " GHz", 0, null); cClock.YFormat = "0.0";
            cRam = Chart("Memory in use", " GB", 0, null);
            // UpdateMonitor passes null data to this chart when the latest sample has no GPU
            // counters.
            cGpu = Chart("GPU engines", "%", 0, 100); cGpu.EmptyText = "GPU usage counters aren't available on this PC.";
            cDisk = Chart("Disk throughput", " MB/s", 0, null);
            cNet = Chart("Network", " Mbps", 0, null);
            cTemp = Chart("Temperatures", " °C", 0, null); cTemp.EmptyText = "No temperature sensor reports to Windows on this PC.";
            cPower = Chart("Battery power", " W", 0, null); cPower.EmptyText = "The battery doesn't report its charge rate.";
            tempList = Half(new ItemsCard(T, "Temperature sensors"));
            // Its span is chosen in ShowMonitor, depending on whether the battery chart sits
            // beside it.
            aboutCard = new ItemsCard(T, "About these readings");
        }

        // Two stat cards, or two charts, share a row.
        private static T Half<T>(T card) where T : CardBase { card.Span = 6; return card; }

        /// <summary>
        /// Every chart is half width, so charts pair up in the monitor layout.
        /// </summary>
        private ChartCard Chart(string title, string unit, double? min, double? max) {
            return new ChartCard(T, title) { YUnit = unit, YMin = min, YMax = max, Span = 6 };
        }

        /// <summary>
        /// Reading starts only once the window is shown; the constructor reads nothing.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            Start();
        }

        /// <summary>
        /// Acts only when the minimized state flips. On restore in the monitor view it redraws at
        /// once from the stored history instead of waiting for the next sample, because drawing is
        /// skipped while minimized.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            bool min = WindowState == FormWindowState.Minimized;
            if (min != minimized) {
                minimized = min;
                UpdateSampling();
                if (!min && monitorView && history.Count > 0) {
                    UpdateMonitor();
                }
            }
        }

        /// <summary>
        /// Disposes the sampler and bumps the generation, so samples still queued for this window
        /// are ignored.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            StopSampler();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// F5 runs the same full re-read as the retry action.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData == Keys.F5) {
                Start();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // --- Collection ---

        // Stops sampling and re-reads everything, showing a loading state meanwhile.
        private void Start() {
            // Stopping first bumps the generation, so no sample from the old sampler can land in
            // the history cleared next.
            StopSampler();
            // With specs null, SwitchView, CopySpecs, SaveReport and UpdateMonitor do nothing
            // until Render stores the new snapshot.
            specs = null;
            history.Clear();
            thermal.Reset();
            samplesSeen = 0;
            peakClock = 0;
            monitorNoticeKey = null;
            SetSubtitle(demo ? "Demo data" : "Reading this PC…");
            ShowBusy("Reading your PC's specs", "Processor, memory, graphics, drives, firmware and devices — this takes a few seconds.");
            // The worker delegate uses this copy, so a later change to demo can't switch the
            // source of a read already under way.
            bool demoNow = demo;
            // The first delegate produces the snapshot (off the UI thread, per the field comment),
            // success goes to Render, and failure goes to the third delegate, which logs and
            // offers a retry or demo data.
            this.RunAsync<SystemSpecs>(
                delegate { return demoNow ? DemoData.Specs() : Collector.Collect(); },
                Render,
                delegate(Exception ex) {
                    KitProgram.LogError(ex);
                    MessageCard mc = ShowMessage(Tone.Bad, "Couldn't read this PC's specs", ex.Message);
                    mc.AddAction("Try again", ButtonKind.Primary, Glyphs.Refresh, Start);
                    // Switching to demo data means a failed read still leaves something to
                    // explore.
                    mc.AddAction("Show demo", ButtonKind.Secondary, Glyphs.Play, delegate { demo = true; Start(); });
                });
        }

        private void Render(SystemSpecs s) {
            specs = s;
            // Notes are built before the report branch because the HTML report includes them.
            notes = Notes.Build(s);
            // Report mode writes the file and closes without showing the UI. A write error is
            // logged, the window still closes and the exit code is 1.
            if (reportPath != null) {
                // Only a .txt ending, in any case, gives the plain-text report; every other name
                // gets HTML. For example "specs.TXT" is written as text and "specs.htm" as HTML.
                bool text = reportPath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
                try {
                    // UTF8Encoding(false) writes UTF-8 with no byte-order mark.
                    File.WriteAllText(reportPath, text ? Report.Text(s) : Report.Html(s, notes), new UTF8Encoding(false));
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException) {
                    KitProgram.LogError(ex);
                    Environment.ExitCode = 1;
                }
                // Close only after the (possibly slow) write, so the app can't exit in between.
                Close();
                return;
            }
            // The OS name falls back to "Windows", and the version and demo marker are added only
            // when present; with no OS name or version the subtitle reads the model name followed
            // by " · Windows".
            SetSubtitle(s.DisplayName + " · " + (s.OsName ?? "Windows") + (s.OsVersion != null ? " " + s.OsVersion : "") + (s.IsDemo ? " · demo data" : ""));
            // Order matters: the cards are filled first, CreateSampler prefills the history for
            // demo data, and ShowView then draws that history and starts or pauses sampling for
            // the chosen view.
            FillSpecs();
            CreateSampler();
            ShowView(true);
        }

        /// <summary>
        /// Flips the data source and re-reads everything through Start.
        /// </summary>
        private void ToggleDemo() {
            demo = !demo;
            Start();
        }

        /// <summary>
        /// Ignored until specs exist and when the requested view is already shown, so repeated
        /// clicks don't rebuild the layout.
        /// </summary>
        private void SwitchView(bool monitor) {
            if (specs == null) {
                return;
            }
            if (monitorView == monitor) {
                return;
            }
            monitorView = monitor;
            ShowView(true);
        }

        /// <summary>
        /// The active view's button gets the primary style and the header buttons are laid out
        /// again before the view's cards are shown.
        /// </summary>
        private void ShowView(bool scrollTop) {
            specsButton.Kind = monitorView ? ButtonKind.Secondary : ButtonKind.Primary;
            monitorButton.Kind = monitorView ? ButtonKind.Primary : ButtonKind.Secondary;
            Header.LayoutButtons();
            if (monitorView) {
                ShowMonitor(scrollTop);
            } else {
                ShowSpecs(scrollTop);
            }
            // Called last so the sampler runs only for the monitor view, once the cards exist.
            UpdateSampling();
        }

        // --- Sampler ---

        private void CreateSampler() {
            // StopSampler bumps the generation and this line bumps it again; the captured value
            // then matches only callbacks of the sampler created here.
            StopSampler();
            int gen = ++generation;
            // A brand-new sampler starts without a pending gap.
            samplerPaused = false;
            ISampleSource prepared = null;
            // Demo data prefills a full HistoryLength of samples so charts are full at once; the
            // same DemoSource is then handed to the sampler, so live readings continue after the
            // prefill.
            if (specs.IsDemo) {
                DemoSource demoSource = new DemoSource();
                for (int i = 0; i < HistoryLength; i++) {
                    Ingest(demoSource.Read());
                }
                prepared = demoSource;
            }
            // The factory gets this snapshot rather than the field, because Start sets the field
            // to null while a sampler may still be starting.
            SystemSpecs captured = specs;
            // The factory returns the prefilled demo source when there is one and otherwise a
            // PdhSource built from the captured specs; the second delegate is the per-sample
            // callback.
            sampler = new LiveSampler(delegate { return prepared ?? new PdhSource(captured); }, delegate(LiveSample s) {
                // This callback can fire after the window (or its handle) is gone;
                // BeginInvoke then throws on the sampler thread.
                try {
                    // Skips samples once the window or its handle is gone, since BeginInvoke needs
                    // a live handle.
                    if (IsDisposed || !IsHandleCreated) {
                        return;
                    }
                    // BeginInvoke queues the work on the UI thread. The generation check runs
                    // there, because StopSampler or CreateSampler may run between queueing and
                    // execution.
                    BeginInvoke((MethodInvoker)delegate {
                        if (gen == generation) {
                            OnSample(s);
                        }
                    });
                } catch (InvalidOperationException) {
                }
            });
        }

        /// <summary>
        /// Bumps the generation even when no sampler exists, so pending callbacks are always
        /// invalidated.
        /// </summary>
        private void StopSampler() {
            generation++;
            if (sampler != null) {
                sampler.Dispose();
                sampler = null;
            }
        }

        /// <summary>
        /// Keeps one rule: the sampler runs only while the monitor view is shown and the window
        /// isn't minimized. It does nothing before a sampler exists.
        /// </summary>
        private void UpdateSampling() {
            if (sampler == null) {
                return;
            }
            bool on = monitorView && !minimized;
            if (on && !sampler.Running) {
                // Adds one null gap per pause, and none when the last entry is already a gap or
                // the history is empty.
                if (samplerPaused && history.Count > 0 && history[history.Count - 1] != null) {
                    history.Add(null); // a gap, so charts can't draw a line across the pause
                }
                samplerPaused = false;
                // Resuming resets the overhead measurement, so time spent paused is never counted
                // as monitor cost.
                overheadCpu = NativeMethods.OwnCpuTime();
                overheadWatch.Restart();
                overheadCount = 0;
                sampler.Resume();
            } else if (!on && sampler.Running) {
                sampler.Pause();
                samplerPaused = true;
            }
        }

        /// <summary>
        /// Every sample, live or demo prefill, passes through here: the thermal judge's current
        /// verdict is stored on the sample before it is kept.
        /// </summary>
        private void Ingest(LiveSample s) {
            thermal.Add(s.TempC, s.Cpu);
            s.ZoneTrusted = thermal.Trusted;
            history.Add(s);
            // Trims from the front, so the 121st entry pushes out the oldest; gap markers count
            // toward the limit.
            while (history.Count > HistoryLength) {
                history.RemoveAt(0);
            }
            samplesSeen++;
            // NaN clocks are skipped so they can't affect the maximum.
            if (!double.IsNaN(s.ClockMhz)) {
                peakClock = Math.Max(peakClock, s.ClockMhz); // the observed maximum, not a guess
            }
        }

        /// <summary>
        /// Runs on the UI thread via BeginInvoke; samples keep being stored even when they aren't
        /// drawn.
        /// </summary>
        private void OnSample(LiveSample s) {
            if (IsDisposed) {
                return;
            }
            Ingest(s);

            // What this app itself costs: measured every five samples, after the first three.
            overheadCount++;
            if (overheadCount == 3) {
                overheadCpu = NativeMethods.OwnCpuTime();
                overheadWatch.Restart();
            } else if (overheadCount > 3 && (overheadCount - 3) % 5 == 0) {
                TimeSpan cpu = NativeMethods.OwnCpuTime();
                overhead = (cpu - overheadCpu).TotalMilliseconds / (overheadWatch.Elapsed.TotalMilliseconds * Environment.ProcessorCount) * 100.0;
                // At count 63 the baseline moves to now and the count drops back to 3, so the next
                // measurement again comes five samples later.
                if (overheadCount >= 63) { // restart the window periodically so it tracks recent load
                    overheadCpu = cpu;
                    overheadWatch.Restart();
                    overheadCount = 3;
                }
            }

            // Samples that arrive while hidden or minimized are stored but not drawn; OnResize and
            // ShowMonitor draw them later.
            if (monitorView && !minimized) {
                UpdateMonitor();
            }
            // The monitor view reports ready only after 20 samples, so its charts have some
            // history; ShowMonitor covers demo data, which is already prefilled.
            if (!readySignalled && monitorView && samplesSeen >= 20) {
                readySignalled = true;
                ContentReady();
            }
        }

        // --- Static view ---

        private void ShowSpecs(bool scrollTop) {
            // The notice card leads when it has text, then the stat cards and the fixed sections.
            List<CardBase> cards = new List<CardBase>();
            if (specNotice.HasContent) {
                cards.Add(specNotice);
            }
            cards.AddRange(new CardBase[] { sCpu, sRam, sGpu, sDisk, summary, notesCard,
                                            cpuCard, memCard, gpuCard, boardCard, diskCard, volumesCard });
            // With a battery, devices, battery and network cards plus a half-width share card make
            // two full rows; without one, network and devices share a row and the share card takes
            // a full row.
            if (specs.Battery != null) {
                cards.AddRange(new CardBase[] { devicesCard, batteryCard, netCard });
                shareCard.Span = 6;
            } else {
                cards.AddRange(new CardBase[] { netCard, devicesCard });
                shareCard.Span = 12;
            }
            cards.Add(shareCard);
            cards.Add(tools);
            ShowCards(scrollTop, cards.ToArray());
            // The specs view counts as ready as soon as it is shown.
            if (!readySignalled) {
                readySignalled = true;
                ContentReady();
            }
        }

        /// <summary>
        /// Rewrites every specs card from the stored snapshot; each card is cleared or reset first,
        /// so a repeated Start doesn't stack rows.
        /// </summary>
        private void FillSpecs() {
            SystemSpecs s = specs;

            demoButton.SetText(s.IsDemo ? "Show my PC" : "Show demo");
            // Relayout runs right after the label change, before the rest of the cards are filled.
            Relayout(); // the button's label may have changed width
            // Only one notice shows, in priority order: demo data, virtual machine, missing
            // details, else the notice is cleared and ShowSpecs leaves it out.
            if (s.IsDemo) {
                specNotice.Set(Tone.Info, "Demo data — a sample " + s.DisplayName + " laptop, not this PC.", "Show my PC", delegate { ToggleDemo(); });
            } else if (s.IsVm) {
                specNotice.Set(Tone.Info, "This looks like a virtual machine. The hypervisor hides most real hardware details and all sensors, so some cards are short.", "Show demo", delegate { ToggleDemo(); });
            } else if (s.Missing.Count > 0) {
                // Distinct drops repeated entries, so each missing detail is named once.
                specNotice.Set(Tone.Info, "Windows didn't report some details on this PC: " + string.Join(", ", s.Missing.Distinct().ToArray()) + ". Everything else below was read normally.", "Show demo", delegate { ToggleDemo(); });
            } else {
                specNotice.Set(Tone.Info, null, null, null);
            }

            // --- Stat cards ---
            CpuSpec cpu = s.Cpu;
            // A dash stands in when the core count is unknown; the threads line appears only when
            // known.
            sCpu.Set(cpu.Cores > 0 ? Fmt.Plural(cpu.Cores, "core", "cores") : "—",
                     cpu.Threads > 0 ? cpu.Threads + " threads" : null,
                     cpu.Name, Tone.Neutral);

            MemorySpec mem = s.Memory;
            // Joins only the pieces that exist; an empty result becomes null so no blank caption
            // is shown.
            string memDetail = string.Join(" · ", new[] { SpecText.Mts(mem.SpeedMts), SpecText.Slots(mem) }.Where(x => x != null).ToArray());
            sRam.Set(mem.InstalledBytes > 0 ? Fmt.Memory(mem.InstalledBytes) : "—",
                     mem.Type,
                     memDetail.Length > 0 ? memDetail : null,
                     mem.InstalledBytes > 0 && mem.InstalledBytes < 8 * 1024L * 1024 * 1024 - 1024L * 1024 * 1024 ? Tone.Warn : Tone.Neutral);

            // Only the first reported GPU drives the stat card; the graphics card below lists all
            // of them.
            GpuSpec gpu = s.Gpus.FirstOrDefault();
            if (gpu == null) {
                sGpu.Set("—", null, "No graphics adapter reported", Tone.Neutral);
            } else if (gpu.Integrated) {
                sGpu.Set("Integrated", null, gpu.Name + " · uses shared memory", Tone.Neutral);
            } else {
                sGpu.Set(gpu.VramBytes > 0 ? Fmt.Memory(gpu.VramBytes) : "—",
                         gpu.VramBytes > 0 ? "VRAM" : null,
                         gpu.Name, Tone.Neutral);
            }

            // USB drives are left out of the storage total. If that leaves nothing, every drive is
            // counted and none is called USB, so a PC that reports only a USB drive still shows
            // its size.
            long physical = s.Disks.Where(d => d.Bus != "USB").Sum(d => d.SizeBytes);
            int physCount = s.Disks.Count(d => d.Bus != "USB");
            int usbCount = s.Disks.Count - physCount;
            if (physical <= 0) {
                physical = s.Disks.Sum(d => d.SizeBytes);
                physCount = s.Disks.Count;
                usbCount = 0;
            }
            VolumeSpec sv = s.SystemVolume;
            Tone diskTone = Tone.Neutral;
            string freeLine = null;
            sDisk.Fraction = null;
            if (sv != null) {
                // Math.Max keeps a zero-sized volume from dividing by zero: free bytes are then
                // divided by 1.
                double used = 1.0 - (double)sv.FreeBytes / Math.Max(1L, sv.SizeBytes);
                // Warns when any smart note's title starts with "Drive", this volume's letter and
                // a colon, so the stat card agrees with the notes.
                diskTone = notes.Any(n => n.Title.StartsWith("Drive " + sv.Letter + ":", StringComparison.Ordinal)) ? Tone.Warn : Tone.Neutral;
                freeLine = sv.Letter + ": " + Fmt.Bytes(sv.FreeBytes) + " free of " + Fmt.Bytes(sv.SizeBytes);
                sDisk.Fraction = used;
            }
            // Adds a "+ n USB drive(s)" part after the free-space line, or alone when there is no
            // system volume.
            if (usbCount > 0) {
                freeLine = (freeLine != null ? freeLine + " · " : "") + "+ " + Fmt.Plural(usbCount, "USB drive", "USB drives");
            }
            sDisk.Set(physical > 0 ? Fmt.Bytes(physical) : "—",
                      physCount > 0 ? Fmt.Plural(physCount, "drive", "drives") : null,
                      freeLine, diskTone);

            // --- Key-value cards ---
            summary.Clear();
            summary.Add("Model", s.DisplayName);
            summary.Add("Type", s.Chassis);
            summary.Add("Processor", SpecText.Cpu(s));
            summary.Add("Memory", SpecText.Memory(s));
            summary.Add("Graphics", SpecText.Gpus(s));
            summary.Add("Storage", SpecText.Storage(s));
            summary.Add("Display", SpecText.Displays(s));
            summary.Add("Windows", SpecText.Windows(s));
            summary.Add("Firmware", SpecText.Firmware(s));
            summary.Add("Up time", SpecText.Uptime(s.Uptime) + " since the last restart");

            // With no notes, a single Good item says nothing needs attention, so the card is never
            // empty.
            List<Item> noteItems = notes.Select(NoteItem).ToList();
            if (noteItems.Count == 0) {
                noteItems.Add(new Item(Tone.Good, "Nothing needs attention", "No support, memory, storage or battery issues found on this PC."));
            }
            notesCard.SetItems(noteItems);

            cpuCard.Clear();
            cpuCard.Add("Name", cpu.Name);
            // The socket count appears only when there is more than one CPU package.
            if (cpu.Cores > 0) {
                cpuCard.Add("Cores / threads", cpu.Cores + " cores, " + cpu.Threads + " threads" + (cpu.Sockets > 1 ? " (" + cpu.Sockets + " CPUs)" : ""));
            }
            cpuCard.Add("Base clock", SpecText.Ghz(cpu.BaseMhz));
            // The current clock row appears only when the specs include an effective clock.
            if (!double.IsNaN(cpu.EffectiveMhz)) {
                cpuCard.Add("Clock now", SpecText.Ghz(cpu.EffectiveMhz) + " (effective)");
            }
            string cache = Report.CacheLine(cpu);
            if (cache != null) {
                cpuCard.Add("Cache", cache);
            }
            // With no CPU architecture the row shows the OS architecture alone; with both, e.g.
            // "x64, 64-bit Windows".
            cpuCard.Add("Architecture", cpu.Architecture != null ? cpu.Architecture + (s.OsArch != null ? ", " + s.OsArch + " Windows" : "") : s.OsArch);
            if (cpu.Socket != null) {
                cpuCard.Add("Socket", cpu.Socket);
            }
            if (cpu.Virtualization != null) {
                cpuCard.Add("Virtualization", cpu.Virtualization, cpu.VirtualizationTone);
            }

            memCard.Clear();
            if (mem.InstalledBytes > 0) {
                // Usable memory is shown only when it is more than 64 MiB below installed: 16 GiB
                // installed with 15.8 GiB usable (about 205 MiB less) shows it, 15.97 GiB doesn't.
                memCard.Add("Installed", Fmt.Memory(mem.InstalledBytes) + (mem.UsableBytes > 0 && mem.UsableBytes < mem.InstalledBytes - 64L * 1024 * 1024 ? " (" + Report.Usable(mem.UsableBytes) + " usable)" : ""));
            }
            if (mem.Type != null) {
                memCard.Add("Type / speed", mem.Type + (mem.SpeedMts > 0 ? " · " + SpecText.Mts(mem.SpeedMts) : ""));
            }
            if (mem.Form != null) {
                // Any form other than SO-DIMM or DIMM is described as soldered to the board.
                memCard.Add("Form factor", mem.Form == "SO-DIMM" ? "SO-DIMM (laptop modules)" : mem.Form == "DIMM" ? "DIMM (desktop modules)" : "Soldered to the board");
            }
            // Slots are shown unless the memory is soldered and at most one slot is reported; Good
            // tone means a slot is free.
            if (mem.SlotsTotal > 0 && (!mem.Soldered || mem.SlotsTotal > 1)) {
                memCard.Add("Slots", mem.SlotsUsed + " of " + mem.SlotsTotal + " used", mem.SlotsUsed < mem.SlotsTotal ? Tone.Good : Tone.Neutral);
            }
            if (mem.MaxBytes > 0) {
                memCard.Add("Max supported", Fmt.Memory(mem.MaxBytes) + " (firmware)");
            }
            // One row per module, keyed by its slot name.
            foreach (MemoryModule m in mem.Modules) {
                memCard.Add(m.Slot, Report.ModuleLine(m));
            }

            // One list holds the GPUs first, then the displays.
            List<Item> gpuItems = new List<Item>();
            foreach (GpuSpec g in s.Gpus) {
                Item gi = new Item(Tone.Info, g.Name, null);
                gi.Glyph = MoreGlyphs.Gpu;
                // Integrated GPUs show their own memory plus "shared", or "Shared" alone;
                // dedicated GPUs show VRAM, or no value when unknown.
                gi.Value = g.Integrated
                    ? (g.VramBytes > 0 ? Fmt.Memory(g.VramBytes) + " + shared" : "Shared")
                    : (g.VramBytes > 0 ? Fmt.Memory(g.VramBytes) : null);
                gi.Chip(g.Integrated ? "Integrated" : "Dedicated", Tone.Neutral);
                if (!double.IsNaN(g.TempC)) {
                    // A GPU temperature chip turns Warn at 85 °C.
                    gi.Chip(Fmt.Celsius(g.TempC), g.TempC >= 85 ? Tone.Warn : Tone.Good);
                }
                if (g.FanRpm > 0) {
                    gi.Chip("Fan " + g.FanRpm.ToString("N0", C) + " RPM", Tone.Neutral);
                }
                List<string> det = new List<string>();
                if (g.DriverVersion != null) {
                    det.Add("Driver " + g.DriverVersion + (g.DriverDate.HasValue ? " from " + SpecText.Date(g.DriverDate) : ""));
                }
                // Running without a vendor driver adds a detail line and makes the whole item
                // Warn.
                if (g.BasicDriver) {
                    det.Add("No vendor graphics driver is installed — install it from the PC or GPU maker for full speed.");
                }
                gi.Detail = det.Count > 0 ? string.Join(". ", det.ToArray()) : null;
                if (g.BasicDriver) {
                    gi.Tone = Tone.Warn;
                }
                gpuItems.Add(gi);
            }
            foreach (DisplaySpec d in s.Displays) {
                Item di = new Item(Tone.Info, d.Name, null);
                di.Glyph = Glyphs.Display;
                if (d.Width > 0) {
                    di.Value = d.Width + " × " + d.Height;
                }
                if (d.Hz > 0) {
                    di.Chip(d.Hz + " Hz", Tone.Neutral);
                }
                if (d.Inches > 0) {
                    di.Chip(d.Inches.ToString("0.#", C) + "\"", Tone.Neutral);
                }
                if (d.ScalePercent > 0) {
                    di.Chip(d.ScalePercent + "% scaling", Tone.Neutral);
                }
                // The connection chip is left out for built-in panels and when unknown.
                if (d.Connection != null && d.Connection != "Built-in") {
                    di.Chip(d.Connection, Tone.Neutral);
                }
                List<string> det = new List<string>();
                // "Main display" is worth saying only when there is more than one display.
                if (d.Primary && s.Displays.Count > 1) {
                    det.Add("Main display");
                }
                // The refresh-rate hint appears only when the current rate is known and a higher
                // one is supported.
                if (d.MaxHz > d.Hz && d.Hz > 0) {
                    det.Add("Supports up to " + d.MaxHz + " Hz at this resolution — change it in Settings › Display › Advanced display");
                }
                di.Detail = det.Count > 0 ? string.Join(". ", det.ToArray()) + "." : null;
                gpuItems.Add(di);
            }
            gpuCard.EmptyText = "Windows didn't report any graphics adapter or display.";
            gpuCard.SetItems(gpuItems);

            BoardSpec b = s.Board;
            boardCard.Clear();
            // The System row needs a known model.
            if (s.ModelKnown) {
                boardCard.Add("System", s.DisplayName);
            }
            // The product code is shown only when it differs from the friendly model, ignoring
            // case, and isn't already part of the display name.
            if (s.ModelKnown && s.Machine.ProductCode != null && !string.Equals(s.Machine.ProductCode, s.Machine.FriendlyModel, StringComparison.OrdinalIgnoreCase)) {
                if (s.DisplayName == null || s.DisplayName.IndexOf(s.Machine.ProductCode, StringComparison.OrdinalIgnoreCase) < 0) {
                    boardCard.Add("Product code", s.Machine.ProductCode);
                }
            }
            boardCard.Add("Motherboard", SpecText.Board(b) + (b.Version != null ? " (" + b.Version + ")" : ""));
            boardCard.Add("BIOS / UEFI", (b.BiosVendor != null ? b.BiosVendor + " · " : "") + (SpecText.Bios(b) ?? "—"));
            // UEFI is Good, Legacy BIOS is Warn and anything else is Neutral.
            boardCard.Add("Firmware type", b.Firmware ?? "Unknown", b.Firmware == "UEFI" ? Tone.Good : b.Firmware == "Legacy BIOS" ? Tone.Warn : Tone.Neutral);
            if (b.SecureBoot.HasValue) {
                boardCard.Add("Secure Boot", SpecText.SecureBoot(b), b.SecureBoot.Value ? Tone.Good : Tone.Warn);
            }
            if (b.Tpm != null) {
                // No row when TPM is null; an empty string means none was found. Only "2.0" gets
                // Good tone.
                boardCard.Add("TPM", b.Tpm.Length == 0 ? "Not found (or turned off in UEFI)" : "Version " + b.Tpm, b.Tpm == "2.0" ? Tone.Good : Tone.Warn);
            }
            if (b.Smbios != null) {
                boardCard.Add("SMBIOS", b.Smbios);
            }

            List<Item> diskItems = new List<Item>();
            foreach (DiskSpec d in s.Disks) {
                // Unhealthy is Bad, Warning is Warn, and any other health value, or none, is Info.
                Tone t = d.Health == "Unhealthy" ? Tone.Bad : d.Health == "Warning" ? Tone.Warn : Tone.Info;
                Item di = new Item(t, d.Model, null);
                di.Glyph = d.Bus == "USB" ? Glyphs.Usb : Glyphs.HardDrive;
                di.Value = SpecText.DiskSize(d.SizeBytes);
                di.Chip(SpecText.DiskKind(d), Tone.Neutral);
                if (d.IsSystem) {
                    di.Chip("Windows", Tone.Info);
                }
                if (d.Health != null) {
                    di.Chip(d.Health, d.Health == "Healthy" ? Tone.Good : d.Health == "Warning" ? Tone.Warn : Tone.Bad);
                }
                if (!double.IsNaN(d.TempC)) {
                    // Drive temperatures warn once they reach the drive's own warning threshold;
                    // with no threshold they stay Good.
                    di.Chip(Fmt.Celsius(d.TempC), d.WarnC > 0 && d.TempC >= d.WarnC ? Tone.Warn : Tone.Good);
                }
                List<string> det = new List<string>();
                if (d.Letters.Count > 0) {
                    det.Add("Holds " + string.Join(", ", d.Letters.Select(l => l + ":").ToArray()));
                }
                // The threshold is named when known; a missing temperature is noted only for
                // non-USB drives, so USB drives get no such line.
                if (!double.IsNaN(d.TempC) && d.WarnC > 0) {
                    det.Add("temperature warning at " + d.WarnC + " °C");
                } else if (double.IsNaN(d.TempC) && d.Bus != "USB") {
                    det.Add("temperature not reported by this drive");
                }
                // Capital fixes the first letter when the detail starts with a temperature phrase,
                // e.g. "temperature not reported by this drive" becomes "Temperature not reported
                // by this drive".
                di.Detail = det.Count > 0 ? Capital(string.Join(" · ", det.ToArray())) : null;
                diskItems.Add(di);
            }
            diskCard.EmptyText = "Windows didn't report any drives.";
            diskCard.SetItems(diskItems);

            volumesCard.EmptyText = "No local volumes reported.";
            // The Windows volume comes first, then the others by letter.
            volumesCard.SetRows(s.Volumes.OrderBy(v => v.Letter == s.WindowsLetter ? 0 : 1).ThenBy(v => v.Letter)
                .Select(v => {
                    double used = 1.0 - (double)v.FreeBytes / Math.Max(1L, v.SizeBytes);
                    // Low means under 15 GB free (decimal), or over 90% used with under 30 GB
                    // free: 25 GB free of 500 GB (95% used) warns, 25 GB free of 200 GB (87.5%
                    // used) doesn't.
                    bool low = v.FreeBytes / 1e9 < 15 || (used > 0.9 && v.FreeBytes / 1e9 < 30);
                    return new UsageRow {
                        Title = v.Letter + ":" + (v.Letter == s.WindowsLetter ? " (Windows)" : ""),
                        Right = Fmt.Bytes(v.FreeBytes) + " free of " + Fmt.Bytes(v.SizeBytes),
                        Fraction = used,
                        Tone = low ? Tone.Warn : Tone.Neutral,
                        Sub = Math.Round(used * 100).ToString("0", C) + "% used" + (v.FileSystem != null ? " · " + v.FileSystem : "")
                    };
                }));

            List<Item> netItems = new List<Item>();
            foreach (NetSpec n in s.Network) {
                // Connected is nullable: only true gives Good, only false shows "Not connected",
                // and unknown shows the link speed.
                Item ni = new Item(n.Connected == true ? Tone.Good : Tone.Neutral, n.Name, null);
                ni.Glyph = n.Kind == "Wi-Fi" ? Glyphs.Wifi : n.Kind == "Ethernet" ? MoreGlyphs.Ethernet : MoreGlyphs.Network;
                ni.Value = n.Connected == false ? "Not connected" : SpecText.Link(n.SpeedBps);
                ni.Chip(n.Kind, Tone.Neutral);
                if (n.WifiStandard != null) {
                    ni.Chip(n.WifiStandard, Tone.Info);
                }
                netItems.Add(ni);
            }
            netCard.EmptyText = "No physical network adapters reported.";
            netCard.SetItems(netItems);

            DeviceSpec dev = s.Devices;
            devicesCard.Clear();
            devicesCard.Add("Wi-Fi", dev.HasWifi ? "Yes" + (dev.WifiStandard != null ? " · " + dev.WifiStandard : "") : "No Wi-Fi adapter", dev.HasWifi ? Tone.Good : Tone.Neutral);
            devicesCard.Add("Bluetooth", dev.HasBluetooth ? "Yes" : "Not found", dev.HasBluetooth ? Tone.Good : Tone.Neutral);
            devicesCard.Add("Audio", dev.Audio.Count > 0 ? string.Join(", ", dev.Audio.ToArray()) : "Not found");
            devicesCard.Add("Camera", dev.Cameras.Count > 0 ? string.Join(", ", dev.Cameras.ToArray()) : "Not found");
            // With no battery the wording depends on whether the PC is a laptop.
            devicesCard.Add("Battery", s.Battery == null ? (s.IsLaptop ? "Not found" : "None (desktop PC)") : SpecText.Battery(s.Battery));

            // The battery card is only refilled when a battery exists; ShowSpecs shows it only in
            // that case.
            if (s.Battery != null) {
                BatterySpec bat = s.Battery;
                batteryCard.Clear();
                if (bat.Percent >= 0) {
                    batteryCard.Add("Charge now", bat.Percent + "%" + (bat.OnAc == true ? " · plugged in" : bat.OnAc == false ? " · on battery" : ""));
                }
                if (bat.DesignMwh > 0) {
                    // Capacities are stored in mWh, so 56000 mWh becomes 56 Wh.
                    batteryCard.Add("Design capacity", Fmt.WattHours(bat.DesignMwh / 1000.0));
                }
                if (bat.FullMwh > 0) {
                    batteryCard.Add("Full charge now", Fmt.WattHours(bat.FullMwh / 1000.0));
                }
                if (bat.Wear != null) {
                    double w = bat.Wear.Value;
                    // Wear bands: under 10% like new, under 20% normal, under 40% worn, else
                    // heavily worn. Tone is Good under 20%, Warn under 40%, else Bad; 0.27 gives
                    // "27% — worn" in Warn.
                    batteryCard.Add("Wear", Math.Round(w * 100).ToString("0", C) + "%" + (w < 0.10 ? " — like new" : w < 0.20 ? " — normal" : w < 0.40 ? " — worn" : " — heavily worn"),
                        w < 0.20 ? Tone.Good : w < 0.40 ? Tone.Warn : Tone.Bad);
                }
                if (bat.Cycles > 0) {
                    batteryCard.Add("Charge cycles", bat.Cycles.ToString("N0", C));
                }
                if (bat.Chemistry != null) {
                    batteryCard.Add("Chemistry", bat.Chemistry);
                }
                if (bat.PartName != null) {
                    batteryCard.Add("Battery model", bat.PartName + (bat.Maker != null ? " (" + bat.Maker + ")" : ""));
                }
                // The count row appears only with several batteries.
                if (bat.Count > 1) {
                    batteryCard.Add("Batteries", bat.Count.ToString(C));
                }
            }
        }

        /// <summary>
        /// Upper-cases only the first character; null and empty strings come back unchanged.
        /// </summary>
        private static string Capital(string s) {
            return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// An action button is added only when the note has action text and something to open, a
        /// URL or a settings target.
        /// </summary>
        private Item NoteItem(Note n) {
            Item item = new Item(n.Tone, n.Title, n.Detail);
            item.Glyph = n.Glyph;
            if (n.ActionText != null && (n.Url != null || n.Settings != null)) {
                item.WithAction(n.ActionText, n.ActionGlyph, delegate { RunNote(n); });
            }
            return item;
        }

        /// <summary>
        /// A URL takes precedence over a settings target. A settings target is started through the
        /// shell; if that fails with a Win32 error the user is told which Settings page to open,
        /// and an InvalidOperationException is ignored.
        /// </summary>
        private void RunNote(Note n) {
            if (n.Url != null) {
                Links.Open(this, n.Url);
            } else if (n.Settings != null) {
                try {
                    ProcessStartInfo psi = new ProcessStartInfo(n.Settings);
                    psi.UseShellExecute = true;
                    // The using block disposes the returned Process object at once; a null result
                    // is also fine for using.
                    using (Process.Start(psi)) { }
                } catch (System.ComponentModel.Win32Exception) {
                    MessageBox.Show(this, "Open Settings › Windows Update to install the latest version.", AppInfo.ProductName);
                } catch (InvalidOperationException) {
                }
            }
        }

        // --- Actions ---

        private void CopySpecs() {
            // Copies the same plain-text report used for .txt files.
            if (specs == null) {
                return;
            }
            try {
                // ExternalException is what the clipboard call throws when another app holds the
                // clipboard.
                Clipboard.SetText(Report.Text(specs));
            } catch (ExternalException) {
                // The clipboard is locked by another app for a moment — try the button again.
                MessageBox.Show(this, "The clipboard is busy. Please try again.", AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // The button reads "Copied" for 1.8 seconds; the one-shot timer stops and disposes
            // itself, and skips the relabel if the window has been disposed.
            Header.Relabel(copyButton, "Copied");
            Timer t = new Timer();
            t.Interval = 1800;
            t.Tick += delegate {
                t.Stop();
                t.Dispose();
                if (!IsDisposed) {
                    Header.Relabel(copyButton, "Copy specs");
                }
            };
            t.Start();
        }

        /// <summary>
        /// Saves while the specs are loaded; the dialog offers HTML first, with HTML as the default
        /// name.
        /// </summary>
        private void SaveReport() {
            if (specs == null) {
                return;
            }
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = "Save PC specs report";
                dlg.Filter = "Web page (*.html)|*.html|Plain text (*.txt)|*.txt";
                dlg.FileName = "PC specs" + (specs.IsDemo ? " (demo)" : "") + ".html";
                dlg.AddExtension = true;
                dlg.OverwritePrompt = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                // Text is chosen by the second filter or a .txt name: picking the HTML filter but
                // typing "specs.txt" still writes text.
                bool text = dlg.FilterIndex == 2 || dlg.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
                try {
                    File.WriteAllText(dlg.FileName, text ? Report.Text(specs) : Report.Html(specs, notes), new UTF8Encoding(false));
                } catch (IOException ex) {
                    Failed(ex);
                    return;
                } catch (UnauthorizedAccessException ex) {
                    Failed(ex);
                    return;
                }
                // Opening goes through the shell's file association; when none exists the
                // Win32Exception is ignored.
                if (MessageBox.Show(this, "Report saved. Open it now?", AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes) {
                    try {
                        ProcessStartInfo psi = new ProcessStartInfo(dlg.FileName);
                        psi.UseShellExecute = true;
                        using (Process.Start(psi)) { }
                    } catch (System.ComponentModel.Win32Exception) {
                        // No associated program to open the file with.
                    }
                }
            }
        }

        /// <summary>
        /// Shows the exception message under a fixed heading.
        /// </summary>
        private void Failed(Exception ex) {
            MessageBox.Show(this, "Couldn't save the report:\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // --- Monitor view ---

        private void ShowMonitor(bool scrollTop) {
            UpdateMonitorNotice();
            drawn.Clear();
            // Without a battery this stat card shows up time instead.
            mPower.Label = specs.Battery != null ? "Battery" : "Up time";

            List<CardBase> cards = new List<CardBase>();
            if (monNotice.HasContent) {
                cards.Add(monNotice);
            }
            // Eight stat cards, the core bars, then seven charts and the sensor list, which pair
            // as half-width cards.
            cards.AddRange(new CardBase[] { mCpu, mClock, mRam, mGpu, mDisk, mNet, mTemp, mPower,
                                            cores, cCpu, cClock, cRam, cGpu, cDisk, cNet, cTemp, tempList });
            // With a battery its chart pairs with a half-width About card; without one, About
            // takes a full row.
            if (specs.Battery != null) {
                cards.Add(cPower);
                aboutCard.Span = 6;
            } else {
                aboutCard.Span = 12;
            }
            cards.Add(aboutCard);
            cards.Add(tools);

            // Filling before ShowCards gives the cards content when shown. Because the notice was
            // refreshed just above, this call sees no key change and doesn't re-enter ShowMonitor.
            UpdateMonitor();
            ShowCards(scrollTop, cards.ToArray());
            // Demo data is ready at once, because its history was prefilled; live data waits for
            // 20 samples.
            if (!readySignalled && (specs.IsDemo || samplesSeen >= 20)) {
                readySignalled = true;
                ContentReady();
            }
        }

        /// <summary>
        /// Priority: demo, virtual machine, GPU counters missing in the latest sample, else an
        /// empty key for no notice.
        /// </summary>
        private void UpdateMonitorNotice() {
            string key;
            LiveSample last = Last();
            if (specs.IsDemo) {
                key = "demo";
            } else if (specs.IsVm) {
                key = "vm";
            } else if (last != null && double.IsNaN(last.GpuAny)) {
                key = "gpu";
            } else {
                key = "";
            }
            // Returning when the key is unchanged keeps the notice from being reset every second.
            if (key == monitorNoticeKey) {
                return;
            }
            monitorNoticeKey = key;
            switch (key) {
                case "demo":
                    monNotice.Set(Tone.Info, "Demo data — simulated readings from a sample " + specs.DisplayName + " laptop, not this PC.", "Show my PC", delegate { ToggleDemo(); });
                    break;
                case "vm":
                    monNotice.Set(Tone.Info, "This is a virtual machine: the hypervisor hides GPU and temperature sensors, so some cards stay empty.", "Show demo", delegate { ToggleDemo(); });
                    break;
                case "gpu":
                    monNotice.Set(Tone.Info, "GPU usage counters aren't available on this PC (they need a WDDM 2.0 or newer graphics driver). Everything else is live.", "Show demo", delegate { ToggleDemo(); });
                    break;
                default:
                    monNotice.Set(Tone.Info, null, null, null);
                    break;
            }
        }

        /// <summary>
        /// Skips gap markers and returns null when the history is empty or holds only gaps.
        /// </summary>
        private LiveSample Last() {
            for (int i = history.Count - 1; i >= 0; i--) {
                if (history[i] != null) {
                    return history[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Right-aligns the history in a fixed array: with 30 entries, slots 0–89 stay NaN and the
        /// entries fill 90–119. Gaps and values the selector reports as NaN both become NaN.
        /// </summary>
        private double[] Series(Func<LiveSample, double> f) {
            double[] series = new double[HistoryLength];
            int offset = HistoryLength - history.Count;
            for (int i = 0; i < HistoryLength; i++) {
                series[i] = double.NaN;
            }
            for (int k = 0; k < history.Count; k++) {
                LiveSample s = history[k];
                if (offset + k >= 0) {
                    series[offset + k] = s == null ? double.NaN : f(s);
                }
            }
            return series;
        }

        private static string Num(double v, string format) {
            return double.IsNaN(v) ? "—" : v.ToString(format, C);
        }

        // Cards only redraw when something visible changed.
        private bool Changed(CardBase card, string signature) {
            string previous;
            if (drawn.TryGetValue(card, out previous) && previous == signature) {
                return false;
            }
            drawn[card] = signature;
            return true;
        }

        /// <summary>
        /// The fraction is rounded to three decimals in the signature, so 0.4512 and 0.4514 both
        /// give 0.451 and don't cause a redraw.
        /// </summary>
        private void SetStat(StatCard card, string value, string unit, string caption, Tone tone, double? fraction, string chip) {
            string sig = value + "|" + unit + "|" + caption + "|" + tone + "|" + (fraction.HasValue ? Math.Round(fraction.Value, 3).ToString(C) : "-") + "|" + chip;
            if (!Changed(card, sig)) {
                return;
            }
            card.ChipText = chip;
            card.Fraction = fraction;
            card.Set(value, unit, caption, tone);
        }

        /// <summary>
        /// Splits at the first space: "12.5 MB/s" gives "12.5" and "MB/s". Text with no space, or
        /// starting with one, comes back whole with a null unit.
        /// </summary>
        private static void Split(string text, out string value, out string unit) {
            int i = text.IndexOf(' ');
            value = i > 0 ? text.Substring(0, i) : text;
            unit = i > 0 ? text.Substring(i + 1) : null;
        }

        /// <summary>
        /// Draws the monitor from the latest stored sample; charts read the whole history.
        /// </summary>
        private void UpdateMonitor() {
            if (specs == null) {
                return;
            }
            LiveSample s = Last();
            string before = monitorNoticeKey;
            UpdateMonitorNotice();
            // A changed notice rebuilds the view, and ShowMonitor calls back into this method, so
            // this call returns.
            if (before != monitorNoticeKey && monitorView) {
                ShowMonitor(false); // the notice card appears only once something needs saying
                return;
            }
            // Before the first sample every stat card shows a placeholder; the charts are left as
            // they are.
            if (s == null) {
                foreach (StatCard c in new[] { mCpu, mClock, mRam, mGpu, mDisk, mNet, mTemp, mPower }) {
                    SetStat(c, "—", null, "Waiting for the first reading…", Tone.Neutral, null, null);
                }
                return;
            }

            // Collects reasons for a Relayout, which is done once at the end.
            bool relayout = false;
            CpuSpec cpu = specs.Cpu;

            // Thread count is the larger of the spec and the per-core counter count. NaN load
            // gives no fraction and Neutral tone, because NaN >= 90 is false.
            SetStat(mCpu, SpecText.Pct(s.Cpu), null,
                (cpu.Cores > 0 ? cpu.Cores + " cores · " : "") + Math.Max(cpu.Threads, s.Cores.Length) + " threads",
                s.Cpu >= 90 ? Tone.Warn : Tone.Neutral,
                double.IsNaN(s.Cpu) ? (double?)null : s.Cpu / 100.0, null);

            // The caption shows load as a share of base clock and the peak since Start, e.g. "112%
            // of 3.0 GHz base · peak 4.20".
            if (double.IsNaN(s.ClockMhz)) {
                SetStat(mClock, "—", null, "Clock speed isn't reported on this PC", Tone.Neutral, null, null);
            } else {
                SetStat(mClock, (s.ClockMhz / 1000.0).ToString("0.00", C), "GHz",
                    Math.Round(s.PerfPercent).ToString("0", C) + "% of " + (SpecText.Ghz(cpu.BaseMhz) ?? "base") + " base · peak " + (peakClock / 1000.0).ToString("0.00", C),
                    Tone.Neutral, null, null);
            }

            cores.TitleNote = s.Cores.Length > 0 ? "load per logical processor" : null;
            // A change in the number of core bars needs a new layout.
            if (cores.Count != s.Cores.Length) {
                relayout = true;
            }
            cores.EmptyText = "Per-thread counters aren't available on this PC.";
            cores.SetValues(s.Cores);

            // With a total of 0 the memory card isn't touched and keeps its previous content.
            if (s.MemTotal > 0) {
                double memFraction = (double)s.MemUsed / s.MemTotal;
                SetStat(mRam, SpecText.Gb(s.MemUsed), "in use",
                    SpecText.Gb(s.MemAvailable) + " available of " + SpecText.Gb(s.MemTotal),
                    memFraction >= 0.9 ? Tone.Warn : Tone.Neutral, memFraction, null);
            }

            GpuSpec gpu = specs.Gpus.FirstOrDefault();
            if (double.IsNaN(s.GpuAny)) {
                SetStat(mGpu, "—", null, "GPU usage counters aren't available on this PC", Tone.Neutral, null, null);
            } else {
                string memPart = null;
                // VRAM in use is shown only for a dedicated first GPU with a non-negative counter,
                // otherwise shared memory use when that counter is non-negative; bytes are divided
                // by 1024³.
                if (gpu != null && !gpu.Integrated && s.GpuDedicated >= 0) {
                    memPart = "VRAM " + (s.GpuDedicated / (1024.0 * 1024 * 1024)).ToString("0.0", C) + (gpu.VramBytes > 0 ? " of " + Fmt.Memory(gpu.VramBytes) : " GB");
                } else if (s.GpuShared >= 0) {
                    memPart = "shared memory " + (s.GpuShared / (1024.0 * 1024 * 1024)).ToString("0.0", C) + " GB";
                }
                SetStat(mGpu, SpecText.Pct(s.GpuAny),
                    null,
                    "3D " + SpecText.Pct(s.Gpu3D) + " · video " + SpecText.Pct(s.GpuVideo) + (memPart != null ? " · " + memPart : ""),
                    s.GpuAny >= 95 ? Tone.Warn : Tone.Neutral, s.GpuAny / 100.0, null);
            }

            // A NaN read rate means no disk counters; the headline is read plus write, split into
            // value and unit.
            if (double.IsNaN(s.DiskRead)) {
                SetStat(mDisk, "—", null, "Disk counters aren't available on this PC", Tone.Neutral, null, null);
            } else {
                string v, u;
                Split(SpecText.Rate(s.DiskRead + s.DiskWrite), out v, out u);
                SetStat(mDisk, v, u,
                    "Read " + SpecText.Rate(s.DiskRead) + " · write " + SpecText.Rate(s.DiskWrite) + (double.IsNaN(s.DiskActive) ? "" : " · " + SpecText.Pct(s.DiskActive) + " active"),
                    Tone.Neutral, double.IsNaN(s.DiskActive) ? (double?)null : s.DiskActive / 100.0, null);
            }

            // The unit gets " down" so the headline reads as download speed.
            if (double.IsNaN(s.NetDown)) {
                SetStat(mNet, "—", null, "Network counters aren't available on this PC", Tone.Neutral, null, null);
            } else {
                string v, u;
                Split(SpecText.Bits(s.NetDown), out v, out u);
                SetStat(mNet, v, u + " down", "Up " + SpecText.Bits(s.NetUp) + " · all adapters", Tone.Neutral, null, null);
            }

            if (specs.Battery != null) {
                string state;
                // A dead band of ±0.05 W treats tiny readings as idle: −12.3 W is Discharging and
                // shows 12.3 W, while 0.02 W falls back to the AC flag.
                if (!double.IsNaN(s.BatteryWatts) && s.BatteryWatts < -0.05) {
                    state = "Discharging";
                } else if (!double.IsNaN(s.BatteryWatts) && s.BatteryWatts > 0.05) {
                    state = "Charging";
                } else {
                    state = s.OnAc == true ? "Plugged in" : "On battery";
                }
                string pct = s.BatteryPercent >= 0 ? s.BatteryPercent + "% charge" : null;
                double? f = s.BatteryPercent < 0 ? (double?)null : s.BatteryPercent / 100.0;
                if (double.IsNaN(s.BatteryWatts)) {
                    SetStat(mPower, s.BatteryPercent >= 0 ? s.BatteryPercent + "%" : "—", null,
                        state + " · charge rate not reported", Tone.Neutral, f, null);
                } else {
                    string v, u;
                    Split(Fmt.Watts(Math.Abs(s.BatteryWatts)), out v, out u);
                    SetStat(mPower, v, u, state + (pct != null ? " · " + pct : ""), Tone.Neutral, f, null);
                }
            } else {
                // The boot time is local now minus up time, formatted like "Mar 4, 09:15".
                DateTime boot = DateTime.Now - s.Uptime;
                SetStat(mPower, SpecText.Uptime(s.Uptime), null, "Windows started " + boot.ToString("MMM d, HH:mm", C), Tone.Neutral, null, null);
            }

            // --- Charts ---
            cCpu.TitleNote = SpecText.Pct(s.Cpu) + " now · last 2 min";
            // CPU chart data comes straight from each sample's Cpu value.
            cCpu.SetData(new[] { new ChartSeries("CPU", Palette.Indigo, Series(x => x.Cpu)) }, null);

            cClock.TitleNote = double.IsNaN(s.ClockMhz) ? "not reported" : SpecText.Ghz(s.ClockMhz) + " now";
            cClock.EmptyText = "Clock speed isn't reported on this PC.";
            // Clock is charted in GHz, with a base-clock line only when the base is known.
            cClock.SetData(new[] { new ChartSeries("Effective clock", Palette.Green, Series(x => x.ClockMhz / 1000.0)) }, null);
            cClock.SetLines(cpu.BaseMhz > 0 ? new[] { new ChartLine(cpu.BaseMhz / 1000.0, "base " + SpecText.Ghz(cpu.BaseMhz), Palette.Amber) } : null);

            double memMax = s.MemTotal / (1024.0 * 1024 * 1024);
            // The axis top is total memory rounded up to whole GiB, e.g. 15.8 gives 16.
            cRam.YMax = memMax > 0 ? Math.Ceiling(memMax) : (double?)null;
            cRam.TitleNote = s.MemTotal > 0 ? SpecText.Gb(s.MemUsed) + " of " + SpecText.Gb(s.MemTotal) : null;
            // Samples with no total memory become NaN points.
            cRam.SetData(new[] { new ChartSeries("In use", Palette.Sky, Series(x => x.MemTotal > 0 ? x.MemUsed / (1024.0 * 1024 * 1024) : double.NaN)) }, null);

            // The GPU chart is emptied when the latest sample has no GPU counters, even if older
            // samples had them.
            if (double.IsNaN(s.GpuAny)) {
                cGpu.TitleNote = null;
                cGpu.SetData(null, null);
            } else {
                cGpu.TitleNote = SpecText.Pct(s.GpuAny) + " now";
                cGpu.SetData(new[] {
                    new ChartSeries("3D", Palette.Indigo, Series(x => x.Gpu3D)),
                    new ChartSeries("Video", Palette.Green, Series(x => x.GpuVideo)),
                    new ChartSeries("Copy", Palette.Amber, Series(x => x.GpuCopy))
                }, null);
            }

            cDisk.TitleNote = double.IsNaN(s.DiskRead) ? null : SpecText.Rate(s.DiskRead + s.DiskWrite) + " now";
            // Values are bytes per second shown in MB/s (decimal): 25,000,000 B/s plots as 25.
            cDisk.SetData(double.IsNaN(s.DiskRead) ? null : new[] {
                new ChartSeries("Read", Palette.Indigo, Series(x => x.DiskRead / 1e6)),
                new ChartSeries("Write", Palette.Amber, Series(x => x.DiskWrite / 1e6))
            }, null);

            cNet.TitleNote = double.IsNaN(s.NetDown) ? null : SpecText.Bits(s.NetDown) + " down";
            // Bytes per second times 8 gives bits: 1,250,000 B/s plots as 10 Mbps.
            cNet.SetData(double.IsNaN(s.NetDown) ? null : new[] {
                new ChartSeries("Down", Palette.Green, Series(x => x.NetDown * 8 / 1e6)),
                new ChartSeries("Up", Palette.Indigo, Series(x => x.NetUp * 8 / 1e6))
            }, null);

            if (specs.Battery != null) {
                // The title shows the size of the rate with "out" when discharging and "in"
                // otherwise.
                cPower.TitleNote = double.IsNaN(s.BatteryWatts) ? null : Fmt.Watts(Math.Abs(s.BatteryWatts)) + (s.BatteryWatts < 0 ? " out" : " in");
                List<ChartSeries> ps = new List<ChartSeries>();
                // Charging and discharging are separate series, each added only if some stored
                // sample had that sign; both plot positive watts and NaN elsewhere.
                if (history.Any(x => x != null && x.BatteryWatts < 0)) {
                    ps.Add(new ChartSeries("Discharging", Palette.Amber, Series(x => double.IsNaN(x.BatteryWatts) || x.BatteryWatts >= 0 ? double.NaN : -x.BatteryWatts)));
                }
                if (history.Any(x => x != null && x.BatteryWatts > 0)) {
                    ps.Add(new ChartSeries("Charging", Palette.Green, Series(x => double.IsNaN(x.BatteryWatts) || x.BatteryWatts <= 0 ? double.NaN : x.BatteryWatts)));
                }
                cPower.SetData(ps.Count > 0 ? ps : null, null);
            }

            UpdateTemperatures(s);
            UpdateAbout();

            // Only relayout when a card actually grew.
            CardBase[] all = new CardBase[] { mCpu, mClock, mRam, mGpu, mDisk, mNet, mTemp, mPower, tempList, aboutCard, cores };
            foreach (CardBase c in all) {
                if (c.Visible && c.Width > 0 && c.MeasureHeight(c.Width) > c.Height) {
                    relayout = true;
                }
            }
            if (relayout) {
                Relayout();
            }
        }

        /// <summary>
        /// GPU readings are called just "GPU" unless more than one GPU reports a temperature, then
        /// the label is shortened to 14 characters. Drive readings look up the disk by the number
        /// after the key's first five characters, and name it by media and first letter, or by
        /// media and disk number.
        /// </summary>
        private string ShortName(TempReading r, int gpuCount) {
            if (r.Kind == "GPU") {
                return gpuCount <= 1 ? "GPU" : Fmt.Short(r.Label, 14);
            }
            if (r.Kind == "Drive") {
                int n;
                DiskSpec d = int.TryParse(r.Key.Substring(5), NumberStyles.Integer, C, out n)
                    ? specs.Disks.FirstOrDefault(x => x.Number == n) : null;
                string media = d != null && d.Media != null ? d.Media : "Drive";
                return d != null && d.Letters.Count > 0 ? media + " " + d.Letters[0] + ":" : media + " " + (d != null ? d.Number.ToString(C) : "");
            }
            return r.Label;
        }

        /// <summary>
        /// Counts only GPU readings that have a value, which decides how GPU sources are named.
        /// </summary>
        private void UpdateTemperatures(LiveSample s) {
            int gpuCount = s.Temps.Count(t => t.Kind == "GPU" && !double.IsNaN(t.TempC));

            // Candidates for the headline, hottest wins.
            List<TempSource> candidates = new List<TempSource>();
            if (!double.IsNaN(s.CpuTempC)) {
                candidates.Add(new TempSource { Key = "cpu", Name = "CPU", Short = "CPU", Value = s.CpuTempC });
            }
            if (s.ZoneTrusted && !double.IsNaN(s.TempC)) {
                candidates.Add(new TempSource { Key = "zone", Name = "Thermal zone", Short = "zone", Value = s.TempC });
            }
            foreach (TempReading r in s.Temps) {
                if (!double.IsNaN(r.TempC)) {
                    candidates.Add(new TempSource { Key = r.Key, Name = ShortName(r, gpuCount), Short = ShortName(r, gpuCount), Value = r.TempC });
                }
            }

            if (candidates.Count == 0) {
                SetStat(mTemp, "—", null, "No temperature sensor reports to Windows on this PC", Tone.Neutral, null, null);
            } else {
                // OrderByDescending is stable, so on a tie the earlier candidate wins, CPU first.
                // The caption lists the next two hottest, plus "CPU not reported" when missing.
                TempSource hot = candidates.OrderByDescending(x => x.Value).First();
                List<string> caption = candidates.Where(x => x != hot).OrderByDescending(x => x.Value).Take(2)
                    .Select(x => x.Short + " " + Fmt.Celsius(x.Value)).ToList();
                if (double.IsNaN(s.CpuTempC)) {
                    caption.Add("CPU not reported");
                }
                double hv = Math.Round(hot.Value);
                // Headline tone is Bad from 90 °C, Warn from 80, else Info; the bar fills as the
                // rounded value over 100, capped at 1, and the chip names the source.
                SetStat(mTemp, hv.ToString("0", C), "°C", string.Join(" · ", caption.ToArray()),
                    hot.Value >= 90 ? Tone.Bad : hot.Value >= 80 ? Tone.Warn : Tone.Info,
                    Math.Min(1, hv / 100.0), hot.Name);
            }

            // Chart series for every source seen in the stored history.
            List<KeyValuePair<string, string>> keys = new List<KeyValuePair<string, string>>();
            Action<string, string> add = delegate(string key, string name) {
                if (!keys.Any(x => x.Key == key)) {
                    keys.Add(new KeyValuePair<string, string>(key, name));
                }
            };
            if (history.Any(x => x != null && !double.IsNaN(x.CpuTempC))) {
                add("cpu", "CPU");
            }
            if (history.Any(x => x != null && x.ZoneTrusted && !double.IsNaN(x.TempC))) {
                add("zone", "Thermal zone");
            }
            foreach (TempReading r in s.Temps) {
                string key = r.Key;
                if (history.Any(x => x != null && x.Temps.Any(t => t.Key == key && !double.IsNaN(t.TempC)))) {
                    add(key, ShortName(r, gpuCount));
                }
            }
            List<ChartSeries> series = new List<ChartSeries>();
            // Sources beyond the palette length get no chart series.
            for (int i = 0; i < keys.Count && i < Palette.Series.Length; i++) {
                string key = keys[i].Key;
                Func<LiveSample, double> f;
                if (key == "cpu") {
                    f = x => x.CpuTempC;
                } else if (key == "zone") {
                    // The zone is plotted only for samples judged trusted when they were ingested.
                    f = x => x.ZoneTrusted ? x.TempC : double.NaN;
                } else {
                    // Each sample is searched by key, so a sensor missing from a sample plots as
                    // NaN there.
                    f = delegate(LiveSample x) {
                        TempReading tr = x.Temps.FirstOrDefault(t => t.Key == key);
                        return tr != null ? tr.TempC : double.NaN;
                    };
                }
                series.Add(new ChartSeries(keys[i].Value, Palette.Series[i], Series(f)));
            }
            // The title names the hottest current candidate, matching the stat card's headline.
            cTemp.TitleNote = candidates.Count > 0 ? "hottest " + Fmt.Celsius(candidates.Max(x => x.Value)) : null;
            cTemp.SetData(series.Count > 0 ? series : null, null);

            List<Item> items = new List<Item>();
            // The CPU row is always listed first, with a reading or an explanation.
            if (!double.IsNaN(s.CpuTempC)) {
                Item cpu = new Item(TempTone(s.CpuTempC, 90), "CPU", "Package temperature via " + s.CpuTempSource + " (running on this PC).");
                cpu.Glyph = Glyphs.Processor;
                cpu.Value = Fmt.Celsius(s.CpuTempC);
                items.Add(cpu);
            } else {
                Item cpu = new Item(Tone.Neutral, "CPU", "CPU temperature is not reported to Windows on this PC. Reading it needs a vendor or monitoring driver; if LibreHardwareMonitor is running, its value appears here.");
                cpu.Glyph = Glyphs.Processor;
                cpu.Value = "Not reported";
                items.Add(cpu);
            }
            // The zone appears only when the latest sample was judged trusted.
            if (s.ZoneTrusted && !double.IsNaN(s.TempC)) {
                Item zone = new Item(TempTone(s.TempC, 90), "Thermal zone (ACPI)", "Board sensor reported by the firmware. On many laptops it follows the CPU, but it isn't the CPU core sensor.");
                zone.Glyph = Glyphs.Temperature;
                zone.Value = Fmt.Celsius(s.TempC);
                items.Add(zone);
            }
            foreach (TempReading r in s.Temps) {
                bool reported = !double.IsNaN(r.TempC);
                string detail;
                if (r.Kind == "GPU") {
                    List<string> g = new List<string>();
                    if (r.FanRpm > 0) {
                        g.Add("fan " + r.FanRpm.ToString("N0", C) + " RPM");
                    }
                    if (!double.IsNaN(r.PowerPercent)) {
                        g.Add("power " + r.PowerPercent.ToString("0", C) + "% of limit");
                    }
                    detail = reported ? Capital((g.Count > 0 ? string.Join(" · ", g.ToArray()) + " · " : "") + "from the graphics driver.") : "This graphics driver doesn't report a temperature (usual for integrated GPUs).";
                } else {
                    detail = reported
                        ? (r.WarnC > 0 ? "Drive warning at " + r.WarnC + " °C" + (r.CritC > 0 ? ", critical at " + r.CritC + " °C" : "") + "." : "Reported by the drive.")
                        : "This drive doesn't report its temperature to Windows (common for SATA drives).";
                }
                // Warn thresholds: a drive's own warning value, else 70 °C for drives and 85 °C
                // for GPUs; TempTone turns Bad 8 °C above. A drive without a threshold at 79 °C is
                // Bad, at 72 °C Warn.
                Item it = new Item(reported ? TempTone(r.TempC, r.Kind == "Drive" && r.WarnC > 0 ? r.WarnC : r.Kind == "Drive" ? 70 : 85) : Tone.Neutral, r.Label, detail);
                it.Glyph = r.Kind == "GPU" ? MoreGlyphs.Gpu : Glyphs.HardDrive;
                it.Value = reported ? Fmt.Celsius(r.TempC) : "Not reported";
                items.Add(it);
            }
            // Skips SetItems when nothing visible changed, and relays out only when the number of
            // rows changes.
            if (!Changed(tempList, Signature(items))) {
                return;
            }
            int oldCount = tempList.Items.Count;
            tempList.SetItems(items);
            if (oldCount != items.Count) {
                Relayout();
            }
        }

        /// <summary>
        /// The signature covers tone, title, value and detail of each item; glyphs and actions
        /// aren't part of it.
        /// </summary>
        private static string Signature(IEnumerable<Item> items) {
            StringBuilder sb = new StringBuilder();
            foreach (Item it in items) {
                sb.Append(it.Tone).Append('|').Append(it.Title).Append('|').Append(it.Value).Append('|').Append(it.Detail).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Bad from warn + 8, Warn from warn, else Good: with warn 90, 98 is Bad, 93 is Warn and 89
        /// is Good.
        /// </summary>
        private static Tone TempTone(double c, double warn) {
            if (c >= warn + 8) {
                return Tone.Bad;
            }
            if (c >= warn) {
                return Tone.Warn;
            }
            return Tone.Good;
        }

        /// <summary>
        /// Only the overhead value changes between calls, so the signature check usually skips the
        /// redraw.
        /// </summary>
        private void UpdateAbout() {
            List<Item> items = new List<Item>();
            Item updated = new Item(Tone.Info, "Updated every second", "Windows performance counters, about 2 minutes of history. Sampling pauses while this view is hidden or the window is minimized.");
            updated.Glyph = Glyphs.Clock;
            items.Add(updated);
            Item cost = new Item(Tone.Info, "Monitor overhead", "CPU time used by System Info itself for sampling and drawing, as a share of all " + Environment.ProcessorCount + " logical processors.");
            cost.Glyph = Glyphs.Processor;
            // Below 1% up to two decimals are shown (0.125 gives "0.13"), otherwise one decimal.
            cost.Value = double.IsNaN(overhead) ? "measuring…" : overhead.ToString(overhead < 1 ? "0.0#" : "0.0", C) + "% CPU";
            items.Add(cost);
            Item method = new Item(Tone.Info, "How values are measured", "CPU: % Processor Utility, as in Task Manager. GPU: busiest engine of each type. Disk: all physical drives, active time of the busiest one. Network: all adapters.");
            method.Glyph = Glyphs.Chart;
            items.Add(method);
            Item sources = new Item(Tone.Info, "Temperature sources", "GPU from the graphics driver, drives from the storage driver, ACPI thermal zones from the firmware. Zones stuck at a fixed placeholder value are hidden.");
            sources.Glyph = Glyphs.Temperature;
            items.Add(sources);
            if (Changed(aboutCard, Signature(items))) {
                aboutCard.SetItems(items);
            }
        }

        // One temperature source, named as the card writes it.
        private sealed class TempSource {
            /// <summary>
            /// "cpu", "zone" or a sensor reading's key, the same keys used for chart series.
            /// </summary>
            public string Key;
            public string Name;
            public string Short;
            public double Value;
        }
    }
}
