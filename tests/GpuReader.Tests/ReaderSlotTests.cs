/*
 * Tests the slot publisher and publication health used by gpu_reader, and inherits the
 * create-then-replace test from ReaderSlotFolder. A symbolic link at the slot path is refused, and
 * the file it points to is left unchanged. A failed write reports its Win32 code and leaves no
 * extra file behind. The health counters keep a total and a consecutive failure count, and the
 * snapshot uses snake_case keys.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

/// <summary>
/// The worker's own copy of the slot publisher and its health.
/// </summary>
public class ReaderSlotTests : ReaderSlotFolder
{
    [Fact]
    public void LinkedSlotIsRefused()
    {
        string target = Path.Combine(folder, "elsewhere.json"), slot = Path.Combine(folder, "gpu-sensor.json");
        File.WriteAllText(target, "kept");
        // The link is made with ln -s, so the slot path exists as a link to target before Write
        // runs.
        using (var link = System.Diagnostics.Process.Start("ln", "-s \"" + target + "\" \"" + slot + "\"")) link.WaitForExit();
        Assert.Throws<InvalidDataException>(() => ReaderSlotPublisher.Write(slot, Encoding.UTF8.GetBytes("new")));
        Assert.Equal("kept", File.ReadAllText(target));
    }

    [Fact]
    public void FailedPublishCarriesTheWin32CodeAndLeavesNoStaging()
    {
        string slot = Path.Combine(folder, "gpu-sensor.json");
        // A directory at the slot path makes the publish fail.
        Directory.CreateDirectory(slot);
        var failure = Assert.Throws<ReaderSlotIOException>(() => ReaderSlotPublisher.Write(slot, Encoding.UTF8.GetBytes("x")));
        // Code 5 is expected here.
        Assert.Equal(5, failure.Win32Code);
        // GetFiles lists no files, so no staging file survived the failure; the slot directory
        // itself is not a file.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void HealthCountsFailuresAndASuccessResetsTheRun()
    {
        var health = new ReaderPublicationHealth();
        health.Failed(new ReaderSlotIOException(32, "busy"), 1.0);
        health.Failed(new ReaderSlotIOException(5, new string('e', 300)), 2.0);
        var failing = Published(health.Snapshot());
        Assert.Equal(2, failing["failures"]);
        Assert.Equal(2, failing["consecutive_failures"]);
        Assert.Equal(5, failing["last_error_code"]);
        // The 300-character message is kept as its first 240 characters.
        Assert.Equal(new string('e', 240), failing["last_error"]);
        // One success sets consecutive failures back to 0 while the total of 2 stays.
        health.Succeeded(2.5, 3.0);
        var recovered = Published(health.Snapshot());
        Assert.Equal(2, recovered["failures"]);
        Assert.Equal(0, recovered["consecutive_failures"]);
    }
}
