/*
 * Serves as the library's settings store: keys ending in /control/mode always read "0", and
 * setting or removing a control mode or value key throws. Other writes are only counted, and their
 * last key is kept, clipped to 180 characters.
 */
using System;
using LibreHardwareMonitor.Hardware;

internal sealed class ReadOnlyGpuSettings : ISettings
{
    public int DiscardedMetadataWrites;
    public bool Contains(string name) { return false; }

    public string GetValue(string name, string value)
    {
        if (name.EndsWith("/control/mode", StringComparison.Ordinal))
            return "0";
        return value;
    }

    private void DiscardMetadata(string name)
    {
        if (name.EndsWith("/control/mode", StringComparison.Ordinal) ||
            name.EndsWith("/control/value", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("GPU control settings are read-only: " + name);
        }
        // The counter stops at int.MaxValue instead of wrapping.
        if (DiscardedMetadataWrites < int.MaxValue) DiscardedMetadataWrites++;
        LastDiscardedKey = name.Length <= 180 ? name : name.Substring(0, 180);
    }

    public void SetValue(string name, string value) { DiscardMetadata(name); }
    public void Remove(string name) { DiscardMetadata(name); }
    public string LastDiscardedKey = "";
}
