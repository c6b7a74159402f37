/*
 * Checks MonitorPaths against a temporary state folder. Writer logs every path Standby publishes
 * and writes the value as JSON, and Record writes input files such as activate.json. Read must
 * reject a missing file and a file larger than its limit. Standby must reject a nonce that is not
 * a GUID before writing anything, end on a fresh activation that matches the nonce and owner, and
 * fail once the owner process has exited. ValidateOwner must reject when binding.json is absent
 * from MonitorPaths.Cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public class MonitorPathsTests : IDisposable
{
    private readonly string state = Path.Combine(Path.GetTempPath(), "reader-state-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> written = new List<string>();

    public MonitorPathsTests() { Directory.CreateDirectory(state); }

    public void Dispose() { Directory.Delete(state, true); }

    /// <summary>
    /// Unix time in seconds with millisecond precision, used for the activation's "at" field.
    /// </summary>
    private static double Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0; }

    private void Writer(string path, object value) { written.Add(path); File.WriteAllText(path, new JavaScriptSerializer().Serialize(value)); }

    private void Record(string name, object value) { File.WriteAllText(Path.Combine(state, name), new JavaScriptSerializer().Serialize(value)); }

    /// <summary>
    /// The pid of a process that has already exited.
    /// </summary>
    private static int ExitedPid()
    {
        // Starts the true command and waits for it to exit, so the returned pid belongs to a
        // process that has already ended.
        using (var process = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { process.WaitForExit(); return process.Id; }
    }

    [Fact]
    public void ReadRefusesAMissingOrOversizedFile()
    {
        string big = Path.Combine(state, "big.json");
        // The file is 32776 bytes, the 32768 x's plus the JSON wrapper, and Read must reject it as
        // too large.
        File.WriteAllText(big, "{\"a\":\"" + new string('x', 32768) + "\"}");
        Assert.Throws<IOException>(() => MonitorPaths.Read(Path.Combine(state, "missing.json")));
        Assert.Throws<IOException>(() => MonitorPaths.Read(big));
    }

    [Fact]
    public void StandbyRefusesANonceThatIsNotAGuid()
    {
        Assert.Throws<FormatException>(() => MonitorPaths.Standby("not-a-guid", Process.GetCurrentProcess().Id, state, Writer));
        // The nonce is rejected before anything is published.
        Assert.Empty(written);
    }

    [Fact]
    public void StandbyEndsOnAFreshMatchingActivation()
    {
        string nonce = Guid.NewGuid().ToString();
        int owner = Process.GetCurrentProcess().Id, gone = ExitedPid();
        // The nonce, owner pid and a current time match, and both previous pids belong to an
        // exited process.
        Record("activate.json", new { nonce = nonce, pid = owner, at = Now(), previous_owner_pid = gone, previous_reader_pid = gone });
        MonitorPaths.Standby(nonce, owner, state, Writer);
        // Exactly one write happens, reader-standby.json, before Standby returns.
        Assert.Equal(new[] { Path.Combine(state, "reader-standby.json") }, written);
        var standby = MonitorPaths.Read(written[0]);
        Assert.Equal(nonce, standby["nonce"]);
        Assert.Equal(owner, standby["owner_pid"]);
    }

    [Fact]
    public void StandbyThrowsWhenTheOwnerHasExited()
    {
        var failure = Assert.Throws<InvalidOperationException>(() => MonitorPaths.Standby(Guid.NewGuid().ToString(), ExitedPid(), state, Writer));
        Assert.Equal("Standby collector exited.", failure.Message);
    }

    [Fact]
    public void ValidateOwnerRefusesWithoutABindingBesideTheProgram()
    {
        // The test depends on no binding.json being present in MonitorPaths.Cache.
        Assert.False(File.Exists(Path.Combine(MonitorPaths.Cache, "binding.json")));
        var failure = Assert.Throws<IOException>(() => MonitorPaths.ValidateOwner(state, "1", state));
        Assert.Equal("Missing bounded identity.", failure.Message);
    }
}
