using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The privileged reader's slot publisher and its health, through the kernel32 stand-in.
/// </summary>
public class ReaderPublicationTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "reader-slot-" + Guid.NewGuid().ToString("N"));

    public ReaderPublicationTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    [Fact]
    public void WriteCreatesThenReplacesTheSlot()
    {
        string slot = Path.Combine(folder, "reader.json");
        ReaderSlotPublisher.Write(slot, Encoding.UTF8.GetBytes("first"));
        Assert.Equal("first", File.ReadAllText(slot));
        ReaderSlotPublisher.Write(slot, Encoding.UTF8.GetBytes("second"));
        Assert.Equal("second", File.ReadAllText(slot));
        Assert.Equal(new[] { slot }, Directory.GetFiles(folder));
    }

    [Fact]
    public void HealthCountsFailuresAndASuccessResetsTheRun()
    {
        var health = new ReaderPublicationHealth();
        health.Failed(new ReaderSlotIOException(32, "busy"), 1.0);
        health.Failed(new ReaderSlotIOException(5, "denied"), 2.0);
        var failing = Snapshot(health);
        Assert.Equal(1, failing["schemaVersion"]);
        Assert.Equal(2, failing["failedPublications"]);
        Assert.Equal(2, failing["consecutiveFailures"]);
        Assert.Equal(5, failing["lastFailureWin32Code"]);
        Assert.Equal("denied", failing["lastFailureError"]);
        health.Succeeded(2.5, 3.0);
        var recovered = Snapshot(health);
        Assert.Equal(2, recovered["failedPublications"]);
        Assert.Equal(0, recovered["consecutiveFailures"]);
    }

    private static Dictionary<string, object> Snapshot(ReaderPublicationHealth health)
    {
        var json = new JavaScriptSerializer();
        return json.Deserialize<Dictionary<string, object>>(json.Serialize(health.Snapshot()));
    }
}
