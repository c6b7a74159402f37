/*
 * Checks ReadOnlyGpuSettings through its public calls. Writes or removals of control/mode and
 * control/value keys throw and are not counted. Any other write or removal is counted, and its key
 * is kept, cut to a bounded length. Reads answer "0" for a control mode key and otherwise return
 * the caller's default.
 */
using System;
using Xunit;

public class ReadOnlyGpuSettingsTests
{
    [Theory]
    [InlineData("/gpu-nvidia/0/control/mode")]
    [InlineData("/gpu-nvidia/0/control/value")]
    public void ControlWritesAndRemovalsThrow(string key)
    {
        var settings = new ReadOnlyGpuSettings();
        Assert.Throws<InvalidOperationException>(() => settings.SetValue(key, "1"));
        Assert.Throws<InvalidOperationException>(() => settings.Remove(key));
        // Refused control keys do not increase the discarded-write count.
        Assert.Equal(0, settings.DiscardedMetadataWrites);
    }

    [Fact]
    public void OtherWritesAreCountedAndTheLastKeyIsCut()
    {
        var settings = new ReadOnlyGpuSettings();
        settings.SetValue("/gpu-nvidia/0/name", "x");
        // A Remove counts as a discarded write just as a SetValue does, so two calls give a count
        // of 2.
        settings.Remove("/" + new string('k', 200));
        Assert.Equal(2, settings.DiscardedMetadataWrites);
        // The key is 201 characters, a slash and 200 k's, and is kept as its first 180.
        Assert.Equal("/" + new string('k', 179), settings.LastDiscardedKey);
    }

    [Fact]
    public void ReadsGiveControlModeZeroAndOtherwiseTheDefault()
    {
        var settings = new ReadOnlyGpuSettings();
        // The control mode reads "0" even though the caller's default is "2".
        Assert.Equal("0", settings.GetValue("/gpu-amd/1/control/mode", "2"));
        Assert.Equal("fallback", settings.GetValue("/gpu-amd/1/control/value", "fallback"));
    }
}
