using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal static class Links
    {
        /// <summary>Opens the address in the default browser; if that fails, shows it so it can be copied.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                using (Process.Start(psi)) { }
            }
            catch (Exception)
            {
                MessageBox.Show(owner, "Couldn't open a browser. The address is:\n\n" + url, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
