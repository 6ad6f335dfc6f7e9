using System;
using System.Diagnostics;
using System.Threading;
using LanmeLio.Kit;

/// <summary>
/// Background sampling for the live tabs.
///
/// One thread owns the only instance of ISampleSource and only samples while
/// sampling is resumed, so no core is spent while the window sits on another tab.
///
/// Reading a sample can block, so doing it on the UI thread would freeze the window.
/// </summary>
namespace LanmeLio.SysInfo
{
    internal sealed class LiveSampler : IDisposable
    {
        private readonly Func<ISampleSource> factory;
        private readonly Action<LiveSample> onSample;
        private Thread thread;
        private volatile bool running;       // sampling on/off — distinct from shutting down
        private volatile bool disposed;
        /// <summary>
        /// AutoResetEvent stays signalled until one wait consumes it. A Resume, Pause or Dispose
        /// that lands while the loop is busy therefore still ends its next wait at once.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly object gate = new object();

        public LiveSampler(Func<ISampleSource> factory, Action<LiveSample> onSample)
        {
            this.factory = factory;
            this.onSample = onSample;
            IntervalMs = 1000;
        }

        public int IntervalMs { get; set; }

        public bool Running { get { return running; } }

        /// <summary>Begin sampling, starting the thread if it has never run. Idempotent.</summary>
        public void Resume()
        {
            lock (gate)
            {
                // Once disposed, no thread is started again.
                if (disposed || running) return;
                running = true;
                // The thread is created once; later resumes only signal it. A new thread needs no
                // signal, which would cut short the gap after its first prime.
                if (thread == null)
                {
                    thread = new Thread(Loop);
                    thread.IsBackground = true;
                    thread.Name = "Live monitor sampler";
                    thread.SetApartmentState(ApartmentState.MTA);
                    thread.Start();
                }
                else wake.Set();
            }
        }

        public void Pause()
        {
            lock (gate) { if (!running) return; running = false; wake.Set(); }
        }

        private void Loop()
        {
            // The source is created here and stays here for its whole life.
            ISampleSource source = null;
            try
            {
                // Created, used and disposed on this thread only.
                source = factory();
                bool primed = false;
                Stopwatch timer = Stopwatch.StartNew();
                while (!disposed)
                {
                    if (!running)
                    {
                        // After a pause the source is primed again, so the first delta never spans
                        // the paused time.
                        primed = false;
                        wake.WaitOne();          // paused — sleep until Resume or shutdown
                        continue;
                    }
                    if (!primed)
                    {
                        source.Prime();
                        primed = true;
                        timer.Restart();
                        wake.WaitOne(IntervalMs);     // the first delta needs a real gap
                        continue;
                    }

                    long start = timer.ElapsedMilliseconds;
                    LiveSample s = source.Read();
                    // running is checked again so a reading finishing just after Pause is dropped.
                    // onSample runs on this background thread, not the UI thread.
                    if (s != null && running && !disposed) onSample(s);

                    // Account for the time Read() itself took, so the cadence stays even
                    // instead of drifting as the read happens to get slower.
                    long spent = timer.ElapsedMilliseconds - start;
                    // Example with a 1000 interval: a 300 ms read waits 700, and a 950 ms read
                    // still waits the 100 floor.
                    wake.WaitOne((int)Math.Max(100, IntervalMs - spent));
                }
            }
            catch (Exception ex)
            {
                KitProgram.LogError(ex);
            }
            finally
            {
                if (source != null) source.Dispose();
            }
        }

        public void Dispose()
        {
            // Does not wait for the thread. The source is disposed on the sampler thread when its
            // loop next sees disposed.
            disposed = true;
            running = false;
            wake.Set();      // the thread may be parked either paused or mid-wait
        }
    }
}
