using System.Text.Json;
using System.Text.RegularExpressions;

namespace MinoZa.Updates;

/// <summary>
/// The modes that an installer transaction journal records.
/// </summary>
public enum InstallMode { Install, Update }

/// <summary>
/// Proves the release that was installed before an interrupted update from its retained package,
/// and binds the pending journal to the verified original that recovers it.
/// </summary>
internal static class RecoveryInstalledContext
{
    internal static VerifiedInstalledRelease Read(string installation, string target, string cachedArchive, byte[] signedCatalog,
        UpdatePolicy policy, VerifiedFileSetupPackage package, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (package.Mode != DesktopHostMode.Recover || !Path.IsPathFullyQualified(installation)) throw new InvalidDataException("recovery_context");
        Journal(installation, package);
        var receipt = PriorReceipt(installation);
        if (receipt.GetProperty("target").GetString() != target) throw new InvalidDataException("recovery_target");
        var proof = ReviewedInstalledPackage.Inspect(target, cachedArchive, signedCatalog, policy, cancellation);
        var metadata = proof.PublicMetadata; string digest = ManifestVerifier.Digest(proof.Manifest);
        // The retained package must reproduce the prior receipt's manifest exactly.
        if (receipt.GetProperty("schema").GetInt32() != 1 || receipt.GetProperty("product").GetString() != metadata.Product ||
            receipt.GetProperty("release").GetInt32() != metadata.Release || receipt.GetProperty("manifestSHA256").GetString() != digest)
            throw new InvalidDataException("recovery_installed_manifest");
        var host = target switch { "AutoCADLT" => "AutoCADLT2027", "GstarCAD" => "GstarCAD2025", _ => throw new InvalidDataException("recovery_target") };
        if (!metadata.Hosts.Contains(host)) throw new InvalidDataException("recovery_target");
        return new(installation, UpdateWire.Write(metadata), proof.Manifest, target, host, digest);
    }

    /// <summary>
    /// Repeated under the package lease just before the script runs: the journal still names this
    /// package and the prior receipt still names the reviewed installed release.
    /// </summary>
    internal static void ValidateForExecution(VerifiedInstalledRelease installed, VerifiedFileSetupPackage package, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (package.Mode != DesktopHostMode.Recover) throw new InvalidDataException("recovery_context");
        Journal(installed.InstallationDirectory, package);
        var receipt = PriorReceipt(installed.InstallationDirectory);
        if (receipt.GetProperty("target").GetString() != installed.Target ||
            receipt.GetProperty("manifestSHA256").GetString() != installed.ManifestSha256)
            throw new InvalidDataException("recovery_context_changed");
    }

    /// <summary>
    /// The pending journal must be an unfinished update of this installation to the package's
    /// manifest, listing each reviewed file once with its reviewed digest plus the receipt.
    /// </summary>
    private static void Journal(string installation, VerifiedFileSetupPackage package)
    {
        var journal = UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(Path.Combine(installation + ".mldd-pending", "journal.json")), 65_536);
        if (journal.GetProperty("schema").GetInt32() != 1 || journal.GetProperty("mode").GetString() != nameof(InstallMode.Update) ||
            !Regex.IsMatch(journal.GetProperty("id").GetString() ?? "", "\\A[a-f0-9]{32}\\z") ||
            journal.GetProperty("destination").GetString() != installation ||
            journal.GetProperty("manifestSHA256").GetString() != package.ManifestSha256 ||
            journal.GetProperty("state").GetString() is not ("preparing" or "applying" or "recoveryRequired" or "committed"))
            throw new InvalidDataException("recovery_journal_binding");
        var reviewed = UpdateWire.Read<JsonElement>(package.ReviewedManifest, 65_536).GetProperty("files")
            .EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString(), StringComparer.Ordinal);
        var entries = journal.GetProperty("entries").EnumerateArray().ToArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (entries.Length != reviewed.Count + 1) throw new InvalidDataException("recovery_journal_inventory");
        foreach (var entry in entries)
        {
            string name = entry.GetProperty("name").GetString() ?? "";
            if (!seen.Add(name) || (name != "MLDD-INSTALL.json" &&
                (!reviewed.TryGetValue(name, out var after) || after != entry.GetProperty("after").GetString())))
                throw new InvalidDataException("recovery_journal_files");
        }
        if (!seen.Contains("MLDD-INSTALL.json")) throw new InvalidDataException("recovery_journal_inventory");
    }

    /// <summary>
    /// A receipt saved under Before takes precedence; the live receipt is only the fallback.
    /// </summary>
    private static JsonElement PriorReceipt(string installation)
    {
        var previous = Path.Combine(installation + ".mldd-pending", "Before", "MLDD-INSTALL.json");
        if (!File.Exists(previous)) previous = Path.Combine(installation, "MLDD-INSTALL.json");
        return UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(previous), 65_536);
    }
}
