/*
 * Tests the publication health used by the privileged reader, and inherits the slot write test
 * from ReaderSlotFolder. Two failures give a total and a consecutive count of 2, and the code and
 * message come from the latest failure. The snapshot uses camelCase keys with schemaVersion 1. A
 * success resets only the consecutive count.
 */
using Xunit;

/// <summary>
/// The privileged reader's copy of the slot publisher and its health.
/// </summary>
public class ReaderPublicationTests : ReaderSlotFolder
{
    [Fact]
    public void HealthCountsFailuresAndASuccessResetsTheRun()
    {
        var health = new ReaderPublicationHealth();
        health.Failed(new ReaderSlotIOException(32, "busy"), 1.0);
        health.Failed(new ReaderSlotIOException(5, "denied"), 2.0);
        var failing = Published(health.Snapshot());
        Assert.Equal(1, failing["schemaVersion"]);
        Assert.Equal(2, failing["failedPublications"]);
        Assert.Equal(2, failing["consecutiveFailures"]);
        Assert.Equal(5, failing["lastFailureWin32Code"]);
        Assert.Equal("denied", failing["lastFailureError"]);
        // The total stays at 2 after the success; only consecutiveFailures goes back to 0.
        health.Succeeded(2.5, 3.0);
        var recovered = Published(health.Snapshot());
        Assert.Equal(2, recovered["failedPublications"]);
        Assert.Equal(0, recovered["consecutiveFailures"]);
    }
}
