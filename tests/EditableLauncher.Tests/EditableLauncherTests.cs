/*
 * Runs the built EditableLauncher.exe under Mono against a layout each test builds, then reads the
 * JSON record found in the application folder after the launch. Each test gets its own temporary
 * folder holding a copy of the exe. PlaceApplication puts the runtime and launcher.py either
 * beside the exe or in an app subfolder. Start launches from the temporary root and waits for the
 * record, which shows the working directory and arguments the launcher used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Starts the built EditableLauncher.exe under Mono in a layout made here, with the Python runtime
/// and launcher stand-ins the build put beside it.
/// </summary>
public class EditableLauncherTests : IDisposable
{
    private static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The "N" GUID gives each test instance its own folder, so no layout or leftover record is
    /// shared between tests.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Only the exe is copied here; each test decides where the runtime and launcher.py go.
    /// </summary>
    public EditableLauncherTests() { Directory.CreateDirectory(folder); File.Copy(Path.Combine(Built, "EditableLauncher.exe"), Path.Combine(folder, "EditableLauncher.exe")); }

    public void Dispose() { Directory.Delete(folder, true); }

    private static void PlaceApplication(string target)
    {
        Directory.CreateDirectory(Path.Combine(target, "runtime", "python"));
        File.Copy(Path.Combine(Built, "runtime", "python", "pythonw.exe"), Path.Combine(target, "runtime", "python", "pythonw.exe"));
        File.Copy(Path.Combine(Built, "launcher.py"), Path.Combine(target, "launcher.py"));
    }

    /// <summary>
    /// Starts the launcher and waits for the stand-in's record of how it was started.
    /// </summary>
    private Dictionary<string, object> Start(string arguments, string application)
    {
        // The record is looked for in the application folder passed in, the one PlaceApplication
        // filled.
        string record = Path.Combine(application, "launcher-record.json"), output;
        // Removing the record first keeps an earlier Start in the same test from being read as
        // this launch's result.
        File.Delete(record);
        // The working directory is the temp root, not the exe folder, so the layout the launcher
        // picks cannot come from its current directory.
        Assert.Equal(0, MonoRun.Run(Path.Combine(folder, "EditableLauncher.exe"), arguments, Path.GetTempPath(), out output));
        // Polls at most 300 times at 100 ms, about 30 seconds, because the record may appear after
        // the launcher has exited; if it never does, ReadAllText below throws.
        for (int wait = 0; wait < 300 && !File.Exists(record); wait++) Thread.Sleep(100);
        Thread.Sleep(100);
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(record));
    }

    [Fact]
    public void RuntimeBesideTheExeStartsItsLauncherThereAndPassesTray()
    {
        PlaceApplication(folder);
        var tray = Start("--tray", folder);
        Assert.Equal(folder, tray["cwd"]);
        // The serializer returns JSON arrays as ArrayList, so it is turned into an array before
        // comparing.
        Assert.Equal(new object[] { "--tray" }, ((ArrayList)tray["args"]).ToArray());
        // A second launch with no arguments must pass an empty argument list.
        Assert.Empty((ArrayList)Start("", folder)["args"]);
    }

    [Fact]
    public void RuntimeOnlyUnderAppStartsTheAppLauncher()
    {
        string app = Path.Combine(folder, "app");
        PlaceApplication(app);
        Assert.Equal(app, Start("", app)["cwd"]);
    }
}
