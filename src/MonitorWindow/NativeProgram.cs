/*
 * Runs the monitor window as a single instance per Windows user, or passes a command to the
 * instance already running. Main first checks for the "--command" form, which sends one line over
 * a per-user named pipe and prints the reply. Otherwise it tries to take a named mutex. If another
 * process holds it, Main asks that process to show its window and exits. The remaining helpers
 * wrap JSON handling and HTTP calls to a local API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
internal static class NativeProgram {
    internal const string Api = "http://127.0.0.1:8767";
    /// <summary>
    /// The trailing separator is trimmed so GetParent moves up one folder; for example, a base
    /// directory of C:\App\bin\ gives C:\App.
    /// </summary>
    internal static readonly string Root = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName;
    internal static readonly PresentationLocale Locale = new PresentationLocale(Root);
    internal static readonly string Sid = WindowsIdentity.GetCurrent().User.Value;
    /// <summary>
    /// The user's SID is part of both the pipe name and the mutex name, so each user gets a
    /// separate instance.
    /// </summary>
    internal static readonly string PipeName = "MonitorPC_Window_" + Sid;
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 10000000 };
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] internal static extern bool DestroyIcon(IntPtr icon);
    internal static string Encode(object value) { return Json.Serialize(value); }
    internal static Dictionary<string, object> Decode(string text) { return Json.Deserialize<Dictionary<string, object>>(text); }
    /// <summary>
    /// Returns null when the dictionary is null or the key is missing; Number turns that null into
    /// 0.
    /// </summary>
    internal static object Get(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) ? v : null; }
    internal static string Text(Dictionary<string, object> d, string key) { return Convert.ToString(Get(d, key)); }
    internal static int Number(Dictionary<string, object> d, string key) { return Convert.ToInt32(Get(d, key) ?? 0); }
    internal static string Request(string path, object data = null) {
        var r = (HttpWebRequest)WebRequest.Create(Api + path); r.Proxy = null; r.Timeout = 8000; r.ReadWriteTimeout = 8000;
        // Passing data makes the request a POST with a JSON body and the custom header; with no
        // data it stays a GET.
        if (data != null) { r.Method = "POST"; r.ContentType = "application/json"; r.Headers["X-PC-Monitor"] = "1"; var bytes = Encoding.UTF8.GetBytes(Encode(data)); r.ContentLength = bytes.Length; using (var stream = r.GetRequestStream()) stream.Write(bytes, 0, bytes.Length); }
        using (var response = r.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
    }
    internal static string Command(string command) {
        // The writer uses leaveOpen, so the pipe stays open for reading the one-line reply.
        // Connect throws if no instance answers within 3 seconds.
        using (var p = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut)) { p.Connect(3000); using (var w = new StreamWriter(p, Encoding.UTF8, 1024, true) { AutoFlush = true }) w.WriteLine(command); using (var r = new StreamReader(p, Encoding.UTF8)) return r.ReadLine(); }
    }
    /// <summary>
    /// UTF8Encoding(false) writes no byte-order mark, so callers reading stdout get plain JSON.
    /// </summary>
    private static void WriteCommand(string text, bool error = false) { using (var w = new StreamWriter(error ? Console.OpenStandardError() : Console.OpenStandardOutput(), new UTF8Encoding(false))) w.WriteLine(text); }
    [STAThread]
    private static void Main(string[] args) {
        try {
            if (args.Length == 2 && args[0] == "--command") { WriteCommand(Command(args[1])); return; }
            bool created; using (var mutex = new Mutex(true, @"Local\" + PipeName, out created)) {
                if (!created) { Command(Array.IndexOf(args, "--background") >= 0 ? "show-background" : "show"); return; }
                try { SetProcessDPIAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MonitorWindow(Array.IndexOf(args, "--background") >= 0, Array.IndexOf(args, "--start-hidden") >= 0, Array.IndexOf(args, "--qa") >= 0)); }
                finally { mutex.ReleaseMutex(); }
            }
        } catch (Exception ex) { if (args.Length == 2 && args[0] == "--command") { WriteCommand(Encode(new { error = ex.Message }), true); Environment.ExitCode = 1; } else MessageBox.Show(Locale.T("Não foi possível abrir a janela do monitor.") + "\n" + ex.Message, "ThermoSafeguard", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
