using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The slot publisher stands in src/ReaderSupport and again in src/GpuReader; this file is compiled into the
/// tests of each copy, which runs through the kernel32 stand-in.
/// </summary>
public abstract class ReaderSlotFolder : IDisposable
{
    protected readonly string folder = Path.Combine(Path.GetTempPath(), "reader-slot-" + Guid.NewGuid().ToString("N"));

    protected ReaderSlotFolder() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    /// <summary>
    /// A health snapshot as the published JSON carries it.
    /// </summary>
    protected static Dictionary<string, object> Published(object snapshot)
    {
        var json = new JavaScriptSerializer();
        return json.Deserialize<Dictionary<string, object>>(json.Serialize(snapshot));
    }

    [Fact]
    public void WriteCreatesThenReplacesTheSlot()
    {
        string slot = Path.Combine(folder, "slot.json");
        ReaderSlotPublisher.Write(slot, Encoding.UTF8.GetBytes("first"));
        Assert.Equal("first", File.ReadAllText(slot));
        ReaderSlotPublisher.Write(slot, Encoding.UTF8.GetBytes("second"));
        Assert.Equal("second", File.ReadAllText(slot));
        Assert.Equal(new[] { slot }, Directory.GetFiles(folder));
    }
}
