/*
 * Reads the --view and --report options and treats a view of "monitor" or "live" in any letter
 * case as monitor mode. It passes these, together with the --demo flag, to KitProgram.Run, which
 * creates the MainWindow.
 */
using System;
using System.Windows.Forms;
using LanmeLio.Kit;
using Microsoft.Win32;

namespace LanmeLio.SysInfo
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio System Info", "sysinfo", "1.0");
            var view = KitProgram.Option(args, "--view");
            var monitor = view != null && (view.Equals("monitor", StringComparison.OrdinalIgnoreCase) || view.Equals("live", StringComparison.OrdinalIgnoreCase));
            var report = KitProgram.Option(args, "--report");
            return KitProgram.Run(args, a => new MainWindow(KitProgram.HasFlag(a, "--demo"), monitor, report));
        }
    }
}
