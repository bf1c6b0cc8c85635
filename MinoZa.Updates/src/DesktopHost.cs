/*
 * Parses the desktop host's command line into a mode and an optional UI language, and runs one
 * maintenance operation through an executor, checking the result against the plan built for it. A
 * flow is built either from the settings of a verified production installation, or for a first
 * recovery from a Recover package and a fixed target. Only one run may be in progress per flow at
 * a time. A separate helper reads the install receipt staged beside an install root and checks its
 * digest against a journal entry and its fields against the package metadata.
 */
namespace MinoZa.Updates;

using System.IO;
using System.Text.Json;

public sealed record DesktopHostRequest(DesktopHostMode Mode, string? UiLanguage)
{
    /// <summary>
    /// At most three arguments are accepted: one mode flag, plus "--ui-language" and its value, in
    /// either order. With no mode flag the mode stays Automatic. Example:
    /// ["--ui-language","el","--repair"] gives Repair with "el". A second mode flag, a repeated
    /// language option, a missing value or any language other than "en" or "el" throws.
    /// </summary>
    public static DesktopHostRequest Parse(string[] args)
    {
        var mode = DesktopHostMode.Automatic;
        string? language = null;
        var hasMode = false;
        if (args.Length > 3) throw new InvalidDataException("host_arguments");
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--ui-language")
            {
                // The pre-increment consumes the value so the loop skips over it, and the bounds
                // check runs before args[i] is read.
                if (language is not null || ++i >= args.Length || args[i] is not ("en" or "el")) throw new InvalidDataException("host_language");
                language = args[i];
                continue;
            }
            if (hasMode) throw new InvalidDataException("host_mode");
            mode = args[i] switch
            {
                "--install" => DesktopHostMode.Install,
                "--activate" => DesktopHostMode.Activate,
                "--configure" => DesktopHostMode.Configure,
                "--updates" => DesktopHostMode.Updates,
                "--update" => DesktopHostMode.Update,
                "--recover" => DesktopHostMode.Recover,
                "--uninstall" => DesktopHostMode.Uninstall,
                "--repair" => DesktopHostMode.Repair,
                "--cleanup" => DesktopHostMode.Cleanup,
                "--check-updates" => DesktopHostMode.CheckUpdates,
                "--later-update" => DesktopHostMode.SnoozeUpdates,
                _ => throw new InvalidDataException("host_arguments")
            };
            hasMode = true;
        }
        return new DesktopHostRequest(mode, language);
    }
}
public sealed record MaintenancePlan(DesktopHostMode Mode, string Target, bool AutoLoadEnabled, string ReviewedInstalledManifestSha256);

public sealed record MaintenanceResult(DesktopHostMode Mode, string Target, bool? AutoLoadEnabled, bool Completed, string? BinaryState = null, string? RegistrationState = null, bool HandoffReady = false);

public sealed record HostProcessSelector(int ProcessId, long StartUtcTicks);

public sealed class MaintenanceSettings
{
    MaintenanceSettings(VerifiedInstalledRelease state, bool enabled)
    { Installation = state; AutoLoadEnabled = enabled; }

    /// <summary>
    /// The constructor is private, so every instance passes through this check and only production
    /// installations are accepted.
    /// </summary>
    public static MaintenanceSettings FromInstallation(VerifiedInstalledRelease state, bool autoLoadEnabled)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Metadata.Environment != "production") throw new InvalidDataException("maintenance_environment");
        return new(state, autoLoadEnabled);
    }

    public VerifiedInstalledRelease Installation { get; }
    public bool AutoLoadEnabled { get; }
}

/// <summary>
/// A flow built from settings takes its target, auto-load flag and manifest hash from the
/// installation. The private constructor used for initial recovery leaves settings null and stores
/// a fixed Recover plan instead.
/// </summary>
public sealed class DesktopMaintenanceFlow(MaintenanceSettings? settings, IReviewedMaintenanceExecutor executor)
{
    readonly MaintenanceSettings? settings = settings;
    readonly IReviewedMaintenanceExecutor? executor = executor;
    readonly MaintenancePlan? initialRecovery;
    /// <summary>
    /// This is a single-slot gate. Run tries to take it without waiting, so a concurrent call fails
    /// with maintenance_busy instead of queueing.
    /// </summary>
    readonly SemaphoreSlim running = new(1, 1);

    DesktopMaintenanceFlow(MaintenancePlan initial, IReviewedMaintenanceExecutor executor) : this((MaintenanceSettings?)null, executor)
        => initialRecovery = initial;

    public static DesktopMaintenanceFlow ForInitialRecovery(VerifiedFileSetupPackage package, string target, IReviewedMaintenanceExecutor executor)
    {
        // The plan's auto-load flag is false, but Run rejects any Recover result that reports an
        // auto-load value at all.
        if (package.Mode != DesktopHostMode.Recover || target is not ("AutoCADLT" or "GstarCAD")) throw new InvalidDataException("initial_recovery_flow");
        return new(new MaintenancePlan(DesktopHostMode.Recover, target, false, package.ManifestSha256), executor);
    }

