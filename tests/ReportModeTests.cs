/*
 * Launches the built program as a separate process in demo mode with a report path, then checks
 * its exit code and, on success, the file it wrote. Each success case writes to a fresh temp file
 * and deletes it in finally; the failure cases check only that the exit code is 1.
 */
using System.Diagnostics;
using System.IO;
using LanmeLio.SysInfo;
using Xunit;

public class ReportModeTests
{
    // Runs the program with --demo --report path and returns its exit code once it exits by itself.
    static int Report(string path)
    {
        // The executable is looked up beside the assembly that holds MainWindow, so the program
        // must be built into the test output folder.
        string exe = Path.Combine(Path.GetDirectoryName(typeof(MainWindow).Assembly.Location), "LanmeLio.SysInfo.exe");
        // Both paths are wrapped in quotes so spaces survive; an empty path becomes an empty
        // quoted argument.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --demo --report \"" + path + "\"") { UseShellExecute = false };
        using (var p = Process.Start(psi))
        {
            // Waits at most 60000 ms; a hung process is killed before the assertion fails, so it
            // does not outlive the test run.
            bool exited = p.WaitForExit(60000);
            if (!exited) p.Kill();
            Assert.True(exited, "the program did not exit by itself");
            return p.ExitCode;
        }
    }

    [Theory]
    [InlineData(".txt", "\nProcessor")]
    [InlineData(".html", "<h2>Processor</h2>")]
    public void ReportFlagWritesTheFileAndExits(string extension, string section)
    {
        // A random file name per run keeps repeated or parallel runs from reading each other's
        // reports.
        string path = Path.Combine(Path.GetTempPath(), "lanmelio-report-" + Path.GetRandomFileName() + extension);
        try
        {
            Assert.Equal(0, Report(path));
            string report = File.ReadAllText(path);
            // The expected start is chosen by extension: plain text opens with its heading line,
            // HTML with its doctype.
            Assert.StartsWith(extension == ".txt" ? "PC specs: Dell Latitude 5420" : "<!DOCTYPE html>", report);
            Assert.Contains(section, report);
        }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData("/no/such/folder/report.html")]   // the write fails
    [InlineData("")]                              // not a path at all
    public void ReportThatCannotBeWrittenExitsWithOne(string path)
    {
        Assert.Equal(1, Report(path));
    }
}
