/*
 * Runs a GPU-only sensor reader tied to one launching process. Main passes its six arguments to
 * Owner, which checks the caller's identity, user, command line and the local lifecycle endpoint's
 * answer before any sensor is read. Main then takes a per-user mutex, publishes an owner record,
 * opens a GPU-only Computer and, about every two seconds, writes a JSON snapshot of GPU sensors
 * into the state folder through ReaderSlotPublisher. CheckReadOnly runs before and after each
 * hardware update and at shutdown. A failed run publishes an invalid record and exits with 5.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using LibreHardwareMonitor.Hardware;
using System.Web.Script.Serialization;

internal class GpuEvidenceReader
{
    /// <summary>
    /// Shared by Publish, Lifecycle and the self-test; it limits JSON to 524,288 characters in both
    /// directions.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 512 * 1024 };

    [DllImport("kernel32.dll")] private static extern uint SetErrorMode(uint mode);

    /// <summary>
    /// Unix time in seconds as a double with millisecond precision; every recorded_at, sampled_at
    /// and valid_until value comes from here.
    /// </summary>
    private static double Epoch() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0; }

    /// <summary>
    /// Null becomes an empty string, so sensor and hardware names need no null checks; a
    /// 200-character string with n = 160 keeps its first 160 characters.
    /// </summary>
    private static string Clip(string s, int n = 160) { if (s == null) s = ""; return s.Length <= n ? s : s.Substring(0, n); }

    /// <summary>
    /// Walks from the absolute path up to the root and rejects any existing level that is a reparse
    /// point, so a link anywhere above the target fails the call; levels that do not exist are
    /// skipped.
    /// </summary>
    private static void NoLinks(string path)
    {
        for (var item = new DirectoryInfo(Path.GetFullPath(path)); item != null; item = item.Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Directory link rejected.");
    }

    /// <summary>
    /// Only the GPU group is enabled, and the settings store refuses control writes; the loop later
    /// throws if any non-GPU device still appears.
    /// </summary>
    private static Computer NewComputer()
    {
        var c = new Computer(new ReadOnlyGpuSettings());
        c.IsGpuEnabled = true;
        c.IsCpuEnabled = false;
        c.IsMotherboardEnabled = false;
        c.IsStorageEnabled = false;
        c.IsPsuEnabled = false;
        c.IsMemoryEnabled = false;
        c.IsControllerEnabled = false;
        c.IsNetworkEnabled = false;
        c.IsBatteryEnabled = false;
        c.IsPowerMonitorEnabled = false;
        return c;
    }
    /// <summary>
    /// Depth-first with each parent before its sub-hardware, so callers see nested devices as one
    /// flat sequence.
    /// </summary>
    private static IEnumerable<IHardware> Flatten(IHardware h)
    {
        yield return h;
        foreach (var c in h.SubHardware)
            foreach (var d in Flatten(c)) yield return d;
    }

    /// <summary>
    /// Covers every sensor of every device, including sub-hardware; one control in any mode other
    /// than Undefined throws.
    /// </summary>
    private static void CheckReadOnly(Computer c)
    {
        foreach (var h in c.Hardware.SelectMany(Flatten))
            foreach (var s in h.Sensors)
                if (s.Control != null && s.Control.ControlMode != ControlMode.Undefined)
                    throw new InvalidOperationException("GPU control mode must remain Undefined.");
    }

    /// <summary>
    /// Matches on the enum's name; a name not listed gives "unknown", which the loop counts in
    /// fields_unknown_unit.
    /// </summary>
    private static string Unit(SensorType kind)
    {
        switch (kind.ToString())
        {
            case "Temperature": return "°C";
            case "Voltage": return "V";
            case "Fan": return "RPM";
            case "Power": return "W";
            case "Load": case "Control": case "Level": return "%";
            case "Clock": return "MHz";
            case "Data": return "GiB";
            case "SmallData": return "MiB";
            case "Throughput": return "B/s";
            case "Current": return "A";
            case "Factor": return "1";
            case "Frequency": return "Hz";
            default: return "unknown";
        }
    }

    /// <summary>
    /// The state folder chain is checked for links again on every publication, not only at startup.
    /// </summary>
    private static void Publish(string state, string slot, object value)
    {
        NoLinks(state);
        ReaderSlotPublisher.Write(
            Path.Combine(state, slot),
            Encoding.UTF8.GetBytes(Json.Serialize(value))
        );
    }

    /// <summary>
    /// Clearing the proxy sends the request straight to the local endpoint; both timeouts are 3 s,
    /// and a WebException is left to Owner's retry loop.
    /// </summary>
    private static Dictionary<string, object> Lifecycle()
    {
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8767/api/lifecycle");
        request.Timeout = 3000;
        request.ReadWriteTimeout = 3000;
        request.Proxy = null;
        using (var response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
            return Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
    }

    /// <summary>
    /// Throws unless every check passes: execution parses as a GUID, code and data contain no
    /// links, data resolves to the expected folder under local application data, and this process
    /// runs from the vendor path under code. Returns the owner process for Main to watch.
    /// </summary>
    private static Process Owner(string code, string pidText, string bornText, string execution, string data)
    {
        Guid.Parse(execution);
        NoLinks(code);
        NoLinks(data);
        var expectedData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MonitorPC", "Data");
        if (!string.Equals(Path.GetFullPath(data), expectedData, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("GPU worker data root differs.");
        var image = Path.Combine(code, "vendor", "LibreHardwareMonitor-0.9.6", "gpu_reader.exe");
        if (!string.Equals(Process.GetCurrentProcess().MainModule.FileName, image, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("GPU worker image differs.");

        int ownerPid = int.Parse(pidText);
        var owner = Process.GetProcessById(ownerPid);
        // bornText must be the owner's start time as a UTC file time, the same form Main compares
        // on each pass, so a reused pid with another start time is rejected.
        if (owner.HasExited ||
            owner.StartTime.ToUniversalTime().ToFileTimeUtc() != long.Parse(bornText) ||
            owner.SessionId != Process.GetCurrentProcess().SessionId ||
            !string.Equals(owner.MainModule.FileName, Path.Combine(code, "runtime", "python", "pythonw.exe"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("GPU worker owner identity differs.");

        // WMI supplies the owner's SID and command line; a nonzero ReturnValue or a SID other than
        // the current user's rejects the owner.
        using (var process = new ManagementObject("Win32_Process.Handle='" + ownerPid + "'"))
        {
            var result = process.InvokeMethod("GetOwnerSid", null, null);
            if (Convert.ToUInt32(result["ReturnValue"]) != 0 ||
                Convert.ToString(result["Sid"]) != WindowsIdentity.GetCurrent().User.Value)
                throw new InvalidOperationException("GPU worker SID differs.");
            var command = Convert.ToString(process["CommandLine"]);
            if (command.IndexOf(Path.Combine(code, "monitor.py"), StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("GPU worker collector command differs.");
        }

        Dictionary<string, object> lifecycle = null;
        // Up to four tries with 200 ms pauses between them; only WebException is retried, and the
        // fourth one propagates.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                lifecycle = Lifecycle();
                break;
            }
            catch (WebException)
            {
                if (attempt == 3) throw;
                Thread.Sleep(200);
            }
        }
        // pid, execution_id and data_root must equal the arguments; data_root is compared as an
        // exact string, not as a resolved path.
        if (Convert.ToInt32(lifecycle["pid"]) != ownerPid ||
            Convert.ToString(lifecycle["execution_id"]) != execution ||
            Convert.ToString(lifecycle["data_root"]) != data)
            throw new InvalidOperationException("GPU worker execution differs.");
        return owner;
    }

    private static int Main(string[] args)
    {
        // Sets the process error mode before any other work.
        SetErrorMode(0x8003);
        // Prints one JSON line and exits with 0 without opening hardware; read_only is true only
        // when the mode write was refused, the mode still reads "0", CPU and motherboard are off
        // and the GPU is on.
        if (args.Length == 1 && args[0] == "--read-only-self-test")
        {
            var probeSettings = new ReadOnlyGpuSettings();
            bool tuneDenied = false;
            try { probeSettings.SetValue("/gpu/control/mode", "2"); }
            catch (InvalidOperationException) { tuneDenied = true; }
            var probe = NewComputer();
            Console.WriteLine(Json.Serialize(new
            {
                read_only = tuneDenied && probeSettings.GetValue("/gpu/control/mode", "2") == "0" &&
                    !probe.IsCpuEnabled && !probe.IsMotherboardEnabled
                    ? probe.IsGpuEnabled : false,
                writes = false,
                denied_probe = tuneDenied,
                control_modes = "Undefined",
                reason = "NONE",
                cpu_enabled = probe.IsCpuEnabled,
                motherboard_enabled = probe.IsMotherboardEnabled,
                gpu_enabled = probe.IsGpuEnabled
            }));
            return 0;
        }
        // Exit codes: 2 for a wrong argument count, 4 when another reader holds the mutex, 5 after
        // an exception, 0 when the loop ends.
        if (args.Length != 6) return 2;

        Process owner = null;
        Computer c = null;
        Mutex single = null;
        bool owned = false;
        string state = null;
        int pid = 0;
        long born = 0;
        string execution = null;
        string runId = null;
        try
        {
                owner = Owner(args[0], args[1], args[2], args[3], args[4]);
                pid = owner.Id;
                born = owner.StartTime.ToUniversalTime().ToFileTimeUtc();
                execution = args[3];
                // Parsing and then formatting turns the run id into lowercase hyphenated form,
                // which is the form the stop file must hold.
                runId = Guid.Parse(args[5]).ToString();
                state = Path.Combine(args[4], "state");
                NoLinks(state);
                // Allows one reader per user, because the name includes the user's SID; WaitOne(0)
                // does not block, and an abandoned mutex still counts as taken.
                single = new Mutex(false, "Local\\MonitorPCGpuEvidence_" + WindowsIdentity.GetCurrent().User.Value);
                try { owned = single.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) return 4;

                var self = Process.GetCurrentProcess();
                var selfStart = self.StartTime.ToUniversalTime().ToFileTimeUtc();
                // Written once, before the hardware opens, and links this reader's pid and start
                // time to the dashboard's.
                Publish(state, "gpu-reader-owner.json", new
                {
                    schema = 1, reader_pid = self.Id, reader_started_at = selfStart,
                    dashboard_pid = pid, dashboard_started_at = born, execution_id = execution,
                    run_id = runId, recorded_at = Epoch(), invalidated_at = "NONE"
                });

                // Records the outcomes of earlier gpu-sensor.json writes for later payloads to
                // report.
                var publisherHealth = new ReaderPublicationHealth();
                c = NewComputer();
                c.Open();
                CheckReadOnly(c);

                // Each pass first refreshes the owner, so its exit or a changed start time (a
                // reused pid) ends the loop.
                while (true)
                {
                    owner.Refresh();
                    if (owner.HasExited) break;
                    if (owner.StartTime.ToUniversalTime().ToFileTimeUtc() != born) break;
                    var stop = Path.Combine(state, "gpu-sensor-stop");
                    // Only a file under 80 bytes whose trimmed text equals runId stops this run; a
                    // stop file naming another run is ignored.
                    if (File.Exists(stop) && new FileInfo(stop).Length < 80 && File.ReadAllText(stop).Trim() == runId)
                        break;

                    var recordedAt = Epoch();
                    var exported = new List<Dictionary<string, object>>();
                    var erroredHardware = new List<string>();

                    int seen = 0;
                    int missing = 0;
                    int unknownUnit = 0;
                        double? maxTemperature = null;
                        foreach (var hardware in c.Hardware.SelectMany(Flatten))
                        {
                            // A device whose type name lacks the "Gpu" prefix throws, and the run
                            // ends through the catch block with an invalid record.
                            if (!hardware.HardwareType.ToString().StartsWith("Gpu", StringComparison.Ordinal))
                                throw new InvalidOperationException("Non-GPU hardware in evidence worker.");
                            CheckReadOnly(c);
                            // A device whose update throws is skipped for this pass; at most eight
                            // such entries are kept, each clipped to 160 characters.
                            try { hardware.Update(); }
                            catch (Exception ex)
                            {
                                if (erroredHardware.Count < 8)
                                    erroredHardware.Add(Clip(hardware.Name + ": " + ex.GetType().Name, 160));
                                continue;
                            }
                            CheckReadOnly(c);
                            var sampled = Epoch();
                            foreach (var sensor in hardware.Sensors)
                            {
                                sensor.ValuesTimeWindow = TimeSpan.Zero;
                                seen++;
                                var unit = Unit(sensor.SensorType);
                                // Null, NaN and infinite readings count as missing and are
                                // exported with a null value and available set to false.
                                var value = sensor.Value.HasValue ? (double?)sensor.Value.Value : null;
                                var available = value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);
                                if (!available) missing++;
                                if (unit == "unknown") unknownUnit++;
                                // Only temperatures above 0 and at most 150 whose names lack
                                // "distance" count: readings of 65, 0 and 160 give 65, and the
                                // value stays null when none qualify.
                                if (available && sensor.SensorType.ToString() == "Temperature" && value.Value > 0 && value.Value <= 150 &&
                                    sensor.Name.IndexOf("distance", StringComparison.OrdinalIgnoreCase) < 0)
                                    maxTemperature = maxTemperature.HasValue ? Math.Max(maxTemperature.Value, value.Value) : value;
                                // Export stops at 256 entries while seen keeps counting, so
                                // truncated turns true once more than 256 sensors were seen.
                                if (exported.Count < 256)
                                    exported.Add(new Dictionary<string, object>
                                    {
                                        {"identifier", Clip(sensor.Identifier.ToString(), 180)},
                                        {"name", Clip(sensor.Name, 160)},
                                        {"hardware", Clip(hardware.Name, 160)},
                                        {"group", "GPU"},
                                        {"kind", sensor.SensorType.ToString()},
                                        {"unit", unit},
                                        {"value", available ? (double?)Math.Round(value.Value, 6) : null},
                                        {"sampled_at", sampled},
                                        {"available", available}
                                    });
                            }
                        }

                        // Valid for three 2 s passes, so a slow pass does not leave it expired.
                        var evidence = new
                        {
                            available = exported.Count > 0, valid_until = Epoch() + 6.0,
                            source = "LibreHardwareMonitor0.9.6 / isolated ordinary GPU evidence worker",
                            sensors = exported, max_over_c_observed = maxTemperature,
                            sensors_seen = seen, sensors_exported = exported.Count, max_sensors = 256,
                            truncated = seen > 256, fields_missing = missing, fields_unknown_unit = unknownUnit,
                            errors = erroredHardware
                        };
                    var publicationAt = Epoch();
                        // The health snapshot is taken before this payload is written, so it
                        // describes earlier attempts only.
                        var payload = new
                        {
                            schema = 1, pid = self.Id, process_started_at = selfStart, expected_dashboard_pid = pid,
                            expected_process_started_at = born, execution_id = execution, code_label = runId,
                            recorded_at = publicationAt,
                            contract = "gpu-read-only-isolation-v1", contract_version = 2, worker_isolated = true,
                            owner_filter = "NONE",
                            evidence = evidence,
                            publication_health = publisherHealth.Snapshot(),
                            purpose = "GPU observation only. No CPU/fan/GPU performance writes. Intel GPU temperatures are not exposed by this GPU-only LHM route."
                        };
                    // Only ReaderSlotIOException is recorded, and the loop goes on; a link
                    // rejection raises InvalidDataException and ends the run.
                    try
                        {
                            Publish(state, "gpu-sensor.json", payload);
                            publisherHealth.Succeeded(publicationAt, Epoch());
                        }
                        catch (ReaderSlotIOException ex) { publisherHealth.Failed(ex, Epoch()); }
                    // Sleeps whatever remains of 2 s since recordedAt, at least 100 ms: a 700 ms
                    // pass sleeps 1300 ms, and a 2500 ms pass sleeps 100 ms.
                    Thread.Sleep((int)Math.Max(100.0, 2000.0 - (Epoch() - recordedAt) * 1000.0));
                }
                return 0;
        }
        catch (Exception ex)
        {
            // Only an instance that holds the mutex and knows the state folder writes the invalid
            // record, so an instance that failed earlier leaves the running reader's slot alone;
            // an error here is swallowed and 5 is still returned.
            if (owned && state != null)
            {
                try
                {
                    Publish(state, "gpu-sensor.json", new
                    {
                        schema = 1, dashboard_pid = pid, dashboard_started_at = born,
                        execution_id = execution, code_label = runId, reader_pid = Process.GetCurrentProcess().Id,
                        reader_started_at = Process.GetCurrentProcess().StartTime.ToUniversalTime().ToFileTimeUtc(),
                        recorded_at = Epoch(), invalid = true, reason = "NONE",
                        error = Clip(ex.GetType().Name + ": " + ex.Message, 320),
                        writes = new { enabled = false, targets = new object[0] }
                    });
                }
                catch { }
            }
            return 5;
        }
        finally
        {
            // Close runs even if a control mode is found set at shutdown, and cleanup continues.
            if (c != null) { try { try { CheckReadOnly(c); } finally { c.Close(); } } catch { } }
            // Released only when owned, since ReleaseMutex throws for a mutex this thread does not
            // hold.
            if (owned) single.ReleaseMutex();
            if (single != null) single.Dispose();
            if (owner != null) owner.Dispose();
        }
    }
}
