using System;
using System.Diagnostics;

/// <summary>
/// Runs a built program under Mono, as a user would start it, and returns its exit code and
/// standard output.
/// </summary>
internal static class MonoRun
{
    internal static int Run(string exe, string arguments, string workingDirectory, out string output, string dataHome = null)
    {
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        if (dataHome != null) start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using (var process = Process.Start(start))
        {
            output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(60000)) throw new TimeoutException(exe + " did not exit.");
            return process.ExitCode;
        }
    }
}
