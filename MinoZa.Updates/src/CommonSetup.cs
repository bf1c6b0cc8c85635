using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace MinoZa.Updates;

/// <summary>
/// Exit code and captured standard output of one setup script run.
/// </summary>
public sealed record SetupProcessResult(int ExitCode, string Output);

/// <summary>
/// Runs the verified Install-Code.ps1 of a package for an update or for the recovery of an
/// interrupted update, then proves the installation it left behind.
/// </summary>
public sealed class SignedCommonSetupExecutor(VerifiedFileSetupPackage package, VerifiedInstalledRelease installed,
    string choiceRoot, ICommonSetupProcessRunner? runner) : IReviewedMaintenanceExecutor
{
    /// <summary>
    /// A supplied runner replaces the real PowerShell launch.
    /// </summary>
    private readonly ICommonSetupProcessRunner runner = runner ?? new WindowsCommonSetupProcessRunner();

    public async Task<MaintenanceResult> Execute(MaintenancePlan plan, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Only Update and Recover run here, and the plan must name the installed release that was
        // reviewed for this package.
        if (plan.Mode is not (DesktopHostMode.Update or DesktopHostMode.Recover) || plan.Mode != package.Mode ||
            plan.Target != installed.Target || plan.ReviewedInstalledManifestSha256 != installed.ManifestSha256 ||
            package.Metadata.Release != installed.Metadata.Release)
            throw new InvalidDataException("setup_context");
        // An update starts only from an installation that still matches its reviewed manifest.
        if (plan.Mode == DesktopHostMode.Update)
            InstalledReleaseMetadata.Read(installed.InstallationDirectory, installed.ReviewedManifest,
                installed.ManifestSha256, plan.Target, cancellation);
        // The lease stays open until Execute returns, so the script runs from the verified copy.
        using var sourceLease = package.LockAndVerify();
        cancellation.ThrowIfCancellationRequested();
        if (plan.Mode == DesktopHostMode.Recover)
            RecoveryInstalledContext.ValidateForExecution(installed, package, cancellation);
        var run = await runner.Run(Path.Combine(package.Directory, "Install-Code.ps1"), plan.Mode, plan.Target,
            plan.AutoLoadEnabled, cancellation);
        MaintenanceFailure.ThrowIfFailed(run, plan.Mode == DesktopHostMode.Update ? "update_failed" : "recovery_failed");
        // Output over 65,536 characters is refused before parsing; exactly one result line counts.
        if (run.Output.Length > 65_536) throw new InvalidDataException("common_setup_result");
        var lines = run.Output.Split('\n').Select(x => x.Trim())
            .Where(x => x.StartsWith("MLDD_COMBINED_RESULT=", StringComparison.Ordinal)).ToArray();
        if (lines.Length != 1) throw new InvalidDataException("common_setup_result");
        var result = UpdateWire.Read<JsonElement>(Encoding.UTF8.GetBytes(lines[0]["MLDD_COMBINED_RESULT=".Length..]), 65_536);
        string? binaryState = result.GetProperty("binaryState").GetString(), registrationState = result.GetProperty("registrationState").GetString();
        // An update must commit with the requested registration; a recovery may commit or roll back.
        if (result.GetProperty("schema").GetInt32() != 1 || result.GetProperty("mode").GetString() != plan.Mode.ToString() ||
            result.GetProperty("target").GetString() != plan.Target ||
            result.GetProperty("manifestSHA256").GetString() != package.ManifestSha256 ||
            binaryState is not ("committed" or "rolledBack") ||
            (plan.Mode == DesktopHostMode.Update && (binaryState != "committed" ||
                registrationState is not ("registered" or "disabled") ||
                result.GetProperty("autoLoadEnabled").GetBoolean() != plan.AutoLoadEnabled)))
            throw new InvalidDataException("common_setup_result");
        // The script's report is not trusted alone: a rollback must leave the installed release, a
        // commit the package's release.
        bool rolledBack = binaryState == "rolledBack";
        var current = InstalledReleaseMetadata.Read(installed.InstallationDirectory,
            rolledBack ? installed.ReviewedManifest : package.ReviewedManifest,
            rolledBack ? installed.ManifestSha256 : package.ManifestSha256, plan.Target, cancellation);
        // After an update the stored choice must equal the requested setting, as after an install.
        if (plan.Mode == DesktopHostMode.Update &&
            InstalledStateProvider.ReadChoice(current, choiceRoot, cancellation) != plan.AutoLoadEnabled)
            throw new InvalidDataException("registration_pending");
        // Recover reports no auto-load choice.
        return new(plan.Mode, plan.Target, plan.Mode == DesktopHostMode.Recover ? null : plan.AutoLoadEnabled, true,
            binaryState, registrationState, false);
    }
}

// Production child binding is fixed: PowerShell cannot resolve a replaced current directory.
public sealed class WindowsCommonSetupProcessRunner : ICommonSetupProcessRunner
{
    public async Task<SetupProcessResult> Run(string verifiedScript, DesktopHostMode mode, string? target, bool autoLoadEnabled,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Only the modes the common setup serves, the two targets and the expected script file name
        // reach the command line.
        if (mode is not (DesktopHostMode.Install or DesktopHostMode.Configure or DesktopHostMode.Update or
                DesktopHostMode.Recover or DesktopHostMode.RepairRegistration or DesktopHostMode.Uninstall or
                DesktopHostMode.Repair) ||
            target is not ("AutoCADLT" or "GstarCAD") || !Path.IsPathFullyQualified(verifiedScript) ||
            Path.GetFileName(verifiedScript) != "Install-Code.ps1")
            throw new InvalidDataException("common_setup_arguments");
        // Each value is its own argument. The switch takes its value after a colon, the form
        // PowerShell accepts for a switch under -File.
        return await WindowsFileSetupProcessRunner.Launch(["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File",
                    verifiedScript, "-Mode", mode.ToString(), "-Target", target,
                    "-AutoLoadEnabled:" + (autoLoadEnabled ? "$true" : "$false"), "-JsonResult"], cancellation);
    }
}
