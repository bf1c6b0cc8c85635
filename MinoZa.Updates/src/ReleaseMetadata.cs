/*
 * Checks release metadata JSON, ties it to an outer release manifest, and checks an installed
 * directory against a reviewed manifest. ReleaseMetadataContract.Read parses and range-checks
 * metadata, and Match compares its identity fields with the manifest.
 * InstalledReleaseMetadata.Read copies the manifest and checks its digest. It then reads
 * MLDD-RELEASE.json and the MLDD-INSTALL.json receipt and hashes every listed file, returning a
 * VerifiedInstalledRelease only after all checks pass. MaintenanceFailure turns a failed setup
 * process result into a coded IOException.
 */
using System.Linq;
using System.Text.RegularExpressions;
namespace MinoZa.Updates;
public sealed record ReleaseMetadata(int Schema, string Product, string Environment, int Release, string Version, string ReleaseId, long InitialSequence, DateTimeOffset PublishedUtc, string ApplicationVersion, string BuildId, string SourceCommit, string SourceSha256, string RuntimeFile, string HelperVersion, string HelperFile, int Protocol, string UpdaterVersion, string DesktopFile, string[] Hosts);
public static class ReleaseMetadataContract
{
    /// <summary>
    /// Serves both as the file name on disk and as the key looked up in the manifest's files
    /// object.
    /// </summary>
    public const string FileName = "MLDD-RELEASE.json";
    public static ReleaseMetadata Read(byte[] bytes)
    {
        var value = UpdateWire.Read<ReleaseMetadata>(bytes, 65536);
        // Null strings are coalesced to "" so they fail the regex instead of throwing; a null
        // Hosts fails the pattern before Distinct runs. The InitialSequence ceiling equals 2^53−1.
        // Example: ReleaseId "r-1" passes, "-r" fails because the first character must be a letter
        // or digit.
        if (value.Schema != 2 || value.Product != "minoza-duct-design" || value.Environment is not ("production" or "staging") || value.Release is < 1 or > 1000000 || value.InitialSequence is < 1 or > 9007199254740991 || value.Protocol is < 1 or > 100 || !Regex.IsMatch(value.ReleaseId ?? "", "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,79}\\z") || value.PublishedUtc.Offset != TimeSpan.Zero || value.PublishedUtc.Year < 1970 || !Regex.IsMatch(value.BuildId ?? "", "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,199}\\z") || !Regex.IsMatch(value.SourceCommit ?? "", "\\A[a-f0-9]{40}\\z") || !Digest(value.SourceSha256) || value.Hosts is not { Length: >= 1 and <= 2 } || value.Hosts.Distinct().Count() != value.Hosts.Length || value.Hosts.Any(h => h is not ("AutoCADLT2027" or "GstarCAD2025"))) throw new InvalidDataException("release_metadata");
        // The parsed version is discarded; each string must be non-null and free of control
        // characters, and it must get through ParseVersion.
        foreach (var v in new[] { value.Version, value.ApplicationVersion, value.HelperVersion, value.UpdaterVersion }) { if (v is null || v.Any(char.IsControl)) throw new InvalidDataException("metadata_version"); _ = ManifestVerifier.ParseVersion(v); }
        // ManagedName throws on null, so the EndsWith calls below never see a null name.
        foreach (var f in new[] { value.RuntimeFile, value.HelperFile, value.DesktopFile }) ManagedName(f);
        // Names are compared ignoring case, so Helper.exe and helper.EXE count as one name and
        // throw release_roles.
        if (!value.RuntimeFile.EndsWith(".vlx", StringComparison.OrdinalIgnoreCase) || !value.HelperFile.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !value.DesktopFile.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || new[] { value.RuntimeFile, value.HelperFile, value.DesktopFile }.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 3) throw new InvalidDataException("release_roles");
        return value;
    }
    public static void Match(ReleaseMetadata metadata, ReleaseManifest outer)
    {
        // The serialize-and-read round trip applies every Read check to a record that may have
        // been built in code.
        var metadataIdentity = Read(UpdateWire.Write(metadata));
        // Sequence may exceed InitialSequence. Hosts are compared sorted, so order does not
        // matter, and the manifest's minimum helper and updater versions must not exceed the
        // metadata's.
        if (outer.Product != metadataIdentity.Product || outer.LicensedRelease != metadataIdentity.Release || outer.Sequence < metadataIdentity.InitialSequence || outer.ReleaseId != metadataIdentity.ReleaseId || outer.PublishedUtc != metadataIdentity.PublishedUtc || ManifestVerifier.ParseVersion(outer.Version) != ManifestVerifier.ParseVersion(metadataIdentity.Version) || outer.Protocol != metadataIdentity.Protocol || outer.Hosts is null || !outer.Hosts.OrderBy(x => x).SequenceEqual(metadataIdentity.Hosts.OrderBy(x => x)) || ManifestVerifier.ParseVersion(outer.MinHelperVersion) > ManifestVerifier.ParseVersion(metadataIdentity.HelperVersion) || ManifestVerifier.ParseVersion(outer.MinUpdaterVersion) > ManifestVerifier.ParseVersion(metadataIdentity.UpdaterVersion)) throw new InvalidDataException("release_identity_mismatch");
    }
    /// <summary>
    /// Requires exactly 64 lowercase hex characters, so uppercase hex or null returns false.
    /// </summary>
    internal static bool Digest(string? value) => value is not null && Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z");
    internal static void ManagedName(string? name)
    {
        // Names are 1–120 characters and start with a letter or digit, so slashes and "..". are
        // rejected. A reserved device stem is matched only before a dot or the end: "nul.txt" and
        // "COM1" throw, "CONSOLE" passes.
        if (name is null || !Regex.IsMatch(name, "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,119}\\z") || name.EndsWith('.') || Regex.IsMatch(name, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)", RegexOptions.IgnoreCase) || name.Equals("Data", StringComparison.OrdinalIgnoreCase) || name.Equals("test-package.json", StringComparison.OrdinalIgnoreCase) || name.Equals("MLDD-INSTALL.json", StringComparison.OrdinalIgnoreCase) || name.Equals("MLDD-UNINSTALL.json", StringComparison.OrdinalIgnoreCase) || name.Equals("MLDD-REPAIR.json", StringComparison.OrdinalIgnoreCase) || new[] { ".pem", ".key", ".pfx", ".p12", ".dpapi", ".dwg", ".dxf" }.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("managed_name");
    }
}
public sealed class VerifiedInstalledRelease
{
    /// <summary>
    /// Both arrays are copied on the way in and again on the way out, so outside code never holds
    /// the stored bytes.
    /// </summary>
    private readonly byte[] metadata, reviewedManifest;
    internal VerifiedInstalledRelease(string directory, byte[] bytes, byte[] manifest, string target, string host, string digest) { InstallationDirectory = directory; metadata = bytes.ToArray(); reviewedManifest = manifest.ToArray(); Target = target; Host = host; ManifestSha256 = digest; }
    public string InstallationDirectory { get; }
    internal byte[] ReviewedManifest => reviewedManifest.ToArray();
    /// <summary>
    /// Re-parses the stored bytes on every access, repeating all Read checks and returning a new
    /// record each time.
    /// </summary>
    public ReleaseMetadata Metadata => ReleaseMetadataContract.Read(metadata);
    public string Target { get; }
    public string Host { get; }
    public string ManifestSha256 { get; }
}
public static class InstalledReleaseMetadata
{
    /// <summary>
    /// Proves an installation made from the reviewed manifest for this target: the receipt names
    /// both, and every managed file hashes to its manifest entry. A missing file throws
    /// FileNotFoundException and a changed one managed_file_changed; both map to Repair.
    /// </summary>
    public static VerifiedInstalledRelease Read(string installation, byte[] reviewedManifest, string manifestSha256, string target, CancellationToken cancellation = default)
    {
        // Rejects relative, UNC, drive-root and reparse-point paths before any file is opened.
        var root = CheckedPath(installation); var manifest = reviewedManifest.ToArray();
        // The digest is taken over the copy, so the bytes checked are the bytes kept.
        if (ManifestVerifier.Digest(manifest) != manifestSha256) throw new InvalidDataException("installed_manifest");
        // The host derived here must also appear in the metadata's Hosts, checked with the
        // receipt.
        var host = target switch { "AutoCADLT" => "AutoCADLT2027", "GstarCAD" => "GstarCAD2025", _ => throw new InvalidDataException("installed_target") };
        // Entries map a managed file name to its SHA-256 in lowercase hex; a missing "files"
        // property throws KeyNotFoundException.
        var files = UpdateWire.Read<System.Text.Json.JsonElement>(manifest, 65536).GetProperty("files");
        // The kept metadata bytes must be the manifest's own MLDD-RELEASE.json, not a later re-read.
        var metadataBytes = ReadSmall(Path.Combine(root, ReleaseMetadataContract.FileName)); var metadata = ReleaseMetadataContract.Read(metadataBytes);
        // A missing manifest entry counts as a changed file.
        if (!files.TryGetProperty(ReleaseMetadataContract.FileName, out var listed) || ManifestVerifier.Digest(metadataBytes) != listed.GetString()) throw new InvalidDataException("managed_file_changed");
        // ReadSmall applies the same 1–65536 byte bound to the receipt as to the metadata.
        var receipt = UpdateWire.Read<System.Text.Json.JsonElement>(ReadSmall(Path.Combine(root, "MLDD-INSTALL.json")), 65536);
        // The receipt must agree with the metadata, the caller's target and the manifest digest;
        // helper versions are compared after parsing.
        if (receipt.GetProperty("schema").GetInt32() != 1 || receipt.GetProperty("product").GetString() != metadata.Product || receipt.GetProperty("environment").GetString() != metadata.Environment || receipt.GetProperty("release").GetInt32() != metadata.Release || receipt.GetProperty("target").GetString() != target || receipt.GetProperty("manifestSHA256").GetString() != manifestSha256 || ManifestVerifier.ParseVersion(receipt.GetProperty("helper").GetString()) != ManifestVerifier.ParseVersion(metadata.HelperVersion) || !metadata.Hosts.Contains(host)) throw new InvalidDataException("installed_receipt");
        // The loop also covers MLDD-RELEASE.json, which is hashed again from disk here.
        foreach (var file in files.EnumerateObject())
        {
            // The name is checked before it is joined to the root, so entries like "..\x" never
            // become a path.
            cancellation.ThrowIfCancellationRequested(); ReleaseMetadataContract.ManagedName(file.Name);
            // Each file path is checked again, so a link anywhere along it throws
            // installation_link. FileShare.Read keeps writers out while the file is hashed.
            using var stream = new FileStream(CheckedPath(Path.Combine(root, file.Name)), FileMode.Open, FileAccess.Read, FileShare.Read);
            // The hex digest is lowercased before comparison, so uppercase manifest entries never
            // match.
            if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant() != file.Value.GetString()) throw new InvalidDataException("managed_file_changed");
        }
        return new(root, metadataBytes, manifest, target, host, manifestSha256);
    }
    /// <summary>
    /// The length is checked before copying, so empty files and files over 65536 bytes throw
    /// metadata_size without being read.
    /// </summary>
    private static byte[] ReadSmall(string path) { using var stream = new FileStream(CheckedPath(path), FileMode.Open, FileAccess.Read, FileShare.Read); if (stream.Length is < 1 or > 65536) throw new InvalidDataException("metadata_size"); using var memory = new MemoryStream(); stream.CopyTo(memory); return memory.ToArray(); }
    private static string CheckedPath(string path)
    {
        if (!Path.IsPathFullyQualified(path) || path.StartsWith("\\\\", StringComparison.Ordinal)) throw new IOException("installation_path");
        // Trimming separators makes "C:\Apps\MinoZa\" and "C:\Apps\MinoZa" equal.
        var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The normalized form is checked again, which also catches forward-slash UNC forms.
        if (p.StartsWith("\\\\", StringComparison.Ordinal) || p.StartsWith("//", StringComparison.Ordinal)) throw new IOException("installation_path");
        // Example: "C:\" trims to "C:", whose trimmed root is also "C:", so it throws
        // installation_root.
        if (p == Path.GetPathRoot(p)?.TrimEnd(Path.DirectorySeparatorChar)) throw new IOException("installation_root");
        // Walks from the path up to its root; components that do not exist are skipped, and
        // GetDirectoryName returns null at the root, ending the loop.
        for (string? c = p; c is not null; c = Path.GetDirectoryName(c)) if ((File.Exists(c) || Directory.Exists(c)) && (File.GetAttributes(c) & FileAttributes.ReparsePoint) != 0) throw new IOException("installation_link");
        return p;
    }
}
public sealed class MaintenanceFailure : IOException
{
    /// <summary>
    /// Message keeps the raw code, while Code falls back to "operation_failed" for an unknown code.
    /// </summary>
    public MaintenanceFailure(string code) : base(code) { Code = MaintenanceMessages.Known(code) ? code : "operation_failed"; }
    public string Code { get; }
    public static void ThrowIfFailed(SetupProcessResult result, string fallback = "operation_failed")
    {
        if (result.ExitCode == 0) return;
        // Output longer than this skips parsing and throws the fallback.
        const int maximumDiagnosticSummaryCharacters = 64 * 1024;
        // Zero or several MLDD_FAILURE= lines fall through to the fallback. The MaintenanceFailure
        // thrown inside the try is not swallowed, because the filter lists only parse errors.
        if (result.Output.Length <= maximumDiagnosticSummaryCharacters) { var lines = result.Output.Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith("MLDD_FAILURE=", StringComparison.Ordinal)).ToArray(); if (lines.Length == 1) try { var root = UpdateWire.Read<System.Text.Json.JsonElement>(System.Text.Encoding.UTF8.GetBytes(lines[0]["MLDD_FAILURE=".Length..]), maximumDiagnosticSummaryCharacters); if (root.GetProperty("schema").GetInt32() == 1 && root.GetProperty("code").GetString() is { } code && MaintenanceMessages.Known(code)) throw new MaintenanceFailure(code); } catch (Exception parseError) when (parseError is System.Text.Json.JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException) { } }
        // The fallback also passes through the constructor, so an unknown fallback code becomes
        // operation_failed.
        throw new MaintenanceFailure(fallback);
    }
}
