/*
 * Runs the built gpu_reader.exe under Mono with a temporary working folder and checks its exit
 * codes and output. One test parses the JSON printed by the read-only self-test. Another checks
 * that two arguments give exit code 2. The last passes six arguments and points XDG_DATA_HOME at
 * the temporary folder. It expects exit code 5 and no gpu-sensor.json in the state folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Runs the built gpu_reader.exe under Mono from a folder other than its own.
/// </summary>
public class GpuReaderProgramTests : IDisposable
{
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gpu_reader.exe");
    private readonly string folder = Path.Combine(Path.GetTempPath(), "gpu-reader-" + Guid.NewGuid().ToString("N"));

    public GpuReaderProgramTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    [Fact]
    public void SelfTestPrintsItsReadOnlyProbe()
    {
        string output;
        Assert.Equal(0, MonoRun.Run(Exe, "--read-only-self-test", folder, out output));
        var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output);
        // The self-test must report read-only mode and a denied probe, with only the GPU group
        // enabled.
        Assert.Equal(true, result["read_only"]);
        Assert.Equal(true, result["denied_probe"]);
        Assert.Equal(true, result["gpu_enabled"]);
        Assert.Equal(false, result["cpu_enabled"]);
        Assert.Equal(false, result["motherboard_enabled"]);
    }

    [Fact]
    public void WrongArgumentCountExitsTwo()
    {
        string output;
        Assert.Equal(2, MonoRun.Run(Exe, "one two", folder, out output));
    }

    [Fact]
    public void RefusedOwnerExitsFiveWithoutWritingTheSlot()
    {
        // The data root is the one the worker expects for this user, so the refusal comes from
        // the owner identity checks.
        string data = Path.Combine(folder, "MonitorPC", "Data"), state = Path.Combine(data, "state"), output;
        Directory.CreateDirectory(state);
        // The paths are quoted because MonoRun passes every argument as one command-line string,
        // and the temporary folder may contain spaces.
        string arguments = string.Join(" ", new[] { "\"" + folder + "\"", "1", "0", Guid.NewGuid().ToString(), "\"" + data + "\"", Guid.NewGuid().ToString() });
        // The last argument sets XDG_DATA_HOME to the temporary folder, which makes
        // folder/MonitorPC/Data the data root the worker expects.
        Assert.Equal(5, MonoRun.Run(Exe, arguments, folder, out output, folder));
        // Exit code 5 alone is not enough: the slot file must also be absent from the state
        // folder.
        Assert.False(File.Exists(Path.Combine(state, "gpu-sensor.json")));
    }
}
