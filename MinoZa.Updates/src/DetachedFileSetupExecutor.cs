/*
 * Waits for one specific desktop host process to exit and then runs an inner maintenance executor
 * while a named activation mutex is held. VerifiedInstalledHostExit.Open pins the host by process
 * id and start time. It confirms the host's image is the installed desktop file and that its
 * SHA-256 matches the reviewed manifest, then keeps that file open for reading.
 * DetachedFileSetupExecutor.Execute checks that the plan, package and installed release agree and
 * that the current process runs from the staged desktop image. It then takes the package lease,
 * awaits the host's exit through Wait, and runs the inner executor. Both objects are single-use,
 * enforced with interlocked flags.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace MinoZa.Updates;
/// <summary>
/// Holds a process handle plus an open read stream on the host's image file between Open and the
/// end of Wait or Dispose.
/// </summary>
public sealed class VerifiedInstalledHostExit : IDisposable
{
    private readonly Process process;
    private readonly string directory;
    private readonly string manifestHash;
    private readonly string target;
    /// <summary>
    /// Nullable so that Wait's finally and Dispose can each take it with Interlocked.Exchange,
    /// which disposes the stream at most once.
    /// </summary>
    private FileStream? image;
    /// <summary>
    /// 0 means not yet waited, 1 waiting, 2 exited as required, 3 failed or disposed; Wait proceeds
    /// only from 0.
    /// </summary>
    private int state;

    private VerifiedInstalledHostExit(Process process, FileStream image, VerifiedInstalledRelease installed)
    {
        this.process = process;
        this.image = image;
        directory = installed.InstallationDirectory;
        manifestHash = installed.ManifestSha256;
        target = installed.Target;
    }

    /// <summary>Opens the reviewed desktop host process and holds its verified image open until the process has exited.</summary>
    public static VerifiedInstalledHostExit Open(VerifiedInstalledRelease installed, HostProcessSelector selector)
    {
        ArgumentNullException.ThrowIfNull(installed); ArgumentNullException.ThrowIfNull(selector);
        // Rejects non-Windows hosts, non-positive ids or start ticks, and the current process's
        // own id.
        if (!OperatingSystem.IsWindows() || selector.ProcessId <= 0 || selector.ProcessId == Environment.ProcessId || selector.StartUtcTicks <= 0) throw new InvalidDataException("host_process_selector");
        Process? candidate = null; FileStream? held = null;
        try
        {
            // Reading SafeHandle opens a handle to the process right away, so the identity checks
            // that follow apply to the same process object that is later waited on.
            candidate = Process.GetProcessById(selector.ProcessId); _ = candidate.SafeHandle;
            // The UTC start ticks must match exactly, so a different process that reused the same
            // id fails here.
            if (candidate.HasExited || candidate.StartTime.ToUniversalTime().Ticks != selector.StartUtcTicks) throw new InvalidDataException("host_process_identity");
            // The expected image is the desktop file under the installation directory, and none of
            // its ancestors may be a reparse point.
            string expected = Path.GetFullPath(Path.Combine(installed.InstallationDirectory, installed.Metadata.DesktopFile)); PackageStager.AssertNoReparseAncestors(expected);
            string path = candidate.MainModule?.FileName ?? throw new IOException("host_process_image");
            if (!string.Equals(Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("host_process_image");
            // The manifest is read with a 65,536 limit. A missing "files" entry or desktop-file
            // key throws KeyNotFoundException, which the first catch turns into
            // host_process_unavailable.
            JsonElement manifest = UpdateWire.Read<JsonElement>(installed.ReviewedManifest, 65_536);
            string hash = manifest.GetProperty("files").GetProperty(installed.Metadata.DesktopFile).GetString() ?? throw new InvalidDataException("host_process_hash");
            // FileShare.Read lets others read but not write or delete the image while it is held.
            // The hash is taken from this same stream, so the hashed bytes are the ones being
            // held.
            held = new FileStream(expected, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The manifest value must be lowercase hex. HasExited is checked again because hashing
            // can take time.
            if (Convert.ToHexString(SHA256.HashData(held)).ToLowerInvariant() != hash || candidate.HasExited) throw new InvalidDataException("host_process_hash");
            return new(candidate, held, installed);
        }
        catch (Exception cause) when (cause is ArgumentException or InvalidOperationException or Win32Exception or KeyNotFoundException)
        { held?.Dispose(); candidate?.Dispose(); throw new IOException("host_process_unavailable", cause); }
        catch { held?.Dispose(); candidate?.Dispose(); throw; }
    }
    /// <summary>
    /// The manifest hash and target are compared ordinally, while the directory is compared
    /// case-insensitively.
    /// </summary>
    internal bool Matches(VerifiedInstalledRelease installed) => manifestHash == installed.ManifestSha256 && target == installed.Target && string.Equals(directory, installed.InstallationDirectory, StringComparison.OrdinalIgnoreCase);

    public async Task Wait(TimeSpan timeout, CancellationToken cancellation = default, int? requiredExitCode = null)
    {
        // The timeout must lie in the range greater than zero and at most two minutes.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2)) throw new InvalidDataException("host_exit_timeout");
        // A second call, or a call after Dispose, finds the state non-zero and fails.
        if (Interlocked.CompareExchange(ref state, 1, 0) != 0) throw new IOException("host_exit_already_used");
        using CancellationTokenSource limit = new(timeout); using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(limit.Token, cancellation);
        // When requiredExitCode is given, a host that exits with any other code counts as a
        // rejected handoff.
        try { cancellation.ThrowIfCancellationRequested(); await process.WaitForExitAsync(linked.Token); cancellation.ThrowIfCancellationRequested(); if (!process.HasExited) throw new IOException("host_exit_unconfirmed"); if (requiredExitCode.HasValue && process.ExitCode != requiredExitCode.Value) throw new IOException("host_handoff_not_accepted"); Volatile.Write(ref state, 2); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { Volatile.Write(ref state, 3); throw new IOException("host_exit_timeout"); }
        catch { Volatile.Write(ref state, 3); throw; }
        finally { Interlocked.Exchange(ref image, null)?.Dispose(); }
    }
    /// <summary>
    /// Setting the state to 3 makes any later Wait fail with host_exit_already_used.
    /// </summary>
    public void Dispose() { Interlocked.Exchange(ref state, 3); Interlocked.Exchange(ref image, null)?.Dispose(); process.Dispose(); }
}

/// <summary>Runs its inner fully validated file plan after its reviewed host has exited and the shared activation lock is held.</summary>
public sealed class DetachedFileSetupExecutor : IReviewedMaintenanceExecutor
{
    private readonly VerifiedFileSetupPackage package;
    private readonly VerifiedInstalledRelease installed;
    private readonly VerifiedInstalledHostExit host;
    private readonly TimeSpan timeout;
    private readonly IReviewedMaintenanceExecutor inner;
    private readonly int? requiredExitCode;
    /// <summary>
    /// Set to 1 by the first Execute; the check happens before validation, so a failed call still
    /// consumes the instance.
    /// </summary>
    private int used;

    /// <summary>
    /// The public constructor wraps a SignedFileSetupExecutor and leaves requiredExitCode null, so
    /// any host exit code is accepted.
    /// </summary>
    public DetachedFileSetupExecutor(VerifiedFileSetupPackage package, VerifiedInstalledRelease installed, VerifiedInstalledHostExit host, TimeSpan timeout, IFileSetupProcessRunner? runner = null)
        : this(package, installed, host, timeout, new SignedFileSetupExecutor(package, installed, runner)) { }
    private DetachedFileSetupExecutor(VerifiedFileSetupPackage package, VerifiedInstalledRelease installed, VerifiedInstalledHostExit host, TimeSpan timeout, IReviewedMaintenanceExecutor inner, int? requiredExitCode = null)
    {
        // Only Update, Uninstall and Repair are allowed. The host must have been opened for this
        // same installed release, and the timeout must fall in the same range Wait enforces.
        if (package.Mode is not (DesktopHostMode.Update or DesktopHostMode.Uninstall or DesktopHostMode.Repair) || !host.Matches(installed) || timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2)) throw new InvalidDataException("detached_setup_context");
        this.package = package; this.installed = installed; this.host = host; this.timeout = timeout; this.inner = inner; this.requiredExitCode = requiredExitCode;
    }
    public static DetachedFileSetupExecutor ForCommonSetup(VerifiedFileSetupPackage package, VerifiedInstalledRelease installed, VerifiedInstalledHostExit host, TimeSpan timeout, string choiceRoot, ICommonSetupProcessRunner? runner = null, int? requiredExitCode = null) =>
        new(package, installed, host, timeout, new SignedCommonSetupExecutor(package, installed, choiceRoot, runner), requiredExitCode);
    public static DetachedFileSetupExecutor ForUninstall(ProductUpdateSelection selection, VerifiedInstalledHostExit host, TimeSpan timeout, ICommonSetupProcessRunner? runner = null, int? requiredExitCode = null) =>
        new(selection.Package, selection.State.Installed, host, timeout, ProductUninstall.ExternalExecutor(selection, runner), requiredExitCode);
    public static DetachedFileSetupExecutor ForRepair(ProductUpdateSelection selection, VerifiedInstalledHostExit host, TimeSpan timeout, ICommonSetupProcessRunner? runner = null, int? requiredExitCode = null) =>
        new(selection.Package, selection.State.Installed, host, timeout, ProductRepair.ExternalExecutor(selection, runner), requiredExitCode);

    public async Task<MaintenanceResult> Execute(MaintenancePlan plan, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (Interlocked.Exchange(ref used, 1) != 0) throw new IOException("detached_setup_already_used");
        // For Uninstall and Repair the package manifest must equal the installed manifest. For
        // Update both the initial sequence and the parsed version must be strictly greater than
        // the installed ones; the release must match in every mode.
        bool repairMaterial = plan.Mode is DesktopHostMode.Uninstall or DesktopHostMode.Repair;
        if (plan.Mode != package.Mode || plan.Target != installed.Target || plan.ReviewedInstalledManifestSha256 != installed.ManifestSha256 || package.Metadata.Release != installed.Metadata.Release || (repairMaterial ? package.ManifestSha256 != installed.ManifestSha256 : package.Metadata.InitialSequence <= installed.Metadata.InitialSequence || ManifestVerifier.ParseVersion(package.Metadata.Version) <= ManifestVerifier.ParseVersion(installed.Metadata.Version))) throw new InvalidDataException("detached_setup_context");
        string imagePath = package.DesktopImage;
        using Process current = Process.GetCurrentProcess(); string path = current.MainModule?.FileName ?? throw new IOException("staged_host_image"); string actual = Path.GetFullPath(path), owner = Path.GetFullPath(installed.InstallationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The running executable must be the package's desktop image and must lie outside the
        // installation directory.
        if (actual.StartsWith(owner, StringComparison.OrdinalIgnoreCase) || !string.Equals(actual, Path.GetFullPath(imagePath), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("staged_host_image");
        using SetupReadLease lease = package.LockAndVerify();
        // Host exit is awaited before the activation mutex is tried.
        await host.Wait(timeout, cancellation, requiredExitCode);
        cancellation.ThrowIfCancellationRequested();
        // Mutex ownership belongs to a thread, so acquiring it, running the inner executor
        // synchronously and releasing it all happen inside one delegate on one thread.
        // CancellationToken.None lets the delegate always start, so its finally always runs.
        return await Task.Run(() =>
        {
            using Mutex activation = new(false, @"Local\MinoZaCodeActivation");
            bool entered;
            // WaitOne(0) does not wait: if another holder has the mutex, the call fails
            // immediately as busy.
            try { entered = activation.WaitOne(0); }
            catch (AbandonedMutexException) { entered = true; }
            if (!entered) throw new IOException("desktop_host_busy");
            try { cancellation.ThrowIfCancellationRequested(); return inner.Execute(plan, cancellation).GetAwaiter().GetResult(); }
            finally { activation.ReleaseMutex(); }
        }, CancellationToken.None);
    }
}
