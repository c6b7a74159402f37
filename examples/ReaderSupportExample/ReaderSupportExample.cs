using System;
using System.Diagnostics;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Does the privileged reader's part around MonitorPaths.Standby: the standby record is published
/// through ReaderSlotPublisher, and the publication health is printed once the activation arrives.
/// </summary>
internal static class ReaderSupportExample
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    private static int Main(string[] args)
    {
        // Expected arguments are: state folder, owner PID, nonce.
        var started = Stopwatch.StartNew();
        var health = new ReaderPublicationHealth();
        try
        {
            MonitorPaths.Standby(args[2], int.Parse(args[1]), args[0], (path, value) =>
            {
                // No sensor is sampled, so a success records no physical sample time.
                try { ReaderSlotPublisher.Write(path, Encoding.UTF8.GetBytes(Json.Serialize(value))); health.Succeeded(null, started.Elapsed.TotalSeconds); }
                catch (ReaderSlotIOException ex) { health.Failed(ex, started.Elapsed.TotalSeconds); throw; }
            });
            Console.WriteLine(Json.Serialize(health.Snapshot()));
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
    }
}
