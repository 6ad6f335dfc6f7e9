using System;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal static class BackgroundWork
    {
        /// <summary>
        /// Runs <paramref name="work"/> on a background MTA thread (WMI wants MTA), then hands its result
        /// or exception to <paramref name="onDone"/> or <paramref name="onError"/> on the UI thread. Nothing
        /// is delivered once the owner is disposed. Calls are not ordered against each other.
        /// </summary>
        public static void RunAsync<T>(this Control owner, Func<T> work, Action<T> onDone, Action<Exception> onError)
        {
            Thread thread = new Thread(delegate()
            {
                T result = default(T);
                Exception error = null;
                try
                {
                    result = work();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                try
                {
                    if (owner.IsDisposed || !owner.IsHandleCreated) return;
                    owner.BeginInvoke((MethodInvoker)delegate
                    {
                        if (owner.IsDisposed) return;
                        if (error != null) onError(error);
                        else onDone(result);
                    });
                }
                catch (InvalidOperationException)
                {
                    // The handle went away between the check and the call.
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
        }
    }
}
