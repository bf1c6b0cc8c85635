/*
 * Repairs the auto-load registration of an installed release by running the package's common setup
 * script in RepairRegistration mode. PendingChoice reads the unfinished registration journals to
 * find the single auto-load choice they share. Execute requires the plan, the installed release
 * and the package to agree on target and manifest, and requires that choice to still equal the
 * constructor's enabled value. It then runs the script under the package lease, checks its one
 * prefixed JSON result, and confirms that the stored choice matches before retaining the package.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MinoZa.Updates;
public sealed class SignedRegistrationRepair(VerifiedFileSetupPackage package, VerifiedInstalledRelease installed,
    string choiceRoot, string cacheRoot, bool enabled, ICommonSetupProcessRunner? runner = null) : IReviewedMaintenanceExecutor
{
    /// <summary>
    /// Returns the enabled value shared by every unfinished journal. It throws if any two of them
    /// disagree or if none are found.
    /// </summary>
    public static bool PendingChoice(VerifiedInstalledRelease installed, string choiceRoot,
        CancellationToken cancellation = default)
    {
        PackageStager.AssertNoReparseAncestors(choiceRoot);
        bool? desired = null;
        foreach (var attemptPath in Directory.EnumerateDirectories(choiceRoot))
        {
            cancellation.ThrowIfCancellationRequested();
            // The \A and \z anchors match the whole folder name: exactly 32 lowercase hex
            // characters. Any other folder is ignored.
            if (!Regex.IsMatch(Path.GetFileName(attemptPath), "\\A[a-f0-9]{32}\\z")) continue;
            PackageStager.AssertNoReparseAncestors(attemptPath);
            string journalPath = Path.Combine(attemptPath, "journal.json");
            if (!File.Exists(journalPath)) continue;
            var journal = UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(journalPath), 65_536);
            string state = journal.GetProperty("state").GetString() ?? "";
            // Finished attempts carry no pending intent and are skipped. These state names use
            // hyphens, unlike the camelCase states in the file-setup journals.
            if (state is "committed" or "rolled-back") continue;
            if (state is not ("preparing" or "applying" or "recovery-required") ||
                journal.GetProperty("schema").GetInt32() != 1)
                throw new InvalidDataException("registration_journal");
            string kind = journal.GetProperty("kind").GetString() ?? "";
            // The kind must be one allowed for the installed target; one target allows one kind,
            // and the other allows two.
            bool kindValid = installed.Target == "GstarCAD"
                ? kind == "GstarUserStartup" : kind is "AutoCADLTBundle" or "AutoCADLTUserStartup";
            if (!kindValid) throw new InvalidDataException("registration_target");
            bool journalDesired = journal.GetProperty("enabled").GetBoolean();
            if (desired is not null && desired != journalDesired)
                throw new InvalidDataException("registration_intent_ambiguous");
            desired = journalDesired;
        }
        return desired ?? throw new InvalidDataException("registration_pending_missing");
    }

    public async Task<MaintenanceResult> Execute(MaintenancePlan plan, CancellationToken cancellation)
    {
        // The package must be a Recover package for the very manifest that is installed, so the
        // repair never changes release files.
        if (plan.Mode != DesktopHostMode.Recover || plan.Target != installed.Target ||
            plan.AutoLoadEnabled != enabled || plan.ReviewedInstalledManifestSha256 != installed.ManifestSha256 ||
            package.Mode != DesktopHostMode.Recover || package.ManifestSha256 != installed.ManifestSha256)
            throw new InvalidDataException("registration_repair_context");
        InstalledReleaseMetadata.Read(installed.InstallationDirectory, installed.ReviewedManifest,
            installed.ManifestSha256, installed.Target, cancellation);
        // The choice is read again just before launch, so a change made since planning stops the
        // repair.
        if (PendingChoice(installed, choiceRoot, cancellation) != enabled)
            throw new InvalidDataException("registration_intent_changed");
        using var source = package.LockAndVerify();
        var result = await (runner ?? new WindowsCommonSetupProcessRunner()).Run(
            Path.Combine(package.Directory, "Install-Code.ps1"), DesktopHostMode.RepairRegistration,
            plan.Target, enabled, cancellation);
        MaintenanceFailure.ThrowIfFailed(result, "registration_repair_failed");
        // The limit applies to UTF-8 bytes, not characters, so multi-byte text reaches it sooner.
        if (Encoding.UTF8.GetByteCount(result.Output) > 65_536)
            throw new InvalidDataException("registration_repair_failed");
        var lines = result.Output.Split('\n').Select(x => x.Trim())
            .Where(x => x.StartsWith("MLDD_COMBINED_RESULT=", StringComparison.Ordinal)).ToArray();
        if (lines.Length != 1) throw new InvalidDataException("registration_repair_result");
        // 21 is the length of "MLDD_COMBINED_RESULT=", so the slice keeps only the JSON.
        var value = UpdateWire.Read<JsonElement>(Encoding.UTF8.GetBytes(lines[0][21..]), 65_536);
        // The script must report unchanged files ("current"), a final registration state, and the
        // same auto-load value that was requested.
        if (value.GetProperty("schema").GetInt32() != 1 ||
            value.GetProperty("mode").GetString() != nameof(DesktopHostMode.RepairRegistration) ||
            value.GetProperty("target").GetString() != plan.Target ||
            value.GetProperty("manifestSHA256").GetString() != package.ManifestSha256 ||
            value.GetProperty("binaryState").GetString() != "current" ||
            value.GetProperty("registrationState").GetString() is not ("registered" or "disabled") ||
            value.GetProperty("autoLoadEnabled").GetBoolean() != enabled)
            throw new InvalidDataException("registration_repair_result");
        // The choice is re-read from the freshly verified installation, which confirms that the
        // stored choice now matches what was requested.
        if (InstalledStateProvider.ReadChoice(InstalledReleaseMetadata.Read(installed.InstallationDirectory,
            installed.ReviewedManifest, installed.ManifestSha256, installed.Target, cancellation),
            choiceRoot, cancellation) != enabled) throw new InvalidDataException("registration_choice_result");
        package.RetainInitial(installed.InstallationDirectory, installed.Target, cacheRoot, null, cancellation);
        // The registration state is passed through from the script's own result.
        return new(plan.Mode, plan.Target, null, true, "current", value.GetProperty("registrationState").GetString(), false);
    }
}
