/*
 * Starts the bundled windowless Python on launcher.py and reports any startup failure in an error
 * box. The runtime is taken from beside the executable if present, otherwise from an app
 * subfolder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class EditableLauncher {
    [STAThread]
    private static void Main(string[] args) {
        try {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            if (!File.Exists(Path.Combine(baseDir, "runtime", "python", "pythonw.exe"))) {
                // The app folder is not checked before use, so a missing interpreter there
                // surfaces as an exception from Process.Start.
                baseDir = Path.Combine(baseDir, "app");
            }
            // Only --tray, found at any position, is passed on; -B stops bytecode writing.
            var startInfo = new ProcessStartInfo(
                Path.Combine(baseDir, "runtime", "python", "pythonw.exe"),
                "-B -X utf8 \"" + Path.Combine(baseDir, "launcher.py") + "\"" + (Array.IndexOf(args, "--tray") >= 0 ? " --tray" : "")) {
                WorkingDirectory = baseDir,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The launcher exits without waiting for the child.
            Process.Start(startInfo);
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "ThermoSafeguard", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
