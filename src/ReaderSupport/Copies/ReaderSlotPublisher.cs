/*
 * Publishes a byte array to a file path. The bytes go first into a uniquely named sibling file,
 * which is flushed to disk and then swapped over the target with ReplaceFileW, or moved into place
 * with MoveFileExW when the target is missing. One lock serializes writes and guards a static
 * record of the staged file, so a stage left by a failed call is deleted at the start of the next
 * one. A reparse-point target raises InvalidDataException unchanged; other I/O and access errors
 * surface as ReaderSlotIOException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class ReaderSlotIOException : IOException
{
    /// <summary>
    /// Win32 error code of the failure; access errors mapped from UnauthorizedAccessException carry
    /// 5.
    /// </summary>
    internal readonly int Win32Code;
    internal ReaderSlotIOException(int code, string message, Exception inner = null) : base(message, inner) { Win32Code = code; }
}
internal static class ReaderSlotPublisher
{
    private static readonly object Gate = new object();
    /// <summary>
    /// Staging file created here but not yet published or deleted; read and written only under
    /// Gate.
    /// </summary>
    private static string PendingOwnCleanup;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ReplaceFileW(string target, string replacement, string backup, uint flags, IntPtr exclude, IntPtr reserved);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileExW(string source, string destination, uint flags);
    /// <summary>
    /// A missing file or directory passes, so a first write to a new path is allowed.
    /// </summary>
    private static void NoFileLink(string path)
    {
        try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Native slot file link rejected."); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
    /// <summary>
    /// Low 16 bits of HResult; for a Win32-based HResult such as 0x80070020 this yields 32.
    /// </summary>
    private static int Code(IOException error) { return error.HResult & 0xFFFF; }
    private static void Cleanup()
    {
        if (PendingOwnCleanup == null) return;
        NoFileLink(PendingOwnCleanup); File.Delete(PendingOwnCleanup); PendingOwnCleanup = null;
    }
    internal static void Write(string path, byte[] bytes)
    {
        lock (Gate)
        {
            string stage = null; bool own = false; IOException failure = null;
            try {
                Cleanup(); NoFileLink(path);
                stage = path + "." + Guid.NewGuid().ToString("N") + ".new";
                // The stage is recorded before writing, so a failure in Write or Flush still
                // leaves it marked for deletion.
                using (FileStream f = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { own = true; PendingOwnCleanup = stage; f.Write(bytes, 0, bytes.Length); f.Flush(true); }
                int last = 0;
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    NoFileLink(path);
                    if (ReplaceFileW(path, stage, null, 0, IntPtr.Zero, IntPtr.Zero)) { PendingOwnCleanup = null; return; }
                    last = Marshal.GetLastWin32Error();
                    // Codes 2 and 3 mean the target or its folder is missing, so the stage is
                    // moved in with the write-through flag 0x8.
                    if (last == 2 || last == 3)
                    {
                        if (MoveFileExW(stage, path, 0x8)) { PendingOwnCleanup = null; return; }
                        last = Marshal.GetLastWin32Error();
                    }
                    // Only codes 5, 32, 33, 80 and 183 are retried, up to five attempts with four
                    // 20 ms pauses.
                    if (last != 5 && last != 32 && last != 33 && last != 80 && last != 183) break;
                    if (attempt < 4) Thread.Sleep(20);
                }
                // The catch below takes this as an IOException, so cleanup runs before it is
                // rethrown.
                throw new ReaderSlotIOException(last, "Native JSON slot publication failed (Win32 " + last + "); physical collection continues.");
            } catch (InvalidDataException) { throw; } catch (IOException e) { failure = e; } catch (UnauthorizedAccessException e) { failure = new ReaderSlotIOException(5, "Native JSON slot access failed (Win32 5); physical collection continues.", e); }
            // A cleanup error is kept only when nothing failed earlier, so the first cause is the
            // one reported.
            try { if (own || PendingOwnCleanup != null) Cleanup(); } catch (InvalidDataException) { throw; } catch (IOException e) { if (failure == null) failure = e; } catch (UnauthorizedAccessException e) { if (failure == null) failure = new ReaderSlotIOException(5, "Native own staging cleanup access failed (Win32 5).", e); }
            if (failure is ReaderSlotIOException) throw failure;
            // Other I/O errors are wrapped with their own low-16-bit code and kept as the inner
            // exception.
            if (failure != null) throw new ReaderSlotIOException(Code(failure), "Native JSON slot I/O failed (Win32 " + Code(failure) + "); physical collection continues.", failure);
        }
    }
}
