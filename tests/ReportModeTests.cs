using System.Diagnostics;
using System.IO;
using LanmeLio.SysInfo;
using Xunit;

public class ReportModeTests
{
    [Theory]
    [InlineData(".txt", "\nProcessor")]
    [InlineData(".html", "<h2>Processor</h2>")]
    public void ReportFlagWritesTheFileAndExits(string extension, string section)
    {
        string exe = Path.Combine(Path.GetDirectoryName(typeof(MainWindow).Assembly.Location), "LanmeLio.SysInfo.exe");
        string path = Path.Combine(Path.GetTempPath(), "lanmelio-report-" + Path.GetRandomFileName() + extension);
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --demo --report \"" + path + "\"") { UseShellExecute = false };
        try
        {
            using (var p = Process.Start(psi))
            {
                bool exited = p.WaitForExit(60000);
                if (!exited) p.Kill();
                Assert.True(exited, "the program did not exit by itself");
                Assert.Equal(0, p.ExitCode);
            }
            string report = File.ReadAllText(path);
            Assert.StartsWith(extension == ".txt" ? "PC specs: Dell Latitude 5420" : "<!DOCTYPE html>", report);
            Assert.Contains(section, report);
        }
        finally { File.Delete(path); }
    }
}
