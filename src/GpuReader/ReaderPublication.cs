/*
 * Publishes JSON slot files: Write stages the bytes in a new temporary file beside the target,
 * flushes it to disk, then swaps it in with ReplaceFileW or, after codes 2 or 3, with MoveFileExW.
 * A static lock serializes writes, and PendingOwnCleanup carries a leftover staging file into the
 * next call, which deletes it first. Failures reach the caller as ReaderSlotIOException, which
 * ReaderPublicationHealth records; link rejections stay InvalidDataException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

internal sealed class ReaderSlotIOException : IOException
{
    internal readonly int Win32Code;
    internal ReaderSlotIOException(int code, string message, Exception inner = null) : base(message, inner) { Win32Code = code; }
}

internal sealed class ReaderPublicationHealth
{
    /// <summary>
    /// Failures totals every failure since start, while Consecutive goes back to zero on the next
    /// success.
    /// </summary>
    private long Failures;
    private int Consecutive;
    private double? LastSuccessSample;
    private double? LastSuccessAt;
    private double? LastFailureAt;
    private int? LastCode;
    private string LastError;

    internal void Succeeded(double? physicalAt, double at)
    {
        Consecutive = 0;
        LastSuccessSample = physicalAt;
        LastSuccessAt = at;
    }

    internal void Failed(ReaderSlotIOException failure, double at)
    {
        // Both counters saturate instead of wrapping.
        if (Failures < long.MaxValue) Failures++;
        if (Consecutive < int.MaxValue) Consecutive++;
        LastFailureAt = at;
        LastCode = failure.Win32Code;
        LastError = failure.Message.Length <= 240 ? failure.Message : failure.Message.Substring(0, 240);
    }

    internal object Snapshot()
    {
        return new
        {
            schema = 1, description = "Previous completed publication attempts; diagnostic only",
            failures = Failures,
            consecutive_failures = Consecutive,
            last_success_sample_at = LastSuccessSample,
            last_success_at = LastSuccessAt,
            last_failure_at = LastFailureAt,
            last_error_code = LastCode, last_error = LastError,
            diagnostic_only = true, live = false, writes = false
        };
    }
}

internal static class ReaderSlotPublisher
{
    private static readonly object Gate = new object();
    private static string PendingOwnCleanup;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ReplaceFileW(string target, string replacement, string backup, uint flags, IntPtr exclude, IntPtr reserved);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileExW(string source, string destination, uint flags);

    /// <summary>
    /// A missing file or folder is accepted, because the slot may not exist yet; an existing link
    /// throws.
    /// </summary>
    private static void NoFileLink(string path)
    {
        try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Native slot file link rejected."); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// Keeps the low 16 bits of HResult, e.g. 0x80070020 gives 32.
    /// </summary>
    private static int Code(IOException error) { return error.HResult & 0xFFFF; }

    private static void Cleanup()
    {
        if (PendingOwnCleanup == null) return;
        NoFileLink(PendingOwnCleanup);
        File.Delete(PendingOwnCleanup);
        PendingOwnCleanup = null;
    }

    internal static void Write(string path, byte[] bytes)
    {
        lock (Gate)
        {
            string temporary = null;
            bool ownCreated = false;
            IOException failure = null;
            try
            {
                Cleanup();
                NoFileLink(path);
                // The random suffix and CreateNew make the staging file new to this call; it is
                // marked for cleanup before any byte is written.
                temporary = path + "." + Guid.NewGuid().ToString("N") + ".new";
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    ownCreated = true;
                    PendingOwnCleanup = temporary;
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the swap.
                    stream.Flush(true);
                }
                const uint WriteThrough = 0x00000008;
                int last = 0;
                // Up to five attempts, 20 ms apart; codes 5, 32, 33, 80 and 183 are retried, and
                // any other code stops the loop at once.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    NoFileLink(path);
                    if (ReplaceFileW(path, temporary, null, 0, IntPtr.Zero, IntPtr.Zero))
                    { PendingOwnCleanup = null; return; }
                    last = Marshal.GetLastWin32Error();
                    if ((last == 2 || last == 3) && MoveFileExW(temporary, path, WriteThrough))
                    { PendingOwnCleanup = null; return; }
                    // Read again, because the failed MoveFileExW sets its own error code.
                    if (last == 2 || last == 3) last = Marshal.GetLastWin32Error();
                    if (last != 5 && last != 32 && last != 33 && last != 80 && last != 183) break;
                    if (attempt < 4) System.Threading.Thread.Sleep(20);
                }
                throw new ReaderSlotIOException(last, "Native JSON slot publication failed (Win32 " + last + "); physical collection continues.");
            }
            catch (InvalidDataException) { throw; }
            catch (IOException error) { failure = error; }
            catch (UnauthorizedAccessException error) { failure = new ReaderSlotIOException(5, "Native JSON slot access failed (Win32 5); physical collection continues.", error); }
            // Deletes a staging file created here or left from before; a cleanup error is reported
            // only when no earlier failure exists.
            try { if (ownCreated || PendingOwnCleanup != null) Cleanup(); }
            catch (InvalidDataException) { throw; }
            catch (IOException error) { if (failure == null) failure = error; }
            catch (UnauthorizedAccessException error) { if (failure == null) failure = new ReaderSlotIOException(5, "Native own staging cleanup access failed (Win32 5).", error); }
            if (failure is ReaderSlotIOException) throw failure;
            if (failure != null) throw new ReaderSlotIOException(Code(failure), "Native JSON slot I/O failed (Win32 " + Code(failure) + "); physical collection continues.", failure);
        }
    }
}
