/*
 * Runs a signed PowerShell file-setup script as a child process and accepts its outcome only after
 * checking it against the reviewed release. SignedFileSetupExecutor handles planned Install,
 * Update and Recover maintenance, and SignedInitialFileSetup resumes an interrupted first install.
 * Both follow the same order: check the context, take the package lease, run the script through an
 * IFileSetupProcessRunner, require exit code zero, then parse exactly one prefixed JSON result
 * line. After that they check the installed files against the manifest that matches the reported
 * state. WindowsFileSetupProcessRunner launches the system's Windows PowerShell with fixed
 * arguments and caps the output it captures.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace MinoZa.Updates;
public sealed class SignedFileSetupExecutor(VerifiedFileSetupPackage package, VerifiedInstalledRelease installed,
    IFileSetupProcessRunner? runner = null) : IReviewedMaintenanceExecutor
{
    private readonly IFileSetupProcessRunner runner = runner ?? new WindowsFileSetupProcessRunner();

    public async Task<MaintenanceResult> Execute(MaintenancePlan plan, CancellationToken cancellation)
    {
        // The cancellation check comes before any file is read, so a cancelled plan has no effect
        // on disk.
        cancellation.ThrowIfCancellationRequested();
        // Revalidate the install/review binding immediately before launching the signed child.
        if (plan.Mode != package.Mode || plan.Target != installed.Target ||
            plan.ReviewedInstalledManifestSha256 != installed.ManifestSha256 ||
            package.Metadata.Release != installed.Metadata.Release)
            throw new InvalidDataException("setup_context");
        // Only Update re-reads the installed release before launch. The value returned is
        // discarded, so the call matters only for whether it throws.
        if (plan.Mode == DesktopHostMode.Update)
            InstalledReleaseMetadata.Read(installed.InstallationDirectory, installed.ReviewedManifest,
                installed.ManifestSha256, plan.Target, cancellation);
        // The lease is disposed when the method returns, so it covers the script run and all
        // checks on the result. The script path comes from the lease itself.
        using var sourceLease = package.LockAndVerify();
        cancellation.ThrowIfCancellationRequested();
        // Recover is validated only after the lease is held, so the check sees the same package
        // contents that the child will run.
        if (plan.Mode == DesktopHostMode.Recover)
            RecoveryInstalledContext.ValidateForExecution(installed, package, cancellation);
        var r = await runner.Run(sourceLease.Script, plan.Mode, installed.InstallationDirectory, plan.Target, cancellation);
        if (r.ExitCode != 0) throw new InvalidDataException("file_setup_failed");
        // Lines are trimmed so that CRLF output still matches the prefix. Output with zero or
        // several result lines is rejected, not guessed at.
        var lines = r.Output.Split('\n').Select(x => x.Trim()).Where(x =>
            x.StartsWith("MLDD_FILE_RESULT=", StringComparison.Ordinal)).ToArray();
        if (lines.Length != 1) throw new InvalidDataException("file_setup_result");
        // [17..] drops the "MLDD_FILE_RESULT=" prefix, and the remaining JSON is parsed with the
        // same 65,536 limit that Drain applies.
        var result = UpdateWire.Read<JsonElement>(Encoding.UTF8.GetBytes(lines[0][17..]), 65_536);
        // The child must echo this plan's mode, target and the package manifest digest. Its state
        // must be one of the two final values; anything else, including a missing property,
        // throws.
        if (result.GetProperty("schema").GetInt32() != 1 || result.GetProperty("mode").GetString() != plan.Mode.ToString() ||
            result.GetProperty("target").GetString() != plan.Target || result.GetProperty("manifestSHA256").GetString()
                != package.ManifestSha256 || result.GetProperty("state").GetString() is not ("committed" or "rolledBack"))
            throw new InvalidDataException("file_setup_result");
        // Only a Recover run that rolled back is checked against the installed release's own
        // manifest and digest. Every other accepted outcome is checked against the package
        // manifest. For example, Recover plus "rolledBack" uses installed.ManifestSha256, while
        // Install plus "committed" uses package.ManifestSha256.
        InstalledReleaseMetadata.Read(installed.InstallationDirectory, result.GetProperty("state").GetString()
                == "rolledBack" && plan.Mode == DesktopHostMode.Recover ? installed.ReviewedManifest : package.ReviewedManifest,
            result.GetProperty("state").GetString() == "rolledBack" && plan.Mode == DesktopHostMode.Recover
                ? installed.ManifestSha256 : package.ManifestSha256, plan.Target, cancellation);
        // Recover reports null for the auto-load setting, and the other modes echo
        // plan.AutoLoadEnabled.
        return new(plan.Mode, plan.Target, plan.Mode == DesktopHostMode.Recover ? null : plan.AutoLoadEnabled, true,
            null, null, false);
    }
}
// Production child binding is fixed: PowerShell cannot resolve a replaced current directory.
public sealed class WindowsFileSetupProcessRunner : IFileSetupProcessRunner
{
    public async Task<SetupProcessResult> Run(string verifiedScript, DesktopHostMode mode, string destination, string target,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The same modes, targets and script file name are enforced here, whoever the caller is,
        // and the destination must be an absolute path before it reaches the command line.
        if (mode is not (DesktopHostMode.Install or DesktopHostMode.Update or DesktopHostMode.Recover) ||
            target is not ("AutoCADLT" or "GstarCAD") || !Path.IsPathFullyQualified(destination) ||
            Path.GetFileName(verifiedScript) != "INSTALL-LICENSED.ps1")
            throw new InvalidDataException("file_setup_arguments");
        // Each item is passed as its own ArgumentList entry, so values with spaces are not split.
        // Script output is read only after -JsonResult is requested.
        return await Launch(["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File",
                    verifiedScript, "-Mode", mode.ToString(), "-Destination", destination, "-Target", target, "-JsonResult"], cancellation);
    }
    /// <summary>Starts Windows PowerShell with these arguments and returns its exit code and standard output.</summary>
    internal static async Task<SetupProcessResult> Launch(string[] arguments, CancellationToken cancellation)
    {
        // The executable path is built under the System special folder, so no PATH search or
        // working-directory lookup picks the binary.
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            // Redirecting the streams requires UseShellExecute = false. CreateNoWindow keeps the
            // child console from appearing.
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        cancellation.ThrowIfCancellationRequested();
        // Process.Start can return null, and that case is turned into an IOException instead of a
        // null dereference.
        using var child = Process.Start(start) ?? throw new IOException("setup_start");
        // Both streams are drained at once, before waiting for exit, so neither pipe can fill up
        // and block the child.
        var output = Drain(child.StandardOutput);
        var error = Drain(child.StandardError);
        await child.WaitForExitAsync();
        string stdout = await output;
        // Standard error is awaited only so that its size limit still applies; its text is
        // discarded.
        await error;
        return new(child.ExitCode, stdout);
    }
    /// <summary>
    /// Captures at most 65,536 characters and reads to end of stream either way. For example, 32
    /// full 2,048-character reads fill the limit exactly, and the 33rd read sets overflow. Reading
    /// continues so the child is not blocked, and then the method throws.
    /// </summary>
    internal static async Task<string> Drain(StreamReader reader)
    {
        var kept = new StringBuilder();
        var buffer = new char[2048];
        bool overflow = false;
        while (await reader.ReadAsync(buffer) is var count && count > 0)
        {
            if (kept.Length + count <= 65_536) kept.Append(buffer, 0, count); else overflow = true;
        }
        if (overflow) throw new InvalidDataException("setup_output_size");
        return kept.ToString();
    }
}
/// <summary>
/// Completed is true for any rollback. A commit counts only when Retained is true, so a commit
/// whose package was not kept reports false.
/// </summary>
public sealed record InitialFileSetupResult(string BinaryState, bool Retained, string? Error)
{
    public bool Completed => BinaryState == "rolledBack" || (BinaryState == "committed" && Retained);
}
/// <summary>
/// When no runner is injected, a new Windows runner is created for each Execute call.
/// </summary>
public sealed class SignedInitialFileSetup(VerifiedFileSetupPackage package, IFileSetupProcessRunner? runner = null)
{
    /// <summary>
    /// Resumes an interrupted first install from the verified original: the journal is proven under
    /// the package lease, the signed file setup runs in Recover mode, and a commit counts as
    /// complete once the installation verifies and its package is retained.
    /// </summary>
    public async Task<InitialFileSetupResult> Execute(string root, string target, string cache,
        Func<string, long>? availableSpace, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Only a Recover package can resume a first install, and the root must be fully qualified
        // so that the derived journal path is absolute.
        if (package.Mode != DesktopHostMode.Recover || target is not ("AutoCADLT" or "GstarCAD") || !Path.IsPathFullyQualified(root))
            throw new InvalidDataException("initial_recovery_context");
        using var sourceLease = package.LockAndVerify();
        // The journal is checked while the lease is held, and before the child runs, so a journal
        // that does not match stops the run with no changes.
        ValidateInitialJournal(root, target);
        var r = await (runner ?? new WindowsFileSetupProcessRunner()).Run(sourceLease.Script, DesktopHostMode.Recover, root, target, cancellation);
        if (r.ExitCode != 0) throw new InvalidDataException("file_setup_failed");
        // Exactly one result line is accepted; 17 is the length of "MLDD_FILE_RESULT=".
        var lines = r.Output.Split('\n').Select(x => x.Trim()).Where(x =>
            x.StartsWith("MLDD_FILE_RESULT=", StringComparison.Ordinal)).ToArray();
        if (lines.Length != 1) throw new InvalidDataException("file_setup_result");
        var result = UpdateWire.Read<JsonElement>(Encoding.UTF8.GetBytes(lines[0][17..]), 65_536);
        // A null state becomes "", which then fails the allowed-state check below.
        string state = result.GetProperty("state").GetString() ?? "";
        if (result.GetProperty("schema").GetInt32() != 1 || result.GetProperty("mode").GetString() != nameof(DesktopHostMode.Recover) ||
            result.GetProperty("target").GetString() != target || result.GetProperty("manifestSHA256").GetString()
                != package.ManifestSha256 || state is not ("committed" or "rolledBack"))
            throw new InvalidDataException("file_setup_result");
        // A rolled-back first install leaves no receipt behind.
        if (state == "rolledBack")
            return File.Exists(Path.Combine(root, "MLDD-INSTALL.json")) ? throw new InvalidDataException("initial_rollback_result") : new(state, false, null);
        // A commit is checked against the package manifest before retention is attempted. If this
        // check throws, the exception propagates and no result is returned.
        InstalledReleaseMetadata.Read(root, package.ReviewedManifest, package.ManifestSha256, target, cancellation);
        // A commit whose package cannot be retained is reported as not complete, with the reason.
        try { package.RetainInitial(root, target, cache, availableSpace, cancellation); return new(state, true, null); }
        catch (Exception failure) when (failure is IOException or InvalidDataException or UnauthorizedAccessException)
        { return new(state, false, failure.Message); }
    }
    /// <summary>
    /// Accepts a pending first-install journal only if it records this package's Install of exactly
    /// this root, lists each reviewed file plus the receipt as newly created, and matches the
    /// enrollment state found on disk.
    /// </summary>
    private void ValidateInitialJournal(string root, string target)
    {
        // The journal sits in a sibling folder named after the root. For example, a root of
        // C:\A\App reads C:\A\App.mldd-pending\journal.json.
        string path = Path.Combine(root + ".mldd-pending", "journal.json");
        PackageStager.AssertNoReparseAncestors(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked before copying, so an oversized journal is never loaded into memory.
        if (file.Length > 65_536) throw new InvalidDataException("initial_journal_size");
        using var output = new MemoryStream(); file.CopyTo(output);
        var value = UpdateWire.Read<JsonElement>(output.ToArray(), 65_536);
        // Only a literal JSON true enables preservation. An absent value, false or "true" all mean
        // no preservation.
        bool preserve = value.TryGetProperty("preserveEnrollment", out var preserveValue) &&
            preserveValue.ValueKind == JsonValueKind.True;
        // The destination is compared as an exact string to root. Without preservation,
        // licenseSHA256 must be JSON null.
        if (value.GetProperty("mode").GetString() != "Install" ||
            value.GetProperty("schema").GetInt32() != 1 ||
            value.GetProperty("destination").GetString() != root ||
            value.GetProperty("manifestSHA256").GetString() != package.ManifestSha256 ||
            value.GetProperty("state").GetString() is not ("preparing" or "applying" or "recoveryRequired" or "committed")
            || (!preserve && value.GetProperty("licenseSHA256").ValueKind != JsonValueKind.Null))
            throw new InvalidDataException("initial_journal_binding");
        if (preserve)
        {
            string markerPath = Path.Combine(root, "MLDD-UNINSTALL.json");
            // Preservation requires a finished uninstall marker for this same product in the root.
            var marker = UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(markerPath), 65_536);
            if (marker.GetProperty("schema").GetInt32() != 1 ||
                marker.GetProperty("product").GetString() != package.Metadata.Product ||
                marker.GetProperty("state").GetString() != "complete")
                throw new InvalidDataException("reinstall_marker");
            string enrollment = Path.Combine(root, "test-package.json");
            // When the enrollment file is missing, actual is null, so the journal's licenseSHA256
            // must also be JSON null for the check to pass.
            string? actual = File.Exists(enrollment) ? ManifestVerifier.Digest(ProductSetupSession.ReadBounded(enrollment)) : null;
            if (actual != value.GetProperty("licenseSHA256").GetString())
                throw new InvalidDataException("reinstall_enrollment_changed");
        }
        // Maps each reviewed file name to its recorded value, using ordinal comparison.
        var reviewed = UpdateWire.Read<JsonElement>(package.ReviewedManifest, 65_536).GetProperty("files");
        var names = reviewed.EnumerateObject().ToDictionary(
            p => p.Name, p => p.Value.GetString(), StringComparer.Ordinal);
        var entries = value.GetProperty("entries").EnumerateArray().ToArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // There must be one entry per reviewed file plus one for the receipt. For example, a
        // three-file manifest needs exactly four entries.
        if (entries.Length != names.Count + 1) throw new InvalidDataException("initial_journal_inventory");
        foreach (var entry in entries)
        {
            string name = entry.GetProperty("name").GetString() ?? "";
            // A repeated name makes seen.Add return false and falls through to the throw. Every
            // accepted entry must have a null "before", meaning the file did not exist earlier.
            if (seen.Add(name) && entry.GetProperty("before").ValueKind == JsonValueKind.Null)
            {
                // The receipt entry's "after" value is not compared, because the reviewed file
                // list has no entry for the receipt.
                if (name == "MLDD-INSTALL.json")
                    continue;
                if (names.TryGetValue(name, out var after) && after == entry.GetProperty("after").GetString()) continue;
            }
            throw new InvalidDataException("initial_journal_files");
        }
        // With distinct names, a count of N+1 and the receipt present, the other N entries must be
        // exactly the N reviewed files.
        if (!seen.Contains("MLDD-INSTALL.json")) throw new InvalidDataException("initial_journal_inventory");
        // A recovery that does not preserve enrollment refuses to run while a Data folder or an
        // enrollment file is already present.
        if (!preserve && (Directory.Exists(Path.Combine(root, "Data")) ||
            File.Exists(Path.Combine(root, "test-package.json"))))
            throw new InvalidDataException("initial_recovery_has_personal_state");
        InitialRecoveryReceipt.Verify(root, value, package, target);
    }
}