    public bool IsInitialRecovery => initialRecovery is not null;
    /// <summary>
    /// The executor parameter is non-nullable, but the flow still counts as prepared only when the
    /// stored executor is non-null.
    /// </summary>
    public bool Prepared => (settings is not null || initialRecovery is not null) && executor is not null;
    public MaintenanceSettings? Settings => settings;

    public async Task<MaintenanceResult> Run(DesktopHostMode mode, CancellationToken cancellation = default)
    {
        if (mode is not (DesktopHostMode.Update or DesktopHostMode.Recover or DesktopHostMode.CheckUpdates or DesktopHostMode.SnoozeUpdates or DesktopHostMode.Uninstall or DesktopHostMode.Repair))
            throw new InvalidDataException("maintenance_mode");
        cancellation.ThrowIfCancellationRequested();
        if (!Prepared) throw new InvalidDataException("verified_handoff_required");
        // An initial-recovery flow has a fixed Recover plan, so asking it for any other mode is
        // refused.
        if (initialRecovery is not null && mode != DesktopHostMode.Recover) throw new InvalidDataException("initial_recovery_mode");
        // WaitAsync with a zero timeout returns false at once if another run holds the gate. The
        // finally block below releases the gate only after it has been taken here.
        if (!await running.WaitAsync(0, cancellation)) throw new IOException("maintenance_busy");
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // The initial-recovery plan takes priority. When it is absent, Prepared guarantees
            // settings is non-null, which is why the null-forgiving operator is used.
            var plan = initialRecovery ?? new MaintenancePlan(mode, settings!.Installation.Target, settings.AutoLoadEnabled, settings.Installation.ManifestSha256);
            var result = await executor!.Execute(plan, cancellation);
            // The executor's result must report exactly one of Completed or HandoffReady. A
            // handoff is accepted for every mode but Recover. Mode and target
            // must match the plan. Update must report the planned auto-load flag, and Recover must
            // report none.
            if ((!result.Completed && !result.HandoffReady) || (result.Completed && result.HandoffReady)
                || (result.HandoffReady && mode == DesktopHostMode.Recover)
                || result.Mode != mode || result.Target != plan.Target || (mode == DesktopHostMode.Update && result.AutoLoadEnabled != plan.AutoLoadEnabled)
                || (mode == DesktopHostMode.Recover && result.AutoLoadEnabled.HasValue))
                throw new InvalidDataException("maintenance_result");
            return result;
        }
        finally { running.Release(); }
    }
}

static class InitialRecoveryReceipt
{
    internal static string TargetHint(string root)
    {
        // The hint reads only the target from the staged receipt and limits it to the two known
        // values. Unlike Verify, it performs no hash or scope check.
        var receipt = UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(Path.Combine(root + ".mldd-pending", "Stage", "MLDD-INSTALL.json")), 65536);
        var target = receipt.GetProperty("target").GetString();
        return target is "AutoCADLT" or "GstarCAD" ? target : throw new InvalidDataException("initial_recovery_target");
    }

    internal static void Verify(string root, JsonElement journal, VerifiedFileSetupPackage package, string target)
    {
        // Single throws if the journal has no entry with this name or has more than one.
        var entry = journal.GetProperty("entries").EnumerateArray()
            .Single(e => e.GetProperty("name").GetString() == "MLDD-INSTALL.json");
        var bytes = ProductSetupSession.ReadBounded(Path.Combine(root + ".mldd-pending", "Stage", "MLDD-INSTALL.json"));
        // The receipt's digest must equal the journal entry's "after" value, so the file checked
        // below is the one the journal recorded.
        if (ManifestVerifier.Digest(bytes) != entry.GetProperty("after").GetString()) throw new InvalidDataException("initial_receipt_hash");
        var receipt = UpdateWire.Read<JsonElement>(bytes, 65536);
        var metadata = package.Metadata;
        // GetProperty throws if any field is missing. The transaction id must match the journal's
        // own id. Helper versions are compared after parsing, so versions that are equal but
        // formatted differently still match.
        if (receipt.GetProperty("schema").GetInt32() != 1 || receipt.GetProperty("product").GetString() != metadata.Product
            || receipt.GetProperty("environment").GetString() != metadata.Environment || receipt.GetProperty("release").GetInt32() != metadata.Release
            || receipt.GetProperty("manifestSHA256").GetString() != package.ManifestSha256 || receipt.GetProperty("transactionId").GetString() != journal.GetProperty("id").GetString()
            || receipt.GetProperty("target").GetString() != target
            || ManifestVerifier.ParseVersion(receipt.GetProperty("helper").GetString()!) != ManifestVerifier.ParseVersion(metadata.HelperVersion))
            throw new InvalidDataException("initial_receipt_scope");
    }
}
