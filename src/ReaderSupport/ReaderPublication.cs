/*
 * Writes a byte buffer to a slot file by staging it beside the target and swapping it in, and
 * keeps diagnostic counters about those writes. ReaderSlotPublisher.Write serializes callers on
 * one lock, stages the bytes, retries the native replace a few times, then turns I/O and access
 * errors into ReaderSlotIOException. A staging file that could not be deleted is remembered in
 * shared static state and removed at the start of the next Write. ReaderPublicationHealth is
 * updated separately through Succeeded and Failed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class ReaderSlotIOException : IOException
{
    internal readonly int Win32Code;
    internal ReaderSlotIOException(int code, string message, Exception inner = null) : base(message, inner) { Win32Code = code; }
}

internal sealed class ReaderPublicationHealth
{
    long Failures;
    int Consecutive;
    double? LastSuccessSample;
    double? LastSuccessAt;
    double? LastFailureAt;
    int? LastCode;
    string LastError;

    internal void Succeeded(double? physicalAt, double at)
    {
        Consecutive = 0;
        LastSuccessSample = physicalAt;
        LastSuccessAt = at;
    }

    internal void Failed(ReaderSlotIOException failure, double at)
    {
        // Both counters stop at their type's maximum instead of wrapping around.
        if (Failures < long.MaxValue) Failures++;
        if (Consecutive < int.MaxValue) Consecutive++;
        LastFailureAt = at;
        LastCode = failure.Win32Code;
        // Keeps at most the first 240 characters of the message, so a 300-character message is
        // stored as 240.
        LastError = failure.Message.Length > 240 ? failure.Message.Substring(0, 240) : failure.Message;
    }

    internal object Snapshot()
    {
        return new {
            schemaVersion = 1,
            completedPublicationOutcomes = "Previous completed publication attempts; diagnostic only",
            failedPublications = Failures,
            consecutiveFailures = Consecutive,
            lastSuccessfulPhysicalSampleSeconds = LastSuccessSample,
            lastSuccessfulAttemptRelativeSeconds = LastSuccessAt,
            lastFailedAttemptRelativeSeconds = LastFailureAt,
            lastFailureWin32Code = LastCode,
            lastFailureError = LastError,
            stale = true,
            hid = false,
            steam = false
        };
    }
}

internal static class ReaderSlotPublisher
{
    static readonly object Gate = new object();
    /// <summary>
    /// Guarded by Gate; it is non-null only while a staging file of ours may still exist on disk.
    /// </summary>
    static string PendingOwnCleanup;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool ReplaceFileW(string target, string replacement, string backup, uint flags, IntPtr exclude, IntPtr reserved);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool MoveFileExW(string source, string destination, uint flags);

    static void NoFileLink(string path)
    {
        // A missing file or directory counts as no link; the InvalidDataException is rethrown
        // unwrapped by Write.
        try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Native slot file link rejected."); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
    /// <summary>
    /// Takes the low 16 bits of HResult, where HRESULTs built from Win32 errors carry the Win32
    /// code.
    /// </summary>
    static int Code(IOException error) { return error.HResult & 0xffff; }
    static void Cleanup()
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
            string staging = null;
            bool owned = false;
            IOException failure = null;
            try
            {
                Cleanup();
                NoFileLink(path);
                // The random suffix keeps the staging file in the target's directory and avoids
                // clashing with an existing file, which CreateNew would reject.
                staging = path + "." + Guid.NewGuid().ToString("N") + ".new";
                // owned and PendingOwnCleanup are set before writing, so a failed write still
                // deletes the partial file; Flush(true) pushes the bytes to disk before the swap.
                using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { owned = true; PendingOwnCleanup = staging; stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                int last = 0;
                // At most five attempts with four 20 ms pauses, about 80 ms of waiting in total.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    NoFileLink(path);
                    if (ReplaceFileW(path, staging, null, 0, IntPtr.Zero, IntPtr.Zero)) { PendingOwnCleanup = null; return; }
                    last = Marshal.GetLastWin32Error();
                    // When the replace fails with code 2 or 3, the staging file is moved into
                    // place with write-through instead.
                    if ((last == 2 || last == 3) && MoveFileExW(staging, path, 8 /*MOVEFILE_WRITE_THROUGH*/)) { PendingOwnCleanup = null; return; }
                    // A failed move overwrites the code, so the move's own error decides whether
                    // to retry.
                    if (last == 2 || last == 3) last = Marshal.GetLastWin32Error();
                    if (last != 5 && last != 32 && last != 33 && last != 80 && last != 183) break;
                    if (attempt < 4) Thread.Sleep(20);
                }
                // Caught by the IOException handler below, so staging cleanup still runs before it
                // propagates.
                throw new ReaderSlotIOException(last, "Native JSON slot publication failed (Win32 " + last + "); physical collection continues.");
            }
            catch (InvalidDataException) { throw; }
            catch (IOException cause) { failure = cause; }
            catch (UnauthorizedAccessException cause) { failure = new ReaderSlotIOException(5, "Native JSON slot access failed (Win32 5); physical collection continues.", cause); }
            // A cleanup error is reported only if nothing failed earlier; otherwise the first
            // failure wins.
            try { if (owned || PendingOwnCleanup != null) Cleanup(); }
            catch (InvalidDataException) { throw; }
            catch (IOException cause) { if (failure == null) failure = cause; }
            catch (UnauthorizedAccessException cause) { if (failure == null) failure = new ReaderSlotIOException(5, "Native own staging cleanup access failed (Win32 5).", cause); }
            if (failure is ReaderSlotIOException) throw failure;
            if (failure != null) throw new ReaderSlotIOException(Code(failure), "Native JSON slot I/O failed (Win32 " + Code(failure) + "); physical collection continues.", failure);
        }
    }
}
