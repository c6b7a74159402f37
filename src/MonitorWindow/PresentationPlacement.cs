/*
 * Restores and validates saved window placement, and picks, loads and applies a display language
 * for the monitor window. PresentationPlacement checks a persisted placement dictionary with
 * Valid, turns it into a rectangle, clamps it to a work area with Fit, chooses the startup state,
 * and applies a state change through direct style and position calls. PresentationLocale loads a
 * multi-language message catalog, resolves language tags against it and translates source strings
 * with T. A catalog replaces the previous one only after it passes full validation. CompleteReport
 * separately checks that a report ends with its closing marker and embeds a schema 2 JSON block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
internal static class PresentationPlacement
{
  [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
  [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
  [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, int flags);
  /// <summary>
  /// When activating, or when minimizing, the state is set through WindowState alone. Otherwise the
  /// rectangle is the screen's working area for Maximized, the current bounds if the form is
  /// already Normal, or RestoreBounds if it is not. The style bits are rewritten before the move,
  /// and if SetWindowPos fails the old style is restored before the Win32 error is thrown.
  /// </summary>
  internal static void RestoreState(Form target, FormWindowState state, bool activate)
  { // Restoration bounds belong to target's own screen; never accept another monitor's work area.
    if (activate || state == FormWindowState.Minimized) { target.WindowState = state; return; }
    // Use the target's own monitor or restoration bounds, then perform one atomic move/frame transition.
    Rectangle wanted = state == FormWindowState.Maximized ? Screen.FromHandle(target.Handle).WorkingArea : target.WindowState == FormWindowState.Normal ? target.Bounds : target.RestoreBounds;
    int oldStyle = GetWindowLong(target.Handle, -16);
    // For Maximized one bit is set and the other cleared; for Normal both bits are cleared.
    SetWindowLong(target.Handle, -16, state == FormWindowState.Maximized ? (oldStyle | 0x01000000) & ~0x20000000 : (oldStyle & ~0x20000000 & ~0x01000000));
    if (!SetWindowPos(target.Handle, IntPtr.Zero, wanted.X, wanted.Y, wanted.Width, wanted.Height, 0x0004 | 0x0010 | 0x0020))
    { SetWindowLong(target.Handle, -16, oldStyle); throw new Win32Exception(Marshal.GetLastWin32Error()); }
  }
  internal static bool Valid(Dictionary<string, object> r)
  {
    if (r == null) return false;
    // Each key must exist and hold a boxed int, so any other numeric type fails here and the casts
    // below cannot throw.
    foreach (string k in new[] { "schema", "x", "y", "width", "height", "state", "resume_state" }) if (!r.ContainsKey(k) || !(r[k] is int)) return false;
    // Coordinates are widened to long before Math.Abs because Math.Abs(int.MinValue) throws
    // OverflowException. State must be 0 to 2 (Normal, Minimized, Maximized), and resume_state
    // must be Normal or Maximized, so a window never resumes minimized.
    return (int)r["schema"] == 1 && Math.Abs((long)(int)r["x"]) <= 65536 && Math.Abs((long)(int)r["y"]) <= 65536 && (int)r["width"] >= 100 && (int)r["width"] <= 32768 && (int)r["height"] >= 100 && (int)r["height"] <= 32768 && (int)r["state"] >= 0 && (int)r["state"] <= 2 && ((int)r["resume_state"] == 0 || (int)r["resume_state"] == 2);
  }
  /// <summary>
  /// Callers that have not checked Valid must handle ArgumentException.
  /// </summary>
  internal static Rectangle RectangleOf(Dictionary<string, object> r) { if (!Valid(r)) throw new ArgumentException("Invalid placement"); return new Rectangle((int)r["x"], (int)r["y"], (int)r["width"], (int)r["height"]); }
  /// <summary>
  /// Size is clamped first, then position. Example: r (1900,50,800,600), work (0,0,1920,1040),
  /// minimum 400x300 gives w 800 and h 600, x = max(0, min(1900, 1120)) = 1120, y = 50. A window
  /// larger than the work area shrinks to fit it.
  /// </summary>
  internal static Rectangle Fit(Rectangle r, Rectangle work, Size minimum)
  {
    if (work.Width <= 0 || work.Height <= 0 || minimum.Width <= 0 || minimum.Height <= 0) throw new ArgumentException("Invalid workspace");
    int w = Math.Min(work.Width, Math.Max(minimum.Width, r.Width)), h = Math.Min(work.Height, Math.Max(minimum.Height, r.Height));
    return new Rectangle(Math.Max(work.Left, Math.Min(r.Left, work.Right - w)), Math.Max(work.Top, Math.Min(r.Top, work.Bottom - h)), w, h);
  }
  /// <summary>
  /// An invalid or null record starts Normal. A saved Minimized state (1) is replaced by
  /// resume_state unless the window starts in the background.
  /// </summary>
  internal static FormWindowState StartupState(Dictionary<string, object> r, bool background)
  {
    if (!Valid(r)) return FormWindowState.Normal;
    int s = (int)r["state"]; if (s == 1 && !background) s = (int)r["resume_state"]; return (FormWindowState)s;
  }
}
internal sealed class PresentationLocale
{
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool GetUserPreferredUILanguages(uint flags, out uint count, IntPtr buffer, ref uint length);
  internal string Language { get; private set; }
  private readonly string root;
  /// <summary>
  /// Column order of each message row; defaults and LoadCatalog keep pt-BR at index 0 and en-US at
  /// index 1, which T uses as its fallback.
  /// </summary>
  private string[] supported = new[] { "pt-BR", "en-US" };
  /// <summary>
  /// Keyed ordinally by each row's pt-BR text, with one translation per supported locale.
  /// </summary>
  private Dictionary<string, string[]> messages = new Dictionary<string, string[]>(StringComparer.Ordinal);
  /// <summary>
  /// Case-insensitive tag-to-locale overrides, checked by Match for the whole tag and for
  /// language-script and language-region keys.
  /// </summary>
  private Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  private HashSet<string> rtl = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// A 2 to 8 letter primary subtag plus any number of 1 to 8 character alphanumeric subtags;
  /// underscores fail, so Match converts them first.
  /// </summary>
  private static readonly System.Text.RegularExpressions.Regex Tag = new System.Text.RegularExpressions.Regex("^[A-Za-z]{2,8}(?:-[A-Za-z0-9]{1,8})*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
  /// <summary>
  /// LastWriteTimeUtc of the last accepted catalog; an equal stamp lets LoadCatalog skip reparsing.
  /// </summary>
  private DateTime catalogStamp = DateTime.MinValue;
  internal bool RightToLeft { get { return rtl.Contains(Language); } }
  /// <summary>
  /// Returns the supported spelling of a locale, or null. Example: pt_PT becomes pt-pt, matches no
  /// locale, alias or region key, and resolves to pt-BR in the last loop through the shared primary
  /// subtag.
  /// </summary>
  private string Match(string tag)
  {
    if (String.IsNullOrEmpty(tag)) return null;
    tag = tag.Replace('_', '-').ToLowerInvariant();
    if (!Tag.IsMatch(tag)) return null;
    foreach (string locale in supported) if (locale.ToLowerInvariant() == tag) return locale;
    string direct;
    if (aliases.TryGetValue(tag, out direct)) return direct;
    string[] parts = tag.Split('-');
    string primary = parts[0], script = null, region = null;
    // Four letters are taken as a script; two letters or three digits are taken as a region. If
    // several subtags qualify, the last one wins.
    for (int i = 1; i < parts.Length; i++)
        if (parts[i].Length == 4 && System.Text.RegularExpressions.Regex.IsMatch(parts[i], "^[a-z]+$")) script = parts[i];
        else if ((parts[i].Length == 2 && System.Text.RegularExpressions.Regex.IsMatch(parts[i], "^[a-z]+$")) || (parts[i].Length == 3 && System.Text.RegularExpressions.Regex.IsMatch(parts[i], "^[0-9]+$"))) region = parts[i];
    // Chinese with an explicit script is decided here alone: an unsupported mapped locale yields
    // null, with no primary-language fallback.
    if (primary == "zh" && (script == "hant" || script == "hans"))
    {
        string locale = script == "hant" ? "zh-TW" : "zh-CN";
        return Array.IndexOf(supported, locale) < 0 ? null : locale;
    }
    foreach (string key in new[] { script == null ? "" : primary + "-" + script, region == null ? "" : primary + "-" + region })
    {
        if (aliases.TryGetValue(key, out direct)) return direct;
        foreach (string locale in supported) if (locale.ToLowerInvariant() == key) return locale;
    }
    foreach (string locale in supported) if (locale.ToLowerInvariant() == primary) return locale;
    foreach (string locale in supported) if (locale.ToLowerInvariant().Split('-')[0] == primary) return locale;
    return null;
  }
  /// <summary>
  /// The first call obtains the length in characters, and the second fills a buffer twice that many
  /// bytes long. Only the first non-blank entry in the null-separated list is used; if it does not
  /// match, en-US is returned without trying later entries.
  /// </summary>
  private string SystemLanguage()
  {
    IntPtr buffer = IntPtr.Zero; uint count, size = 0;
    try
    {
        try
        {
            GetUserPreferredUILanguages(0x0008, out count, IntPtr.Zero, ref size);
            // A zero or oversized length falls through to matching the current UI culture.
            if (size > 0 && size < 32768)
            {
                buffer = Marshal.AllocHGlobal((int)size * 2);
                if (GetUserPreferredUILanguages(0x0008, out count, buffer, ref size))
                {
                    string joined = Marshal.PtrToStringUni(buffer, (int)size);
                    foreach (string part in joined.Split(new[] { '\0' }))
                        if (!String.IsNullOrWhiteSpace(part)) return Match(part) ?? "en-US";
                }
            }
        }
        catch (EntryPointNotFoundException) { }
    }
    finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
    return Match(System.Globalization.CultureInfo.CurrentUICulture.Name) ?? "en-US";
  }
  /// <summary>
  /// Any failure throws ArgumentException, which LoadCatalog catches as a rejected catalog.
  /// </summary>
  private static List<string> Strings(object value) { if (value == null || value is string || !(value is System.Collections.IEnumerable)) throw new ArgumentException("Incomplete language catalog."); List<string> values = new List<string>(); foreach (object item in (System.Collections.IEnumerable)value) { if (!(item is string) || String.IsNullOrWhiteSpace((string)item)) throw new ArgumentException("Incomplete language catalog."); values.Add((string)item); } return values; }
  /// <summary>
  /// Example: "{1} de {0}" and "{0} of {1}" both give {0}|{1}. Duplicates are kept, so a repeated
  /// token must repeat in every translation.
  /// </summary>
  private static string Placeholders(string value)
  {
    List<string> names = new List<string>(); foreach (System.Text.RegularExpressions.Match item in System.Text.RegularExpressions.Regex.Matches(value, @"\{\d+\}")) names.Add(item.Value);
    names.Sort(StringComparer.Ordinal); return String.Join("|", names.ToArray());
  }
  /// <summary>
  /// Returns false when the file is absent, too large or rejected, and true when it is unchanged or
  /// newly accepted.
  /// </summary>
  private bool LoadCatalog()
  {
    try
    { // Absence is optional; malformed presence never replaces the last valid catalog.
      string path = System.IO.Path.Combine(root, "languages.json"); var info = new System.IO.FileInfo(path); if (!info.Exists || info.Length > 8 * 1024 * 1024) return false; if (info.LastWriteTimeUtc == catalogStamp) return true;
      var catalog = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(path));
      var locales = Strings(catalog["languages"]);
      // The first two locales are fixed; all must be unique valid language tags.
      if (locales.Count < 2 || locales.Count > 128 || locales[0] != "pt-BR" || locales[1] != "en-US") return false;
      var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string locale in locales) if (!Tag.IsMatch(locale) || !set.Add(locale)) return false;
      var loaded = new Dictionary<string, string[]>(StringComparer.Ordinal); object rows = catalog["messages"];
      if (rows == null || rows is string || !(rows is System.Collections.IEnumerable)) return false;
      // Rows whose source contains a brace are validated but not stored, so T returns their source
      // text untranslated.
      foreach (object item in (System.Collections.IEnumerable)rows) { var values = Strings(item); if (values.Count != locales.Count) return false; string signature = Placeholders(values[0]); foreach (string value in values) if (value.Length > 16000 || Placeholders(value) != signature) return false; if (!values[0].Contains("{")) loaded[values[0]] = values.ToArray(); }
      var newAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); object section;
      // A section that is not an object throws InvalidCastException, which is caught below.
      if (catalog.TryGetValue("aliases", out section)) { if (section == null) return false; foreach (KeyValuePair<string,object> item in (Dictionary<string,object>)section) { if (!Tag.IsMatch(item.Key) || !set.Contains((item.Value as string)??"")) return false; newAliases[item.Key] = (string)item.Value; } }
      var newRtl = new HashSet<string>(StringComparer.OrdinalIgnoreCase); if (catalog.TryGetValue("locale_metadata", out section)) { if (section == null) return false; foreach (KeyValuePair<string,object> item in (Dictionary<string,object>)section) { var row = item.Value as Dictionary<string,object>; if (row == null || !set.Contains(item.Key)) return false; object direction; if (row.TryGetValue("direction", out direction) && Convert.ToString(direction) == "rtl") newRtl.Add(item.Key); } }
      // The stamp is recorded only here, so a rejected file is reparsed on every call until it
      // changes.
      supported = locales.ToArray(); messages = loaded; aliases = newAliases; rtl = newRtl; catalogStamp = info.LastWriteTimeUtc; return true;
    // Malformed mutable input cannot corrupt displayed state; the active catalog remains authoritative.
    } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
    catch (ArgumentException) { } catch (InvalidOperationException) { } catch (KeyNotFoundException) { } catch (InvalidCastException) { }
    return false;
  }
  /// <summary>
  /// The system or given language is set first. The saved preference replaces it only if
  /// SetLanguage can match it. A preferences file over 32768 bytes is ignored.
  /// </summary>
  internal PresentationLocale(string root, string dataRoot = null, string system = null)
  {
    this.root = root; LoadCatalog(); Language = system == null ? SystemLanguage() : (Match(system) ?? "en-US");
    try { string settings = System.IO.Path.Combine(dataRoot ?? MonitorPaths.DataRoot, "display-preferences.json"); if (System.IO.File.Exists(settings) && new System.IO.FileInfo(settings).Length <= 32768) { var row = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(settings)); object saved; if (row.TryGetValue("language", out saved) && saved is string) SetLanguage((string)saved); } }
    catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
    catch (ArgumentException) { } catch (InvalidOperationException) { }
  }
  /// <summary>
  /// Reloads the catalog first so new locales and aliases can match. An unmatched tag keeps
  /// Language and returns false. True means the language or the loaded catalog changed.
  /// </summary>
  internal bool SetLanguage(string tag)
  {
    DateTime previousCatalog = catalogStamp; LoadCatalog(); string match = Match(tag); if (match == null) return false;
    bool changed = Language != match || previousCatalog != catalogStamp; Language = match; return changed;
  }
  /// <summary>
  /// If Language drops out of the supported locales after a reload, the en-US column at index 1 is
  /// used.
  /// </summary>
  internal string T(string source)
  {
    string[] values; if (!messages.TryGetValue(source, out values)) return source;
    int index = Array.IndexOf(supported, Language); return values[index >= 0 ? index : 1];
  }
  /// <summary>
  /// The closing marker is checked before CRLF normalization. The JSON lies between the last begin
  /// and end markers, each on its own line. An empty block, an end marker before the begin marker,
  /// or a parse error returns false.
  /// </summary>
  internal static bool CompleteReport(string text)
  {
    if (text == null || text.Length > 5000000 || !text.EndsWith("FIM DO RELATÓRIO COMPLETO", StringComparison.Ordinal)) return false;
    text = text.Replace("\r\n", "\n"); const string pre = "\nBEGIN_PC_MONITOR_JSON\n", post = "\nEND_PC_MONITOR_JSON\n";
    int begin = text.LastIndexOf(pre, StringComparison.Ordinal), end = text.LastIndexOf(post, StringComparison.Ordinal);
    if (begin < 0 || end <= begin + pre.Length) return false;
    try { var root = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 5000000 }.Deserialize<Dictionary<string, object>>(text.Substring(begin + pre.Length, end - begin - pre.Length)); object version; return root != null && root.TryGetValue("schema_version", out version) && version is int && (int)version == 2 && root.ContainsKey("current_record") && root.ContainsKey("diagnosis"); }
    catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; }
  }
}
/// <summary>
/// Static and writable; PresentationLocale falls back to it when no dataRoot is given.
/// </summary>
internal static class MonitorPaths { internal static string DataRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MonitorPC", "Data"); }
