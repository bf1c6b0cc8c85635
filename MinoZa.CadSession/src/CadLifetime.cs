/*
 * Decides when a CAD-bound session should close and checks an installation path before start.
 * ShouldClose probes for a CAD process at most once a second and returns true only once CAD has
 * been seen absent, with no activity and nothing pending, for at least two seconds.
 * ObserveWindowsCad can serve as that probe by matching process names.
 * InstallationStartGuard.Check rejects unusable paths and reparse points, takes a per-path named
 * mutex without waiting, and refuses to start while recovery markers exist. Every refusal is an
 * IOException whose message is a short code.
 */
using System.Runtime.Versioning;
using System.ComponentModel;

namespace MinoZa.CadSession;
internal sealed class CadLifetime
{
    private readonly Func<bool?> _observeCad;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Timestamp of the last probe; null until the first probe.
    /// </summary>
    private long? _sampled;
    /// <summary>
    /// Start of the current run of closed observations; null when none is running.
    /// </summary>
    private long? _closedSince;
    public CadLifetime(Func<bool?> observeCad, TimeProvider? clock = null)
    { _observeCad = observeCad; _clock = clock ?? TimeProvider.System; }
    internal bool ShouldClose(bool activity, Func<bool> pending)
    {
        if (activity) _closedSince = null;
        long now = _clock.GetTimestamp();
        // Within a second of the last probe, returns false without probing or touching the closed
        // streak.
        if (_sampled.HasValue && _clock.GetElapsedTime(_sampled.Value, now) < TimeSpan.FromSeconds(1))
            return false;
        _sampled = now;
        bool? running = _observeCad();
        // A null probe result counts as running, so an unknown state never leads to closing.
        if (running != false || activity || pending()) { _closedSince = null; return false; }
        if (_closedSince is not { } since) { since = now; _closedSince = since; }
        // Example: first closed probe at t=0 sets since; at t=1 elapsed is 1s, so false; at t=2
        // elapsed is 2s, so true.
        return _clock.GetElapsedTime(since, now) >= TimeSpan.FromSeconds(2);
    }
    internal static bool? ObserveWindowsCad()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Starts empty so the finally loop still runs if GetProcesses throws.
        var processes = Array.Empty<System.Diagnostics.Process>();
        try
        {
            processes = System.Diagnostics.Process.GetProcesses();
            return processes.Any(p => IsCad(p.ProcessName));
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException) { return null; }
        finally { foreach (var process in processes) process.Dispose(); }
    }
    internal static bool IsCad(string name) =>
        name.Equals("acad", StringComparison.OrdinalIgnoreCase)
     || name.Equals("acadlt", StringComparison.OrdinalIgnoreCase)
     || name.Equals("gcad", StringComparison.OrdinalIgnoreCase)
     || name.Equals("gstarcad", StringComparison.OrdinalIgnoreCase);
}
internal static class InstallationStartGuard
{
    internal static void Check(string installation)
    {
        if (!OperatingSystem.IsWindows() || !Path.IsPathFullyQualified(installation)
         || installation.StartsWith(@"\\", StringComparison.Ordinal))
            throw new IOException("installation_path");
        // Example: "C:\" trims to "C:", which equals its trimmed root and is rejected.
        var fullPath = Path.GetFullPath(installation).TrimEnd('\\', '/');
        if (fullPath == Path.GetPathRoot(fullPath)?.TrimEnd('\\', '/'))
            throw new IOException("installation_path");
        RejectLinks(fullPath);
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(fullPath.ToUpperInvariant())));
        using var mutex = new Mutex(false, "Local\\MinoZaInstall-" + key);
        bool acquired;
        // A zero timeout never blocks; an abandoned mutex still counts as acquired.
        try { acquired = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }
        if (!acquired) throw new IOException("installation_maintenance");
        try
        {
            // Checked again now that the mutex is held.
            RejectLinks(fullPath);
            var pending = fullPath + ".mldd-pending";
            if (File.Exists(pending) || Directory.Exists(pending)
             || File.Exists(fullPath + ".mldd-repair") || Directory.Exists(fullPath + ".mldd-repair")
             || File.Exists(Path.Combine(fullPath, "MLDD-UNINSTALL.json")))
                throw new IOException("installation_recovery_required");
            var directory = Path.GetDirectoryName(fullPath);
            // Sibling entries named after the folder followed by ".mldd-init-" also block start.
            if (directory is not null && Directory.Exists(directory)
             && Directory.EnumerateFileSystemEntries(directory, Path.GetFileName(fullPath) + ".mldd-init-*").Any())
                throw new IOException("installation_recovery_required");
        }
        finally { mutex.ReleaseMutex(); }
    }
    private static void RejectLinks(string path)
    {
        // Walks from the path up to its root, checking each component that exists.
        for (var node = path; node is not null; node = Path.GetDirectoryName(node))
            if ((File.Exists(node) || Directory.Exists(node))
             && (File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("installation_link");
    }
}
