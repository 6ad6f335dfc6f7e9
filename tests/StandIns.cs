using System;
using System.IO;
using Xunit;

// Tests that point the WMI or PDH stand-in at their own file share the process environment,
// so they run one at a time.
[CollectionDefinition("Stand-ins", DisableParallelization = true)]
public class StandInCollection { }

/// <summary>Writes a stand-in input file and names it in the variable until disposed.</summary>
sealed class StandInFile : IDisposable
{
    readonly string variable, path = Path.GetTempFileName();

    public StandInFile(string variable, string text)
    {
        this.variable = variable;
        File.WriteAllText(path, text);
        Environment.SetEnvironmentVariable(variable, path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(variable, null);
        File.Delete(path);
    }
}
