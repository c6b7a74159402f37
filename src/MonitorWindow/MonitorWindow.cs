/*
 * Hosts a WebView2 window for a local collector backend that serves its page over HTTP on the
 * loopback address, and keeps a tray icon that outlives the visible window. The constructor reads
 * any saved placement, builds the tray menu, queues InitializeView on the UI thread and starts
 * Listen on a worker thread. InitializeView confirms the backend process through /api/lifecycle
 * before it navigates, and the first completed navigation runs ConfigureViewport, which sizes the
 * window from the page's CSS width. The named pipe takes one command line per connection and hands
 * it to Dispatch on the UI thread; QA-only commands there run capture routines that write PNG and
 * JSON evidence. A user close hides the window to the tray; it really closes only when allowExit
 * is set or Windows or Task Manager ends it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Controls are touched only on the UI thread: the pipe listener reaches Dispatch through Invoke,
/// and the backend watcher closes the form through BeginInvoke.
/// </summary>
internal sealed class MonitorWindow : Form {
  /// <summary>
  /// Set for background starts. The form then shows without taking focus, and ApplySavedPlacement
  /// passes !background as its activate flag.
  /// </summary>
  private readonly bool background;
  /// <summary>
  /// Used together with initialVisibility so that only the first SetVisibleCore call is forced to
  /// hidden. Later Show calls from Restore pass through unchanged.
  /// </summary>
  private readonly bool startHidden;
  /// <summary>
  /// Not readonly because the finish-qa command clears it for the rest of the session. It gates
  /// DevTools and every QA pipe command.
  /// </summary>
  private bool qa;
  private readonly WebView2 view = new WebView2();
  private readonly NotifyIcon tray = new NotifyIcon();
  private readonly ToolStripMenuItem exitItem = new ToolStripMenuItem(NativeProgram.Locale.T("Fechar"));
  private ToolStripMenuItem openItem;
  /// <summary>
  /// Holds a Portuguese key, not display text. ApplyLanguage translates it each time, so a language
  /// switch from the page also updates the tray tooltip.
  /// </summary>
  private string trayState = "coleta ativa";
  /// <summary>
  /// The source is a translation key and the detail is shown as given. Both are kept so
  /// ApplyLanguage can rebuild the feedback bar after a language change.
  /// </summary>
  private string feedbackSource = "";
  private string feedbackDetail = "";
  /// <summary>
  /// Cancelled first in Dispose. Listen and OnBackendExit check it so they stop looping, or skip
  /// closing, once the form is being torn down.
  /// </summary>
  private readonly CancellationTokenSource closing = new CancellationTokenSource();
  private readonly Label feedback = new Label();
  /// <summary>
  /// Set to the server instance Listen is currently waiting on, so Dispose can dispose that
  /// instance.
  /// </summary>
  private NamedPipeServerStream pipe;
  /// <summary>
  /// Together with ownerPid, ownerStart (start time in UTC ticks) and executionId, identifies the
  /// one backend run this window belongs to. StopOwned compares all of them again before it asks
  /// the backend to stop.
  /// </summary>
  private Process backend;
  private string executionId = "";
  private int ownerPid = 0;
  private long ownerStart = 0;
  /// <summary>
  /// Lets OnClosing pass a close through instead of hiding to the tray. StopOwned sets it, as do
  /// OnBackendExit and restart-presentation. Resize also ignores bounds changes once it is set.
  /// </summary>
  private bool allowExit = false;
  /// <summary>
  /// Re-entry guard for StopOwned. While it is set, reload-ui is refused and OnBackendExit leaves
  /// the close to StopOwned.
  /// </summary>
  private bool stopping = false;
  /// <summary>
  /// Becomes true on the first completed navigation and never goes back. Every PostWebMessage and
  /// script-driven QA command checks it first.
  /// </summary>
  private bool webReady = false;
  private bool initialVisibility = true;
  /// <summary>
  /// Set while HideToTray or Restore is running. It makes the Resize handler skip the bounds
  /// changes these methods cause, and it makes a nested call to either method return at once.
  /// </summary>
  private bool visibilityTransition = false;
  /// <summary>
  /// resumeState is the last state that was not minimized, and resumeBounds is the last
  /// Normal-state bounds. Restore uses them to bring the window back, and SavePlacement falls back
  /// on resumeBounds when the current bounds are tiny.
  /// </summary>
  private FormWindowState resumeState = FormWindowState.Normal;
  private Rectangle resumeBounds = Rectangle.Empty;
  private string lastCopy = "", lastError = "", panelTitle = "", copyStatus = "", preview = "";
  private bool panelPaused = false;
  private Icon ownIcon;
  /// <summary>
  /// A placement dictionary read from disk and accepted by PresentationPlacement.Valid.
  /// ApplySavedPlacement applies it once, after the viewport has been measured.
  /// </summary>
  private Dictionary<string, object> savedPlacement;
  /// <summary>
  /// viewportScale is device pixels per CSS pixel as measured by ConfigureViewport, and
  /// viewportChrome is outer size minus client size. Status divides by these to report the minimum
  /// client size in CSS pixels.
  /// </summary>
  private bool viewportConfigured = false;
  private double viewportScale = 1.0;
  private Size viewportChrome = Size.Empty;
  /// <summary>
  /// Prevents overlapping CaptureLayout runs. The id ties the captures.json manifest to the run
  /// that wrote it.
  /// </summary>
  private bool layoutCaptureInProgress = false;
  private string layoutCaptureId = "";
  [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr handle);
  [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr handle, int command);
  /// <summary>
  /// Background starts show the form without activating it, so the window does not take focus from
  /// the foreground application.
  /// </summary>
  protected override bool ShowWithoutActivation { get { return background; } }
  /// <summary>
  /// Swallows only the first request to become visible when started hidden. initialVisibility is
  /// cleared on that first call, so every later Show works normally.
  /// </summary>
  protected override void SetVisibleCore(bool value) {
    if (startHidden && initialVisibility) { initialVisibility = false; value = false; }
    base.SetVisibleCore(value);
  }

  /// <summary>
  /// Sets up the form and tray but does no network work: the backend check happens in
  /// InitializeView, which is posted to the message loop.
  /// </summary>
  internal MonitorWindow(bool bg, bool hidden, bool test) {
    background = bg; startHidden = hidden; qa = test; ReadPlacement();
    Text = "ThermoSafeguard";
    if (tray.ContextMenuStrip != null) { tray.ContextMenuStrip.RightToLeft = NativeProgram.Locale.RightToLeft ? RightToLeft.Yes : RightToLeft.No; }
    feedback.RightToLeft = NativeProgram.Locale.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
    // Starting size only. ConfigureViewport later replaces MinimumSize and ClientSize with values
    // scaled from the page's CSS pixels.
    Width = 1120; Height = 800; MinimumSize = new Size(720, 580);
    StartPosition = FormStartPosition.CenterScreen; WindowState = FormWindowState.Normal;
    BackColor = Color.FromArgb(12, 18, 31);
    ownIcon = MakeIcon(); Icon = ownIcon;
    // A height of zero keeps the feedback bar collapsed until SetFeedback gives it 65 pixels.
    feedback.Dock = DockStyle.Bottom; feedback.Height = 0;
    feedback.ForeColor = Color.FromArgb(210, 225, 240);
    feedback.BackColor = Color.FromArgb(25, 40, 58);
    feedback.Padding = new Padding(12, 8, 12, 8);
    Controls.Add(feedback);
    view.Dock = DockStyle.Fill; view.DefaultBackgroundColor = BackColor;
    Controls.Add(view);
    ContextMenuStrip menu = new ContextMenuStrip();
    openItem = new ToolStripMenuItem(NativeProgram.Locale.T("Abrir monitor"));
    // Both the Open menu item and a tray double-click restore the window with activation.
    openItem.Click += delegate { Restore(true); };
    menu.Items.Add(openItem);
    menu.Items.Add(new ToolStripSeparator());
    // Fechar runs the full backend shutdown in StopOwned rather than only closing the window.
    exitItem.Click += async delegate { await StopOwned(); };
    menu.Items.Add(exitItem);
    // ApplyLanguage runs after the menu is attached, so the menu direction and tooltip are set
    // before the icon becomes visible.
    tray.Icon = ownIcon; tray.ContextMenuStrip = menu; ApplyLanguage(); tray.Visible = true;
    tray.DoubleClick += delegate { Restore(true); };
    FormClosing += OnClosing;
    // Records user-driven state and bounds changes for later restores, skipping changes made
    // during hide/restore transitions or exit. A minimized window keeps the previous values. It
    // also tells the page whether it is on screen.
    Resize += delegate {
      if (visibilityTransition || allowExit) { return; }
      if (Visible && WindowState != FormWindowState.Minimized) { resumeState = WindowState; if (WindowState == FormWindowState.Normal) { resumeBounds = Bounds; } }
      SendVisibility();
    };
    // Reading Handle creates the native window now, so the BeginInvoke on the next line has a
    // handle to post to from inside the constructor.
    IntPtr windowHandle = Handle;
    // Runs InitializeView after the constructor returns, on the UI thread, so WebView2 setup
    // happens inside the message loop.
    BeginInvoke(new Action(async () => { await InitializeView(); }));
    // The pipe listener runs on a thread-pool thread for the form's whole lifetime.
    Task.Run(Listen);
  }

  /// <summary>
  /// Loads monitor.ico from the program root's window folder when present. Otherwise it draws a
  /// 32x32 dark tile with a light polyline.
  /// </summary>
  private static Icon MakeIcon() {
    string iconPath = Path.Combine(NativeProgram.Root, "window", "monitor.ico");
    if (File.Exists(iconPath)) { return new Icon(iconPath); }
    using (var bitmap = new Bitmap(32, 32)) using (Graphics graphics = Graphics.FromImage(bitmap)) {
      graphics.Clear(Color.FromArgb(16, 26, 42));
      using (var pen = new Pen(Color.FromArgb(121, 174, 253), 3)) {
        graphics.DrawLines(pen, new[] { new Point(3, 24), new Point(9, 24), new Point(13, 7), new Point(17, 25), new Point(22, 15), new Point(29, 15) });
      }
      // GetHicon returns an unmanaged icon handle. The clone of it is returned, and the raw handle
      // is released in finally through NativeProgram.DestroyIcon.
      IntPtr icon = bitmap.GetHicon();
      try { return (Icon)Icon.FromHandle(icon).Clone(); }
      finally { NativeProgram.DestroyIcon(icon); }
    }
  }

  /// <summary>
  /// Runs these steps in order: ping the backend, check the identity it reports against the live
  /// process, start the exit watcher, create WebView2 with a persistent profile, lock navigation to
  /// the local server, then navigate. Any throw skips the rest, so webReady stays false and the
  /// feedback bar shows the reason.
  /// </summary>
  private async Task InitializeView() {
    try {
      string ping = await Task.Run(() => NativeProgram.Request("/api/lifecycle", null));
      Dictionary<string, object> payload = NativeProgram.Decode(ping);
      // Rejects a server that reports a different application name or any window_protocol other
      // than 1, so the window never attaches to an unexpected server on the port.
      if (NativeProgram.Text(payload, "application") != "Monitor do PC" || NativeProgram.Number(payload, "window_protocol") != 1) { throw new InvalidOperationException(NativeProgram.Locale.T("Abra o atalho para iniciar a versão atual do coletor.")); }
      ownerPid = NativeProgram.Number(payload, "pid"); executionId = NativeProgram.Text(payload, "execution_id");
      // The pid must be positive and the execution id at least 20 characters, or the run is
      // treated as unidentified.
      if (ownerPid <= 0 || executionId.Length < 20) { throw new InvalidOperationException(NativeProgram.Locale.T("Execução do coletor não identificada.")); }
      // Captures the process start time so StopOwned can tell whether the pid was later reused by
      // another process.
      backend = Process.GetProcessById(ownerPid); ownerStart = backend.StartTime.ToUniversalTime().Ticks;
      // The owning process must be running python.exe or pythonw.exe, compared case-insensitively
      // on the path suffix.
      if (!backend.MainModule.FileName.EndsWith("\\pythonw.exe", StringComparison.OrdinalIgnoreCase) && !backend.MainModule.FileName.EndsWith("\\python.exe", StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException(NativeProgram.Locale.T("Processo coletor não confirmado.")); }
      // The exit watcher starts only after identity is confirmed, so a failed check never closes
      // the window by itself.
      Task.Run(OnBackendExit);
      // The browser profile lives under DataRoot/state/webview-profile, so cookies and storage
      // persist between runs.
      CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(MonitorPaths.DataRoot, "state", "webview-profile"), new CoreWebView2EnvironmentOptions("--disk-cache-size=33554432"));
      await view.EnsureCoreWebView2Async(env);
      // DevTools follow the QA flag. finish-qa turns them off again later.
      view.CoreWebView2.Settings.AreDevToolsEnabled = qa;
      view.CoreWebView2.Settings.IsStatusBarEnabled = false;
      // Any navigation to something other than the exact local origin is cancelled, including
      // links clicked inside the page.
      view.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) { if (!LocalSource(e.Uri)) { e.Cancel = true; } };
      // Marking the request handled without supplying a window swallows popups and target=_blank
      // links.
      view.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
      view.CoreWebView2.WebMessageReceived += OnMessage;
      // Fires on every navigation, reloads included. Visibility is re-sent each time, while
      // ConfigureViewport returns early after its first run.
      view.CoreWebView2.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
        webReady = true; SendVisibility(); await ConfigureViewport();
      };
      view.CoreWebView2.Navigate(NativeProgram.Api + "/");
    } catch (Exception ex) {
      // The failure stays visible in three places: lastError for Status, the feedback bar, and the
      // tray tooltip.
      lastError = ex.Message; SetFeedback("Não foi possível carregar o painel", ex.Message);
      trayState = "confira a janela"; ApplyLanguage();
    }
  }
  private static bool LocalSource(string source) {
    Uri uri; return Uri.TryCreate(source, UriKind.Absolute, out uri) && uri.Scheme == "http" && uri.Host == "127.0.0.1" && uri.Port == 8767;
  }
  /// <summary>
  /// The page is told it is visible only when the form is shown and not minimized. It does nothing
  /// before the first navigation completes.
  /// </summary>
  private void SendVisibility() {
    if (webReady) { view.CoreWebView2.PostWebMessageAsJson(NativeProgram.Encode(new Dictionary<string, object> { { "type", "window-visibility" }, { "visible", Visible && WindowState != FormWindowState.Minimized } })); }
  }
  /// <summary>
  /// Handles two message types from the page. panel-state updates cached status fields and possibly
  /// the language. copy-report puts the report on the clipboard and answers with copy-result.
  /// Messages from any other origin are ignored.
  /// </summary>
  private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
    if (!LocalSource(e.Source)) { return; }
    try {
      Dictionary<string, object> payload = NativeProgram.Decode(e.WebMessageAsJson);
      if (NativeProgram.Text(payload, "type") == "panel-state") {
        // A missing paused field counts as false.
        panelPaused = Convert.ToBoolean(NativeProgram.Get(payload, "paused") ?? false);
        panelTitle = NativeProgram.Text(payload, "title");
        copyStatus = NativeProgram.Text(payload, "copy");
        // ApplyLanguage runs only when SetLanguage reports a change.
        if (NativeProgram.Locale.SetLanguage(NativeProgram.Text(payload, "language"))) { ApplyLanguage(); }
        return;
      }
      if (NativeProgram.Text(payload, "type") != "copy-report") { return; }
      string id = NativeProgram.Text(payload, "id"), text = NativeProgram.Text(payload, "text");
      bool copied = false;
      // Copies only when the id is at most 64 characters and PresentationLocale.CompleteReport
      // accepts the text. Reading the clipboard back confirms the copy. For example, a confirmed
      // 1200-character report sets lastCopy to COMPLETE:1200.
      if (id.Length <= 64 && PresentationLocale.CompleteReport(text)) {
        Clipboard.SetText(text, TextDataFormat.UnicodeText);
        copied = Clipboard.GetText(TextDataFormat.UnicodeText) == text;
        if (copied) { lastCopy = "COMPLETE:" + text.Length; }
      }
      // A reply goes back even when the copy was refused, with ok false. If the clipboard throws,
      // no reply is sent and only lastError records it.
      view.CoreWebView2.PostWebMessageAsJson(NativeProgram.Encode(new Dictionary<string, object> { { "type", "copy-result" }, { "id", id }, { "ok", copied } }));
    } catch (Exception ex) { lastError = "Cópia: " + ex.Message; }
  }
  /// <summary>
  /// Rebuilds every user-visible string from the current locale, so it can run again at any time.
  /// The title itself is not translated.
  /// </summary>
  private void ApplyLanguage() {
    Text = "ThermoSafeguard";
    if (tray.ContextMenuStrip != null) { tray.ContextMenuStrip.RightToLeft = NativeProgram.Locale.RightToLeft ? RightToLeft.Yes : RightToLeft.No; }
    feedback.RightToLeft = NativeProgram.Locale.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
    if (openItem != null) { openItem.Text = NativeProgram.Locale.T("Abrir monitor"); }
    exitItem.Text = NativeProgram.Locale.T("Fechar");
    string state = Text + " · " + NativeProgram.Locale.T(trayState);
    // Truncated to 63 characters to stay within the NotifyIcon tooltip length limit.
    tray.Text = state.Length > 63 ? state.Substring(0, 63) : state;
    // The feedback text is written only after SetFeedback has run at least once.
    if (feedbackSource != "") { feedback.Text = NativeProgram.Locale.T(feedbackSource) + ": " + feedbackDetail; }
  }
  /// <summary>
  /// Stores the key and the detail, then expands the bar to 65 pixels and renders it in the current
  /// language.
  /// </summary>
  private void SetFeedback(string source, string detail) {
    feedbackSource = source; feedbackDetail = detail; feedback.Height = 65; ApplyLanguage();
  }
  /// <summary>
  /// Saves the current state and Normal-state bounds before hiding, so Restore can bring back a
  /// maximized or resized window as it was.
  /// </summary>
  private void HideToTray() {
    if (visibilityTransition) { return; }
    visibilityTransition = true;
    try {
      if (WindowState != FormWindowState.Minimized) { resumeState = WindowState; if (WindowState == FormWindowState.Normal) { resumeBounds = Bounds; } }
      Hide(); SendVisibility();
    } finally { visibilityTransition = false; }
  }
  /// <summary>
  /// With activate true (show, Open, double-click) the window comes forward and is focused. With
  /// false (show-background, failed shutdown) it reappears without focus. A maximized resume state
  /// is reapplied after Show in both cases.
  /// </summary>
  private void Restore(bool activate) {
    if (visibilityTransition) { return; }
    visibilityTransition = true;
    try {
      // Checks the native iconic state as well, since it can differ from WindowState.
      bool wasMinimized = IsIconic(Handle) || WindowState == FormWindowState.Minimized;
      // A non-activating restore of a hidden or minimized window that is not in Normal state goes
      // through PresentationPlacement.RestoreState before showing.
      if (!activate && (!Visible || wasMinimized) && WindowState != FormWindowState.Normal) {
        PresentationPlacement.RestoreState(this, FormWindowState.Normal, false);
        if (wasMinimized) { ShowWindow(Handle, 4); }
      } else {
        if (wasMinimized) {
          WindowState = FormWindowState.Normal;
          ShowWindow(Handle, 4); // SW_SHOWNOACTIVATE; background starts never steal the user's foreground.
        }
      }
      // Clamps the saved bounds into the working area of their screen. Example: work area
      // 1920x1040 at 0,0 and saved left 1500 with width 1120 gives left max(0, min(1500, 800)) =
      // 800 and width 1120. Bounds smaller than MinimumSize, including Empty, are skipped.
      if (resumeBounds.Width >= MinimumSize.Width && resumeBounds.Height >= MinimumSize.Height) {
        Rectangle work = Screen.FromRectangle(resumeBounds).WorkingArea;
        Bounds = new Rectangle(Math.Max(work.Left, Math.Min(resumeBounds.Left, work.Right - resumeBounds.Width)),
          Math.Max(work.Top, Math.Min(resumeBounds.Top, work.Bottom - resumeBounds.Height)),
          Math.Min(resumeBounds.Width, work.Width), Math.Min(resumeBounds.Height, work.Height));
      }
      Show();
      // Maximizing is reapplied after Show, because the Normal bounds were set first.
      if (resumeState == FormWindowState.Maximized) { PresentationPlacement.RestoreState(this, FormWindowState.Maximized, activate); }
      if (IsIconic(Handle)) { ShowWindow(Handle, activate ? 9 : 4); } // SW_RESTORE only when leaving a minimized state.
      SendVisibility();
      // Focus is taken only on activating restores, so background restores leave the foreground
      // application alone.
      if (activate) { Activate(); }
    } finally { visibilityTransition = false; }
  }
  /// <summary>
  /// Saves placement on every close attempt, even those that end up only hiding the window. Then it
  /// lets allowed exits and system shutdowns close, and turns every other close into hide-to-tray.
  /// </summary>
  private void OnClosing(object sender, FormClosingEventArgs e) {
    SavePlacement();
    if (allowExit) { return; }
    // On Windows shutdown or Task Manager close, a stop request goes out on a worker without
    // waiting and any error is ignored. The window is allowed to close.
    if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing) {
      if (ownerPid > 0) { Task.Run(delegate { try { NativeProgram.Request("/api/stop", new { pid = ownerPid, execution_id = executionId }); } catch { } }); }
      return;
    }
    // An ordinary close, including the title-bar button and the close-window command, is cancelled
    // and the window goes to the tray.
    e.Cancel = true; HideToTray();
  }
  /// <summary>
  /// Shuts down the backend this window owns, then closes the window. It re-checks pid start time
  /// and execution id, requests /api/stop, and waits up to 20 s for the backend and 6 s for its
  /// reader. Any failure leaves the window open with a message, and the menu is re-enabled so the
  /// user can retry.
  /// </summary>
  private async Task StopOwned() {
    if (stopping) { return; }
    stopping = true; exitItem.Enabled = false; trayState = "encerrando"; ApplyLanguage();
    Process reader = null;
    try {
      // With no confirmed backend (InitializeView failed) or one that has already exited, there is
      // nothing to stop, so the window just closes.
      if (backend == null) { allowExit = true; Close(); return; }
      if (backend.HasExited) { allowExit = true; Close(); return; }
      // A different start time for the same pid means the original process is gone and the pid now
      // belongs to another process.
      if (backend.StartTime.ToUniversalTime().Ticks != ownerStart) { throw new InvalidOperationException(NativeProgram.Locale.T("A identidade do coletor mudou.")); }
      string context = await Task.Run(() => NativeProgram.Request("/api/lifecycle", null));
      Dictionary<string, object> payload = NativeProgram.Decode(context);
      // The server must still report the same pid and execution id. Otherwise another run is
      // serving the port and nothing is stopped.
      if (NativeProgram.Number(payload, "pid") != ownerPid || NativeProgram.Text(payload, "execution_id") != executionId) { throw new InvalidOperationException(NativeProgram.Locale.T("Outra execução está atendendo. Abra o atalho novamente.")); }
      int readerPid = NativeProgram.Number(payload, "reader_pid");
      // The reader process is opened before stopping so its exit can be awaited afterwards. An
      // ArgumentException means it is not running, and the wait is skipped.
      if (readerPid > 0) { try { reader = Process.GetProcessById(readerPid); } catch (ArgumentException) { } }
      await Task.Run(() => NativeProgram.Request("/api/stop", new { pid = ownerPid, execution_id = executionId }));
      // Both waits run off the UI thread so the window stays responsive during shutdown.
      bool exited = await Task.Run(() => backend.WaitForExit(20000));
      if (!exited) { throw new TimeoutException(NativeProgram.Locale.T("O coletor ainda está salvando o estado. Tente Fechar novamente.")); }
      if (reader != null) {
        bool readerExited = await Task.Run(() => reader.WaitForExit(6000));
        if (!readerExited) { throw new TimeoutException(NativeProgram.Locale.T("O leitor ainda está encerrando. Aguarde e tente Fechar novamente.")); }
      }
      allowExit = true; Close();
    } catch (Exception ex) {
      // The window is brought back without focus so the pending-shutdown message is visible.
      lastError = ex.Message; Restore(false); SetFeedback("Encerramento pendente", ex.Message);
      trayState = "encerramento pendente"; ApplyLanguage();
    } finally {
      // reader is only a local handle, so it is disposed whatever the outcome, while backend stays
      // owned by the form.
      if (reader != null) { reader.Dispose(); }
      stopping = false; exitItem.Enabled = true;
    }
  }
  /// <summary>
  /// Prepares the page for one QA screenshot, then writes a PNG and usually a JSON summary under
  /// DataRoot/evidence. For scrolling, the flags are checked in the order cooler, processes,
  /// thermal, cpu, none. Most branches call refresh() and wait 800 ms so fresh data is rendered.
  /// Errors land in lastError; preview holds the last file written.
  /// </summary>
  private async Task CapturePanel(bool thermal = false, bool limitFixture = false, bool cpu = false, bool processes = false, bool cooler = false) {
    preview = "";
    try {
      if (cooler) {
        await view.CoreWebView2.ExecuteScriptAsync("refresh()");
        await Task.Delay(800);
        await view.CoreWebView2.ExecuteScriptAsync("document.getElementById('cooler-panel').scrollIntoView({block:'start'})");
      } else if (processes) {
        await view.CoreWebView2.ExecuteScriptAsync("refresh()");
        await Task.Delay(800);
        await view.CoreWebView2.ExecuteScriptAsync("renderProcesses(latest);document.getElementById('process-panel').scrollIntoView({block:'start'})");
      } else if (thermal) {
        await view.CoreWebView2.ExecuteScriptAsync("refresh()");
        await Task.Delay(800);
        await view.CoreWebView2.ExecuteScriptAsync("document.querySelector('.thermal-details').open=true;render(latest);document.getElementById('assessment').scrollIntoView({block:'start'})");
        // Stops panel polling and renders a deep copy of the latest snapshot altered to show 100
        // °C at the limit, so the live data is left unchanged. Polling is restarted through
        // updatePanelPolling after the try, even when the capture fails.
        if (limitFixture) {
          await view.CoreWebView2.ExecuteScriptAsync("(()=>{if(panelTimer){clearInterval(panelTimer);panelTimer=null;}const s=JSON.parse(JSON.stringify(latest));s.thermal.temperature_c=100;s.assessment={level:'CRITICAL',critical:true,reason:'Teste visual do alerta100°C.'};s.thermal.readout={unit:'°C',reference_c:100,reference_verified:true,margin_c:0,at_limit:true,thermal_active:false,critical_temperature_active:false,state:'SENSOR_LIMIT'};s.thermal.intel_dts={rows:[]};document.querySelector('.thermal-details').open=false;render(s);document.getElementById('level').textContent+=' · teste visual';document.getElementById('temp-method').textContent='QA fixture100°C; not an actual PC measurement.';})()");
        }
      } else if (cpu) {
        await view.CoreWebView2.ExecuteScriptAsync("refresh();document.querySelector('#cpu-control-panel details').open=true;document.getElementById('cpu-control-panel').scrollIntoView({block:'start'})");
      } else {
        await view.CoreWebView2.ExecuteScriptAsync("window.scrollTo(0,0)");
      }
      // A further 650 ms pause lets scrolling and rendering settle before anything is read or
      // captured.
      await Task.Delay(650);
      // Without cpu or processes, thermal selects thermal-readout and limitFixture selects the
      // fixture image name. With neither flag the default is tray-incident/monitor-window.png,
      // which the cooler branch also uses first.
      string root = MonitorPaths.DataRoot, evidence = "evidence",
        directory = thermal ? "thermal-readout" : "tray-incident",
        image = limitFixture ? "temperature-limit-fixture.png" : (thermal ? "temperature-marker.png" : "monitor-window.png"),
        path = Path.Combine(root, evidence, directory, image);
      // cpu overrides the thermal path and summary choice, so capture-critical writes the CPU
      // summary to the cpu-proportional folder.
      if (cpu) { path = Path.Combine(root, evidence, "cpu-proportional", limitFixture ? "critical-fixture.png" : "control-panel.png"); }
      // Probes the process list twice, filtered by python and then sorted by memory. It then puts
      // the user's search and sort back and re-renders before saving the JSON beside
      // process-panel.png.
      if (processes) { path = Path.Combine(root, evidence, "cpu-performance", "process-panel.png"); string state = await view.CoreWebView2.ExecuteScriptAsync(@"(()=>{const search=document.getElementById('process-search'),sort=document.getElementById('process-sort');const savedSearch=search.value,savedSort=sort.value;search.value='python';renderProcesses(latest);const filtered=Array.from(document.querySelectorAll('#process-list tr')).map(r=>r.firstChild.textContent);search.value='';sort.value='memory';renderProcesses(latest);const memoryFirst=document.querySelector('#process-list tr')?.firstChild.textContent;search.value=savedSearch;sort.value=savedSort;renderProcesses(latest);return {summary:document.getElementById('process-summary').textContent,rows:document.querySelectorAll('#process-list tr').length,filtered_python:filtered,memory_first:memoryFirst,body_width:document.body.scrollWidth,viewport_width:innerWidth,old_sensor_has_process_list:document.querySelector('#hardware-panel #process-list')!==null,coverage:latest.resources.process_coverage,control_method:latest.workload_control.method,gpu_control:latest.workload_control.gpu_control};})()"); File.WriteAllText(Path.ChangeExtension(path, "json"), state, new UTF8Encoding(false)); }
      if (cpu) { string state = await view.CoreWebView2.ExecuteScriptAsync("(()=>({summary:document.getElementById('cpu-control-summary').textContent,scope:document.getElementById('cpu-control-scope').textContent,rows:document.querySelectorAll('.control-table tr').length,has_unreal:document.getElementById('cpu-control-jobs').textContent.includes('UnrealEditor.exe'),body_width:document.body.scrollWidth,viewport_width:innerWidth,control_mode:latest.workload_control.mode,maximum_reduction:latest.config.cpu_maximum_reduction_percent}))()"); File.WriteAllText(Path.ChangeExtension(path, "json"), state, new UTF8Encoding(false)); }
      // The thermal summary is skipped when cpu is also set. capture-critical therefore writes
      // only the CPU summary, beside critical-fixture.png.
      if (thermal && !cpu) { string state = await view.CoreWebView2.ExecuteScriptAsync("(()=>({temperature:document.getElementById('temp').textContent,margin:document.getElementById('temp-margin').textContent,reference:document.getElementById('temp-ceiling').textContent,title:document.getElementById('level').textContent,bar_width:document.getElementById('temp-bar').style.width,axis:Array.from(document.querySelectorAll('.temperature-axis span')).map(e=>e.textContent),reference_verified:latest.thermal.readout.reference_verified,unit:latest.thermal.readout.unit,body_width:document.body.scrollWidth,viewport_width:innerWidth,raw_rows:document.querySelectorAll('.thermal-raw tr').length}))()"); File.WriteAllText(Path.ChangeExtension(path, "json"), state, new UTF8Encoding(false)); }
      // The screenshot is written after the JSON, so a capture failure can leave a JSON file
      // without its image.
      using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) { await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output); }
      preview = path;
      // For cooler captures, the default screenshot is copied into evidence/cooler-boost
      // (overwriting any earlier copy) and the cooler summary JSON is written beside that copy.
      if (cooler) {
        string coolerPath = Path.Combine(MonitorPaths.DataRoot, "evidence", "cooler-boost", "cooler-panel.png");
        File.Copy(path, coolerPath, true);
        string state = await view.CoreWebView2.ExecuteScriptAsync("(()=>({summary:document.getElementById('cooler-summary').textContent,toggle:document.getElementById('cooler-toggle').textContent,disabled:document.getElementById('cooler-toggle').disabled,pressed:document.getElementById('cooler-toggle').getAttribute('aria-pressed'),headers:Array.from(document.querySelectorAll('.process-table thead th')).map(e=>e.textContent),body_width:document.body.scrollWidth,viewport_width:innerWidth,fan:latest.resources.cooler_boost}))()");
        File.WriteAllText(Path.ChangeExtension(coolerPath, "json"), state, new UTF8Encoding(false));
        preview = coolerPath;
      }
    } catch (Exception ex) { lastError = "Captura: " + ex.Message; }
    // Runs outside the try so polling resumes after a fixture capture even when something above
    // threw.
    if (limitFixture) { await view.CoreWebView2.ExecuteScriptAsync("updatePanelPolling()"); }
  }
  /// <summary>
  /// Captures the settings panel as a JSON summary plus a PNG. It reads whether a dialog button
  /// labelled Salvar exists. The config dialog is closed at the end only when nothing before it
  /// failed.
  /// </summary>
  private async Task CaptureSettings() {
    try {
      await view.CoreWebView2.ExecuteScriptAsync("refresh()");
      await Task.Delay(800);
      string path = Path.Combine(MonitorPaths.DataRoot, "evidence", "preferences", "settings-panel.png");
      string state = await view.CoreWebView2.ExecuteScriptAsync("(()=>({settings_status:document.getElementById('settings-error').textContent,dialog_open:document.getElementById('config-dialog').open,has_save_button:Array.from(document.querySelectorAll('#config-dialog button')).some(e=>e.textContent==='Salvar'),startup:document.getElementById('startup-toggle').textContent,config:latest.config,body_width:document.body.scrollWidth,viewport_width:innerWidth}))()");
      File.WriteAllText(Path.ChangeExtension(path, "json"), state, new UTF8Encoding(false));
      using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) { await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output); }
      preview = path;
      await view.CoreWebView2.ExecuteScriptAsync("document.getElementById('config-dialog').close()");
    } catch (Exception ex) { lastError = "Configurações: " + ex.Message; }
  }
  /// <summary>
  /// Drives the page by script: the process filter and pagination, the sensor group filter, arrow,
  /// End and Home keys on the tabs, and the record details dialog. It also lists duplicate element
  /// ids, then writes everything to tabbed-ui/interactions.json without taking a screenshot.
  /// </summary>
  private async Task TestLayout() {
    try {
      await view.CoreWebView2.ExecuteScriptAsync("refresh()");
      await Task.Delay(1000);
      string state = await view.CoreWebView2.ExecuteScriptAsync(@"(()=>{
              const layout=DisplayLayout,search=document.getElementById('process-search'),group=document.getElementById('sensor-group');
              const sample=latest.execution.sample_index;
              layout.select('processes');search.value='python';search.dispatchEvent(new Event('input'));const filtered=Array.from(document.querySelectorAll('#process-list tr')).map(e=>e.firstChild.textContent);
              search.value='';search.dispatchEvent(new Event('input'));const first=document.getElementById('process-page-info').textContent;document.getElementById('process-next').click();const second=document.getElementById('process-page-info').textContent;document.getElementById('process-prev').click();
              layout.select('sensors');group.value='GPU';group.dispatchEvent(new Event('change'));const sensorFiltered=document.getElementById('hardware-summary').textContent;group.value='';group.dispatchEvent(new Event('change'));
              layout.select('overview');document.getElementById('tab-overview').dispatchEvent(new KeyboardEvent('keydown',{key:'ArrowRight',bubbles:true}));const arrow=layout.active;document.getElementById('tab-processes').dispatchEvent(new KeyboardEvent('keydown',{key:'End',bubbles:true}));const end=layout.active;
              document.getElementById('tab-diagnosis').dispatchEvent(new KeyboardEvent('keydown',{key:'Home',bubbles:true}));const home=layout.active;
              document.getElementById('current-details-open').click();const recordDetails=document.getElementById('detail-dialog').open&&document.querySelector('#detail-content .record-metadata')!==null;document.getElementById('detail-dialog').close();
              const ids=Array.from(document.querySelectorAll('[id]')).map(e=>e.id),duplicates=ids.filter((x,i)=>ids.indexOf(x)!==i);
              return {sample,filtered,first,second,sensorFiltered,arrow,end,home,recordDetails,duplicates,headers:Array.from(document.querySelectorAll('.process-table thead th')).map(e=>e.textContent),config:latest.config,graph_lines:document.querySelectorAll('#chart polyline').length};})()");
      string path = Path.Combine(MonitorPaths.DataRoot, "evidence", "tabbed-ui", "interactions.json");
      File.WriteAllText(path, state, new UTF8Encoding(false));
      preview = path;
    } catch (Exception ex) { lastError = "Interações QA: " + ex.Message; }
  }
  /// <summary>
  /// Runs once, after the first navigation, to size the window in CSS pixels. Scale is the view's
  /// device width divided by innerWidth; for example 1680 px over 1120 CSS px gives 1.5. The
  /// minimum becomes 900x625 CSS plus chrome, and the client area aims for 1120x640 CSS.
  /// </summary>
  private async Task ConfigureViewport() {
    if (viewportConfigured) { return; }
    // ExecuteScriptAsync returns the value as JSON text, and a bare number parses directly. The
    // divisor is floored at 1 so a zero width cannot divide by zero.
    double cssWidth = Convert.ToDouble(await view.CoreWebView2.ExecuteScriptAsync("innerWidth"));
    double scale = view.Width / Math.Max(1.0, cssWidth);
    Rectangle work = Screen.FromHandle(Handle).WorkingArea;
    MinimumSize = MinimumForWorkspace(work.Size, scale, new Size(Width - ClientSize.Width, Height - ClientSize.Height));
    // Capped to the working area minus 40 and 80 pixels. At scale 1.5 on a 1920x1040 area this
    // gives min(1880, 1680) by min(960, 960) = 1680x960.
    ClientSize = new Size(
      Math.Min(work.Width - 40, (int)Math.Ceiling(1120d * scale)),
      Math.Min(work.Height - 80, (int)Math.Ceiling(640d * scale)));
    // Chrome is measured after the resize, so it reflects the frame at the configured size.
    viewportScale = scale; viewportChrome = new Size(Width - ClientSize.Width, Height - ClientSize.Height);
    viewportConfigured = true;
    // The saved placement is applied last, so it overrides the default size but is still fitted
    // against the new MinimumSize.
    ApplySavedPlacement();
  }

  private string PlacementPath { get { return Path.Combine(MonitorPaths.DataRoot, "state", "window-placement.json"); } }
  /// <summary>
  /// Walks from the state directory up to the drive root and fails if any existing directory on the
  /// way is a reparse point, such as a junction or symbolic link. It also fails if the placement
  /// file itself is one.
  /// </summary>
  private bool PlacementPathSafe() {
    for (DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(PlacementPath)); directory != null; directory = directory.Parent) {
      if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) { return false; }
    }
    return !File.Exists(PlacementPath) || (File.GetAttributes(PlacementPath) & FileAttributes.ReparsePoint) == 0;
  }
  /// <summary>
  /// Runs in the constructor before any window handle exists, and only records the data. Files over
  /// 8192 bytes or failing PresentationPlacement.Valid are ignored, and any read or parse error
  /// leaves no saved placement.
  /// </summary>
  private void ReadPlacement() {
    try {
      if (!PlacementPathSafe()) { return; }
      FileInfo info = new FileInfo(PlacementPath);
      if (info.Exists && info.Length <= 8192) {
        Dictionary<string, object> value = NativeProgram.Decode(File.ReadAllText(PlacementPath, Encoding.UTF8));
        if (PresentationPlacement.Valid(value)) { savedPlacement = value; }
      }
    } catch (Exception) { savedPlacement = null; }
  }
  /// <summary>
  /// Does nothing until the viewport is configured, so an early close cannot overwrite the file
  /// with the constructor's default size.
  /// </summary>
  private void SavePlacement() {
    if (!viewportConfigured) { return; }
    try {
      if (!PlacementPathSafe()) { throw new IOException("Caminho de posição inválido."); }
      // When minimized or maximized, RestoreBounds gives the Normal-state rectangle to persist
      // instead of the current one.
      Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
      // Bounds under 100 pixels on either side fall back to resumeBounds.
      if (bounds.Width < 100 || bounds.Height < 100) { bounds = resumeBounds; }
      // resume_state is stored as 2 for maximized and 0 otherwise, which are the FormWindowState
      // values that ApplySavedPlacement casts straight back.
      var value = new Dictionary<string, object> {
        { "schema", 1 }, { "x", bounds.X }, { "y", bounds.Y }, { "width", bounds.Width }, { "height", bounds.Height },
        { "state", (int)WindowState }, { "resume_state", resumeState == FormWindowState.Maximized ? 2 : 0 }
      };
      if (PresentationPlacement.Valid(value)) {
        Directory.CreateDirectory(Path.GetDirectoryName(PlacementPath));
        // Goes through the same temporary-file-then-replace path as the capture manifests, so the
        // file is not left half-written if the process stops mid-write.
        WriteCaptureState(PlacementPath, value);
      }
    } catch (Exception ex) { lastError = "Posição da janela: " + ex.Message; }
  }
  /// <summary>
  /// Fits the saved rectangle to the working area of the screen it falls on, makes it both the
  /// current and resume bounds, then lets PresentationPlacement choose the startup state. It
  /// activates only for foreground starts.
  /// </summary>
  private void ApplySavedPlacement() {
    if (savedPlacement == null) { return; }
    Rectangle wanted = PresentationPlacement.RectangleOf(savedPlacement);
    Rectangle work = Screen.FromRectangle(wanted).WorkingArea;
    Rectangle fitted = PresentationPlacement.Fit(wanted, work, MinimumSize);
    WindowState = FormWindowState.Normal; StartPosition = FormStartPosition.Manual; Bounds = fitted; resumeBounds = fitted;
    resumeState = (FormWindowState)(int)savedPlacement["resume_state"];
    PresentationPlacement.RestoreState(this, PresentationPlacement.StartupState(savedPlacement, background), !background);
    SendVisibility();
  }
  /// <summary>
  /// Throws for an empty work area, a scale that is not finite or is outside (0, 8], or negative
  /// chrome. Otherwise it returns 900x625 CSS pixels scaled, plus chrome, capped at the work area.
  /// Example: scale 1.25 and chrome 16x39 give 1125+16 = 1141 by ceil(781.25)+39 = 821.
  /// </summary>
  internal static Size MinimumForWorkspace(Size work, double scale, Size chrome) {
    if (work.Width < 1 || work.Height < 1 || Double.IsNaN(scale) || Double.IsInfinity(scale) || scale <= 0 || scale > 8 || chrome.Width < 0 || chrome.Height < 0) { throw new ArgumentOutOfRangeException("viewport"); }
    return new Size(Math.Min(work.Width, (int)Math.Ceiling(900d * scale) + chrome.Width), Math.Min(work.Height, (int)Math.Ceiling(625d * scale) + chrome.Height));
  }

  /// <summary>
  /// Serializes to UTF-8 without BOM in a uniquely named sibling file, flushes it through to disk,
  /// then swaps it in with File.Replace or moves it into place when no target exists yet. The
  /// target therefore always holds either the old content or the complete new content.
  /// </summary>
  internal static void WriteCaptureState(string path, object value) {
    string temporary = path + "." + Guid.NewGuid().ToString("N") + ".new";
    // Set only once this call has created the temporary file. The finally block then deletes only
    // that file, and after a successful swap it no longer exists to delete.
    bool keepTemporary = false;
    try {
      byte[] bytes = new UTF8Encoding(false).GetBytes(NativeProgram.Encode(value));
      using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
        keepTemporary = true; output.Write(bytes, 0, bytes.Length); output.Flush(true);
      }
      if (File.Exists(path)) { File.Replace(temporary, path, null); } else { File.Move(temporary, path); }
    } finally { if (keepTemporary && File.Exists(temporary)) { File.Delete(temporary); } }
  }

  /// <summary>
  /// Renders each of the five tabs at three CSS sizes, 15 PNG and JSON pairs in all, under
  /// evidence/tabbed-ui. Afterwards it puts back the window state, client size and active tab.
  /// captures.json reports completion only when both the captures and the restore succeeded.
  /// </summary>
  private async Task CaptureLayout() {
    if (layoutCaptureInProgress || IsDisposed) { return; }
    var originalWindowState = WindowState;
    var originalClientSize = ClientSize;
    string originalTab = null, captureDirectory = null;
    bool completed = false, restoreVerified = true;
    var files = new List<string>();
    layoutCaptureInProgress = true;
    layoutCaptureId = Guid.NewGuid().ToString("N");
    try {
      string activeTab = await view.CoreWebView2.ExecuteScriptAsync("DisplayLayout.active");
      // The script result is JSON, so a tab name arrives with its quotes. Only the five known
      // names are remembered, and the quoted value is later placed directly into the select call
      // as a string literal.
      if (Array.IndexOf(new[] { "\"overview\"", "\"processes\"", "\"sensors\"", "\"records\"", "\"diagnosis\"" }, activeTab) >= 0) { originalTab = activeTab; }
      captureDirectory = Path.Combine(MonitorPaths.DataRoot, "evidence", "tabbed-ui"); Directory.CreateDirectory(captureDirectory);
      // An incomplete manifest is written first, so a run cut short leaves completed false on disk
      // rather than a stale success.
      WriteCaptureState(Path.Combine(captureDirectory, "captures.json"), new {
        id = layoutCaptureId, completed = false, files });
      // ClientSize changes apply only in Normal state, so maximized or minimized windows are
      // normalized first.
      WindowState = FormWindowState.Normal;
      double cssWidth = Convert.ToDouble(await view.CoreWebView2.ExecuteScriptAsync("innerWidth"));
      double scale = view.Width / Math.Max(1.0, cssWidth);
      foreach (Size size in new[] { new Size(1120, 640), new Size(900, 625), new Size(1440, 640) }) {
        // Each target size is in CSS pixels and is converted with the scale just measured. For
        // example, 900x625 at scale 1.25 becomes 1125x782.
        ClientSize = new Size((int)Math.Ceiling(size.Width * scale), (int)Math.Ceiling(size.Height * scale));
        foreach (string tab in new[] { "overview", "processes", "sensors", "records", "diagnosis" }) {
          await view.CoreWebView2.ExecuteScriptAsync("DisplayLayout.select('" + tab + "');refresh()");
          await Task.Delay(950);
          string state = await view.CoreWebView2.ExecuteScriptAsync(@"(()=>{
            const rect=e=>{if(!e)return null;const r=e.getBoundingClientRect();return {x:r.x,y:r.y,width:r.width,height:r.height,right:r.right,bottom:r.bottom}};
            const inside=e=>{if(!e)return false;const r=e.getBoundingClientRect();return r.width>0&&r.height>0&&r.x>=0&&r.y>=0&&r.right<=innerWidth+1&&r.bottom<=innerHeight+1};
            const page=document.querySelector('.tab-page:not([hidden])');
            return {tab:DisplayLayout.active,viewport:[innerWidth,innerHeight],body:[document.body.scrollWidth,document.body.scrollHeight],page:rect(page),page_scroll:page?[page.scrollWidth,page.scrollHeight]:null,controls:Array.from(document.querySelectorAll('.toolbar button,.display-preferences select,.tab-list button')).map(e=>({id:e.id,text:e.textContent,inside:inside(e)})),overview:['cpu','temp','chart','assessment'].map(id=>({id,inside:inside(document.getElementById(id)),rect:rect(document.getElementById(id))})),process_rows:document.querySelectorAll('#process-list tr').length,process_summary:document.getElementById('process-summary')?.textContent??'',sensor_rows:document.querySelectorAll('#hardware-list .sensor-value').length,chart_lines:document.querySelectorAll('#chart path[data-series]').length,sample:latest?.execution?.sample_index??null,temperature:latest?.thermal?.temperature_c??null,config:latest?.config??null,execution:latest?.execution?.id??null};})()");
          // Files are named by tab and CSS size, for example processes-900x625.png and
          // processes-900x625.json.
          string path = Path.Combine(captureDirectory, tab + "-" + size.Width + "x" + size.Height + ".png");
          File.WriteAllText(Path.ChangeExtension(path, "json"), state, new UTF8Encoding(false));
          using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) {
            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output);
          }
          files.Add(path);
        }
      }
      completed = true;
    } catch (Exception ex) {
      lastError = "Abas QA: " + ex.Message;
    } finally {
      // Size and state are restored even after a failure. A disposed form counts as unrestored.
      try { if (!IsDisposed) { ClientSize = originalClientSize; WindowState = originalWindowState; } else { restoreVerified = false; } }
      catch (Exception ex) { restoreVerified = false; lastError = lastError + " | QA restore: " + ex.Message; }
    }
    try {
      // If the original tab was not one of the known names, or the page is not ready, the tab is
      // not restored and the run is marked unverified.
      if (!IsDisposed && webReady && originalTab != null) { await view.CoreWebView2.ExecuteScriptAsync("DisplayLayout.select(" + originalTab + ")"); }
      else { restoreVerified = false; }
    } catch (Exception ex) { restoreVerified = false; lastError = lastError + " | QA tab restore: " + ex.Message; }
    try {
      if (captureDirectory != null) {
        WriteCaptureState(Path.Combine(captureDirectory, "captures.json"), new {
          id = layoutCaptureId, completed = completed && restoreVerified, restore_verified = restoreVerified, files });
      }
      // preview points at the capture folder only for a fully successful and restored run.
      if (completed && restoreVerified) { preview = captureDirectory; }
    } catch (Exception ex) { lastError = lastError + " | QA manifest: " + ex.Message; }
    finally { layoutCaptureInProgress = false; }
  }

  /// <summary>
  /// Snapshot returned over the pipe for status checks. minimum_client_css divides by
  /// viewportScale, which stays 1.0 until ConfigureViewport runs.
  /// </summary>
  private Dictionary<string, object> Status() {
    return new Dictionary<string, object> {
      { "window_state", (int)WindowState },
      { "window_bounds", new[] { Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height } },
      { "restore_bounds", new[] { RestoreBounds.X, RestoreBounds.Y, RestoreBounds.Width, RestoreBounds.Height } },
      { "layout_capture_in_progress", layoutCaptureInProgress },
      { "layout_capture_id", layoutCaptureId },
      { "minimum_outer_size", new[] { MinimumSize.Width, MinimumSize.Height } },
      { "client_size", new[] { ClientSize.Width, ClientSize.Height } },
      { "minimum_client_css", new[] { (MinimumSize.Width - viewportChrome.Width) / viewportScale, (MinimumSize.Height - viewportChrome.Height) / viewportScale } },
      { "viewport_configured", viewportConfigured },
      { "language", NativeProgram.Locale.Language },
      { "window_title", Text },
      { "tray_text", tray.Text },
      { "open_menu", openItem.Text },
      { "close_menu", exitItem.Text },
      { "host_pid", Process.GetCurrentProcess().Id },
      { "visible", Visible },
      { "tray_visible", tray.Visible },
      { "web_ready", webReady },
      { "owner_pid", ownerPid },
      { "execution_id", executionId },
      { "stopping", stopping },
      { "last_copy", lastCopy },
      { "last_error", lastError },
      { "qa", qa },
      { "panel_paused", panelPaused },
      { "panel_title", panelTitle },
      { "copy_status", copyStatus },
      { "preview", preview }
    };
  }

  /// <summary>
  /// Runs on the UI thread through Listen's Invoke. Script-driving QA commands start their work and
  /// reply requested at once; their outcome shows up later in Status through preview, lastError,
  /// lastCopy or copyStatus. Anything unmatched, including QA commands when qa is off or the page
  /// is not ready, gets the error reply.
  /// </summary>
  private string Dispatch(string command) {
    if (qa && command == "capture-layout" && webReady) { CaptureLayout(); return "{\"requested\":true}"; }
    if (qa && command == "test-layout" && webReady) { TestLayout(); return "{\"requested\":true}"; }
    if (command == "reload-ui" && webReady && !stopping) { view.CoreWebView2.Reload(); return "{\"requested\":true}"; }
    // Saving placement here does not close the window and returns the resulting status.
    if (command == "save-placement") { SavePlacement(); return NativeProgram.Encode(Status()); }
    if (command == "status") { return NativeProgram.Encode(Status()); }
    if (command == "restart-presentation") {
      // The close is posted, not run inline, so the reply reaches the pipe client before the form
      // starts closing.
      BeginInvoke(new Action(delegate { allowExit = true; Close(); }));
      return "{\"presentation_only\":true}";
    }
    if (command == "reload-presentation" && webReady) { view.CoreWebView2.Reload(); return "{\"presentation_only\":true}"; }
    // show restores with focus; show-background restores without it.
    if (command == "show" || command == "show-background") { Restore(command == "show"); return NativeProgram.Encode(Status()); }
    // Turns QA mode off for the rest of the session, after which every QA-only command is refused.
    if (qa && command == "finish-qa") { qa = false; if (webReady) { view.CoreWebView2.Settings.AreDevToolsEnabled = false; } return NativeProgram.Encode(Status()); }
    // Goes through OnClosing, so unless allowExit is already set the window is hidden to the tray.
    if (qa && command == "close-window") { Close(); return NativeProgram.Encode(Status()); }
    // Clicking the menu item runs StopOwned, the same full backend shutdown the user triggers.
    if (qa && command == "menu-close") { exitItem.PerformClick(); return "{\"requested\":true}"; }
    // Clears the copy fields first so the next status shows the result of this click rather than
    // an older one.
    if (qa && command == "copy-report" && webReady) { lastCopy = ""; copyStatus = ""; view.CoreWebView2.ExecuteScriptAsync("document.getElementById('copy-report').click()"); return "{\"requested\":true}"; }
    if (qa && command == "capture-panel" && webReady) { CapturePanel(); return "{\"requested\":true}"; }
    if (qa && command == "capture-processes" && webReady) { CapturePanel(false, false, false, true); return "{\"requested\":true}"; }
    if (qa && command == "capture-settings" && webReady) { CaptureSettings(); return "{\"requested\":true}"; }
    if (qa && command == "test-autosave" && webReady) { view.CoreWebView2.ExecuteScriptAsync("document.getElementById('settings').click();const input=document.querySelector('[name=cpu_maximum_reduction_percent]');input.value=49;input.dispatchEvent(new Event('input',{bubbles:true}))"); return "{\"requested\":true}"; }
    if (qa && command == "toggle-startup" && webReady) { view.CoreWebView2.ExecuteScriptAsync("document.getElementById('startup-toggle').click()"); return "{\"requested\":true}"; }
    if (qa && command == "capture-cooler" && webReady) { CapturePanel(false, false, false, false, true); return "{\"requested\":true}"; }
    if (qa && command == "toggle-cooler" && webReady) { view.CoreWebView2.ExecuteScriptAsync("document.getElementById('cooler-toggle').click()"); return "{\"requested\":true}"; }
    if (qa && command == "capture-control" && webReady) { CapturePanel(false, false, true); return "{\"requested\":true}"; }
    if (qa && command == "capture-critical" && webReady) { CapturePanel(true, true, true); return "{\"requested\":true}"; }
    if (qa && command == "capture-thermal" && webReady) { CapturePanel(true); return "{\"requested\":true}"; }
    if (qa && command == "capture-thermal-limit" && webReady) { CapturePanel(true, true); return "{\"requested\":true}"; }
    return "{\"error\":\"Comando indisponível\"}";
  }

  /// <summary>
  /// Serves one client at a time (maxInstances 1) and one command line per connection. The pipe ACL
  /// is protected from inheritance and grants full control only to NativeProgram.Sid. Each
  /// connection gets a fresh server instance and the loop ends once closing is cancelled.
  /// </summary>
  private void Listen() {
    while (!closing.IsCancellationRequested) {
      try {
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(NativeProgram.Sid), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        using (var server = new NamedPipeServerStream(NativeProgram.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, security)) {
          pipe = server; server.WaitForConnection();
          using (var reader = new StreamReader(server, Encoding.UTF8, false, 1024, true))
          using (var writer = new StreamWriter(server, Encoding.UTF8, 1024, true)) {
            Task<string> read = reader.ReadLineAsync();
            // A client that sends no line within 5 seconds is dropped without a reply when the
            // using blocks dispose the pipe.
            if (!read.Wait(5000)) { continue; }
            string command = read.Result;
            // A closed stream or a line over 512 characters is dropped without a reply.
            if (command == null || command.Length > 512) { continue; }
            // Invoke blocks this thread until Dispatch returns on the UI thread, so replies keep
            // the order of commands.
            string result = (string)Invoke(new Func<string>(delegate { return Dispatch(command); }));
            writer.AutoFlush = true; writer.WriteLine(result);
          }
        }
      } catch (Exception) { if (closing.IsCancellationRequested) { break; } }
    }
  }
  /// <summary>
  /// Blocks a pool thread until the backend process ends, then closes the window unless it is being
  /// torn down or StopOwned is already in charge of the close. An InvalidOperationException from
  /// the wait is ignored.
  /// </summary>
  private void OnBackendExit() {
    try {
      backend.WaitForExit();
      if (!closing.IsCancellationRequested) { BeginInvoke(new Action(delegate { if (!stopping) { allowExit = true; Close(); } })); }
    } catch (InvalidOperationException) { }
  }
  protected override void Dispose(bool disposing) {
    if (disposing) {
      // Cancellation comes first so the listener and watcher see it before their resources are
      // disposed. The tray icon is hidden before disposal so it leaves the notification area.
      closing.Cancel(); if (pipe != null) { pipe.Dispose(); } tray.Visible = false; tray.Dispose();
      view.Dispose(); if (backend != null) { backend.Dispose(); } if (ownIcon != null) { ownIcon.Dispose(); } closing.Dispose();
    }
    base.Dispose(disposing);
  }
}
