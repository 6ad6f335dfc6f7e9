using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Start-up plumbing: command-line options, the message loop and the error log.</summary>
    internal static class KitProgram
    {
        private static readonly object LogLock = new object();

        /// <summary>The value after <paramref name="name"/> ("--report x.html" gives "x.html"), or null.</summary>
        public static string Option(string[] args, string name)
        {
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            }
            return null;
        }

        public static bool HasFlag(string[] args, string flag)
        {
            return Array.Exists(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Runs the window the factory makes; the exit code is Environment.ExitCode (0 unless the window set it), or 1 when start-up or the loop threw.</summary>
        public static int Run(string[] args, Func<string[], Form> factory)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exceptions escaping a UI event are logged and the window carries on.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => LogError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => LogError(e.ExceptionObject as Exception);
            try
            {
                using (Form window = factory(args))
                {
                    Application.Run(window);
                }
                return Environment.ExitCode;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return 1;
            }
        }

        /// <summary>
        /// Appends a timestamped entry to %LOCALAPPDATA%\LanmeLio\&lt;appId&gt;\error.log. Called from any
        /// thread; never throws, since it runs inside catch blocks.
        /// </summary>
        public static void LogError(Exception ex)
        {
            if (ex == null) return;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", AppInfo.AppId ?? "app");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " v" + AppInfo.Version + " " + ex + Environment.NewLine;
                lock (LogLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "error.log"), line);
                }
            }
            catch (Exception)
            {
                // Nowhere left to report it.
            }
        }
    }
}
