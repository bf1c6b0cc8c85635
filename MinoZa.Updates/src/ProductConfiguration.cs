/*
 * Switches CAD auto-load registration on or off for an installed product by running the verified
 * package's install script in Configure mode and checking its report. Prepare resolves and
 * verifies the signed original package, reads installed metadata, and takes the current choice
 * from installed state. If that read fails with an I/O or data error, Prepare rebuilds the
 * intended target and choice from unfinished configuration journals instead. Apply runs one change
 * at a time and re-reads the installed choice afterwards; only then does it update Target and
 * AutoLoadEnabled.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace MinoZa.Updates;

/// <summary>Generic runner-owned reversible selected-CAD registration change.</summary>
public sealed class ProductConfiguration
{
    private readonly ProductSetupSession session;
    private readonly VerifiedFileSetupPackage package;
    /// <summary>
    /// Holds one slot, and Apply takes it with a zero timeout, so a second concurrent Apply fails
    /// with maintenance_busy instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly ICommonSetupProcessRunner runner;
    public string Target { get; private set; }
    public bool AutoLoadEnabled { get; private set; }
    /// <summary>
    /// A null runner falls back to the Windows process runner. Target starts as the installed
    /// target, and Prepare may replace it with one recovered from a journal.
    /// </summary>
    private ProductConfiguration(ProductSetupSession session, VerifiedFileSetupPackage package, VerifiedInstalledRelease installed, bool enabled, ICommonSetupProcessRunner runner) { this.session = session; this.package = package; Target = installed.Target; AutoLoadEnabled = enabled; this.runner = runner ?? new WindowsCommonSetupProcessRunner(); }
    public static async Task<ProductConfiguration> Prepare(ProductSetupSession session, Func<string, CancellationToken, Task<VerifiedFileSetupPackage>>? originalMedia = null, ICommonSetupProcessRunner? runner = null, CancellationToken cancellation = default)
    {
        var package = await ProductOriginalMaintenance.Resolve(session, DesktopHostMode.Configure, originalMedia, cancellation);
        var installed = InstalledReleaseMetadata.Read(session.Installation, package.ReviewedManifest, package.ManifestSha256, ProductOriginalMaintenance.TargetHint(session), cancellation);
        bool enabled; string target = installed.Target;
        try { enabled = InstalledStateProvider.ReadChoice(installed, session.Choice, cancellation); }
        catch (Exception caught) when (caught is IOException or InvalidDataException)
        {
            // Each pending journal adds one (target, enabled) pair, and recovery succeeds only if
            // every pair is the same.
            List<(string, bool)> intents = [];
            PackageStager.AssertNoReparseAncestors(session.Choice);
            // Only the first 256 subdirectories are scanned, which bounds the work on a large
            // directory.
            foreach (var directory in Directory.EnumerateDirectories(session.Choice).Take(256))
            {
                // Only directories whose whole name is exactly 32 lowercase hex characters count
                // as journal folders, because \A and \z anchor both ends.
                if (!Regex.IsMatch(Path.GetFileName(directory), @"\A[a-f0-9]{32}\z")) continue;
                var journalPath = Path.Combine(directory, "journal.json"); if (!File.Exists(journalPath)) continue;
                var journal = UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(journalPath), 65536);
                // Journals in any other state carry no pending intent and are skipped.
                var state = journal.GetProperty("state").GetString(); if (state != "applying" && state != "recovery-required") continue;
                // Two kinds map to AutoCADLT and one maps to GstarCAD. Any other kind aborts
                // recovery with configuration_journal instead of being skipped.
                string? kindTarget = journal.GetProperty("kind").GetString() switch { "AutoCADLTUserStartup" or "AutoCADLTBundle" => "AutoCADLT", "GstarUserStartup" => "GstarCAD", _ => throw new InvalidDataException("configuration_journal") };
                intents.Add((kindTarget, journal.GetProperty("enabled").GetBoolean()));
            }
            // Distinct merges repeated identical intents, so two journals that both say (GstarCAD,
            // true) count once. No journals, or conflicting ones, give
            // configuration_intent_ambiguous.
            var kinds = intents.Distinct().ToArray(); if (kinds.Length != 1) throw new InvalidDataException("configuration_intent_ambiguous");
            target = kinds[0].Item1; enabled = kinds[0].Item2;
        }
        // The object initializer runs after the constructor, so a target recovered from a journal
        // overrides the installed one.
        return new ProductConfiguration(session, package, installed, enabled, runner) { Target = target };
    }
    public async Task<string> Apply(string target, bool enabled, CancellationToken cancellation = default)
    {
        // The target must be one of the two names, and the package metadata must list the matching
        // host, AutoCADLT2027 or GstarCAD2025.
        if ((target != "AutoCADLT" && target != "GstarCAD") || !package.Metadata.Hosts.Contains(target == "AutoCADLT" ? "AutoCADLT2027" : "GstarCAD2025")) throw new InvalidDataException("configuration_target");
        if (!await gate.WaitAsync(0, cancellation)) throw new IOException("maintenance_busy");
        try
        {
            // The lease from LockAndVerify is held until the try block ends, so it covers the
            // script run and the checks that follow.
            using var _ = package.LockAndVerify();
            // The result is discarded, so this call only throws if the installed metadata no
            // longer verifies against the reviewed manifest before the script runs.
            InstalledReleaseMetadata.Read(session.Installation, package.ReviewedManifest, package.ManifestSha256, ProductOriginalMaintenance.TargetHint(session), cancellation);
            var result = await runner.Run(Path.Combine(package.Directory, "Install-Code.ps1"), DesktopHostMode.Configure, target, enabled, cancellation);
            MaintenanceFailure.ThrowIfFailed(result, "configuration_failed");
            // The output must contain exactly one line starting with MLDD_COMBINED_RESULT=, and
            // only the text after the prefix is parsed as JSON. A missing or duplicate marker, or
            // output over 65536 characters, is rejected.
            var marker = result.Output.Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith("MLDD_COMBINED_RESULT=", StringComparison.Ordinal)).ToArray();
            if (marker.Length != 1 || result.Output.Length > 65536) throw new InvalidDataException("configuration_result");
            var report = UpdateWire.Read<JsonElement>(Encoding.UTF8.GetBytes(marker[0]["MLDD_COMBINED_RESULT=".Length..]), 65536);
            // Each report field must agree with the request: schema 1, Configure mode, the same
            // target and manifest digest, current binaries, and a registration state of registered
            // when enabling or disabled when disabling.
            if (report.GetProperty("schema").GetInt32() != 1 || report.GetProperty("mode").GetString() != "Configure" || report.GetProperty("target").GetString() != target || report.GetProperty("manifestSHA256").GetString() != package.ManifestSha256 || report.GetProperty("binaryState").GetString() != "current" || report.GetProperty("registrationState").GetString() != (enabled ? "registered" : "disabled") || report.GetProperty("autoLoadEnabled").GetBoolean() != enabled) throw new InvalidDataException("configuration_result");
            // The choice is read back from installed state for the new target, so the properties
            // change only after the disk agrees with the script.
            if (InstalledStateProvider.ReadChoice(InstalledReleaseMetadata.Read(session.Installation, package.ReviewedManifest, package.ManifestSha256, target, cancellation), session.Choice, cancellation) != enabled) throw new InvalidDataException("configuration_choice");
            Target = target; AutoLoadEnabled = enabled; return result.Output;
        }
        finally { gate.Release(); }
    }
}
