/*
 * Checks a signed startup-integrity record against a locally pinned policy, then keeps the files
 * it lists open so they cannot be swapped. StartupIntegrityPolicy is built first, from the shipped
 * update policy and a reviewed declaration; it keeps the declaration's bytes and a map of P-256
 * public keys. StartupIntegrityVerifier.Verify checks the envelope's ES256 signature against a
 * pinned key and validates the claims. It then requires them to equal the reviewed declaration and
 * binds them to the public release metadata by size and digest.
 * StartupIntegrityLease.VerifyAndHold reads both files from a root folder, calls Verify, then
 * hashes each file of one group, holding every handle until Dispose.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MinoZa.Updates;

/// <summary>
/// One listed file: its relative path, exact byte length, expected SHA-256 text and one to four
/// distinct names taken from StartupIntegrityVerifier.Groups.
/// </summary>
public sealed record StartupIntegrityFile(string Path, long SizeBytes, string Sha256, string[] Groups);

/// <summary>
/// Validate limits this to schema 1, release 1 to 1,000,000, protocol 1 to 100, one or two distinct
/// hosts and 1 to 4,096 files.
/// </summary>
public sealed record StartupIntegrityDeclaration(
    int Schema, string Product, string Environment, int Release, string ReleaseId, string Version,
    string BuildId, int Protocol, string[] Hosts, StartupIntegrityFile[] Files);

/// <summary>
/// Locally pinned exact expectation for the signed declaration.
/// </summary>
public sealed class StartupIntegrityPolicy
{
    /// <summary>
    /// The reviewed declaration in wire form; Expected parses these bytes again on each access.
    /// </summary>
    private readonly byte[] expected;

    /// <summary>
    /// Key id to SubjectPublicKeyInfo bytes; Verify accepts only envelopes whose KeyId is a key
    /// here.
    /// </summary>
    internal readonly Dictionary<string, byte[]> Pins;
    internal readonly string Host;

    public StartupIntegrityPolicy(UpdatePolicy shipped, StartupIntegrityDeclaration reviewed)
    {
        ArgumentNullException.ThrowIfNull(shipped);
        // The write, the size cap and the read back with the same 65536 limit Verify uses make a
        // reviewed declaration that cannot pass the wire reader fail here rather than at startup.
        expected = UpdateWire.Write(reviewed);
        if (expected.Length > 65536) {
            throw new InvalidDataException("integrity_policy_size");
        }
        reviewed = UpdateWire.Read<StartupIntegrityDeclaration>(expected, 65536);
        StartupIntegrityVerifier.Validate(reviewed);
        // The shipped policy needs one to four keys and must agree with the declaration on
        // product, release and protocol, and its host must be one of the declared hosts.
        if (shipped.PublicKeys is null or { Count: < 1 or > 4 } ||
            shipped.Product != reviewed.Product ||
            shipped.InstalledLicensedRelease != reviewed.Release ||
            shipped.Protocol != reviewed.Protocol ||
            !reviewed.Hosts.Contains(shipped.Host, StringComparer.Ordinal)) {
            throw new InvalidDataException("integrity_policy");
        }

        Pins = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (keyId, spki) in shipped.PublicKeys) {
            // A key id starts with a letter or digit and has at most 80 characters; a key must be
            // 1 to 1024 bytes.
            if (!Regex.IsMatch(keyId, "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,79}\\z") ||
                spki is null or { Length: < 1 or > 1024 }) {
                throw new InvalidDataException("integrity_pin");
            }
            // The pin is a copy, so later changes to the shipped array do not change it.
            var copy = spki.ToArray();
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(copy, out var consumed);
            // Trailing bytes after the encoded key are refused, and the curve must be NIST P-256.
            if (consumed != copy.Length ||
                ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") {
                throw new InvalidDataException("integrity_pin");
            }
            // Add throws on a repeated key id.
            Pins.Add(keyId, copy);
        }
        Host = shipped.Host;
    }

    internal StartupIntegrityDeclaration Expected => UpdateWire.Read<StartupIntegrityDeclaration>(
        expected, 65536);
}

/// <summary>
/// What Verify returns: a private copy of the signed payload bytes and the group that was asked
/// for.
/// </summary>
public sealed class VerifiedStartupIntegrity
{
    private readonly byte[] payload;

    internal VerifiedStartupIntegrity(byte[] bytes, string group)
    {
        payload = [.. bytes];
        Group = group;
    }

    public string Group { get; }
    /// <summary>
    /// The digest is over the exact signed payload bytes, not over a re-serialized declaration.
    /// </summary>
    public string DeclarationSha256 => ManifestVerifier.Digest(payload);

    public StartupIntegrityDeclaration Declaration => UpdateWire.Read<StartupIntegrityDeclaration>(
        payload, 65536);

    /// <summary>
    /// A file is kept when its groups include Group; for example, groups ["cad","helper"] with
    /// Group "helper" is kept.
    /// </summary>
    public IReadOnlyList<StartupIntegrityFile> RequiredFiles =>
        [.. Declaration.Files.Where(f => f.Groups.Contains(Group))];
}

/// <summary>ECDSA P-256 startup-closure policy.</summary>
public static class StartupIntegrityVerifier
{
    public const string FileName = "MLDD-INTEGRITY.json";
    /// <summary>
    /// The only group names a file or a caller may use.
    /// </summary>
    internal static readonly string[] Groups = ["cad", "helper", "desktop", "bootstrap"];

    /// <summary>
    /// The domain string and newline go before the payload, so a signature made over the bare
    /// payload does not verify here.
    /// </summary>
    public static byte[] SigningBytes(byte[] payload) =>
        [.. Encoding.UTF8.GetBytes("MinoZa.StartupIntegrity.v1\n"), .. payload];

    public static VerifiedStartupIntegrity Verify(byte[] signed, StartupIntegrityPolicy policy,
        string requiredGroup, byte[] publicMetadata)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // The metadata is copied before use, so a caller changing its array during the checks has
        // no effect.
        if ((publicMetadata = publicMetadata?.ToArray()) is null) {
            throw new InvalidDataException("integrity_metadata_hash");
        }
        if (!Groups.Contains(requiredGroup, StringComparer.Ordinal)) {
            throw new InvalidDataException("integrity_group");
        }

        // The envelope is read with a 64 KiB cap; its algorithm must be ES256 and its KeyId a
        // pinned key.
        var envelope = UpdateWire.Read<SignedManifest>(signed, 65536);
        if (envelope.Algorithm != "ES256" || envelope.KeyId is null ||
            !policy.Pins.TryGetValue(envelope.KeyId, out var spki) ||
            envelope.Payload is null || envelope.Signature is null) {
            throw new InvalidDataException("integrity_key");
        }
        // Invalid base64 throws FormatException here, not InvalidDataException.
        var payload = Convert.FromBase64String(envelope.Payload);
        var signature = Convert.FromBase64String(envelope.Signature);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
        // A P-256 signature in fixed-field form is exactly 64 bytes, r then s with 32 bytes each.
        if (signature.Length != 64 || !ecdsa.VerifyData(
                SigningBytes(payload), signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) {
            throw new InvalidDataException("integrity_signature");
        }

        var claims = UpdateWire.Read<StartupIntegrityDeclaration>(
            payload, 65536);
        Validate(claims);
        // Every identity field must equal the reviewed one. Hosts are compared after sorting, so
        // ["GstarCAD2025","AutoCADLT2027"] matches the reverse order, and the policy's host must
        // be listed.
        var reviewed = policy.Expected;
        if (claims.Product != reviewed.Product ||
            claims.Environment != reviewed.Environment ||
            claims.Release != reviewed.Release ||
            claims.ReleaseId != reviewed.ReleaseId ||
            claims.Version != reviewed.Version ||
            claims.BuildId != reviewed.BuildId ||
            claims.Protocol != reviewed.Protocol ||
            !claims.Hosts.Order(StringComparer.Ordinal).SequenceEqual(
                reviewed.Hosts.Order(StringComparer.Ordinal), StringComparer.Ordinal) ||
            !claims.Hosts.Contains(policy.Host, StringComparer.Ordinal)) {
            throw new InvalidDataException("integrity_identity");
        }

        // ToDictionary cannot meet a duplicate, since Validate refused paths that repeat even in
        // case. Equal counts plus every reviewed file matching in size, digest and sorted groups
        // makes the two inventories the same set.
        var map = claims.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        if (map.Count != reviewed.Files.Length ||
            reviewed.Files.Any(f => !map.TryGetValue(f.Path, out var claimed) ||
                f.SizeBytes != claimed.SizeBytes || f.Sha256 != claimed.Sha256 ||
                !f.Groups.Order(StringComparer.Ordinal).SequenceEqual(
                    claimed.Groups.Order(StringComparer.Ordinal), StringComparer.Ordinal))) {
            throw new InvalidDataException("integrity_inventory");
        }
        // The requested group must name at least one file.
        if (!claims.Files.Any(f => f.Groups.Contains(requiredGroup))) {
            throw new InvalidDataException("integrity_group_missing");
        }

        // Validate guaranteed a release-metadata entry; the public metadata bytes must have
        // exactly its size and digest.
        var publicRelease = map["MLDD-RELEASE.json"];
        if (publicMetadata is null || publicMetadata.Length != publicRelease.SizeBytes ||
            ManifestVerifier.Digest(publicMetadata) != publicRelease.Sha256) {
            throw new InvalidDataException("integrity_metadata_hash");
        }
        // The metadata must repeat the claimed identity, and its runtime, helper and desktop files
        // must be listed under the cad, helper and desktop groups.
        var published = ReleaseMetadataContract.Read(publicMetadata);
        if (published.Product != claims.Product ||
            published.Environment != claims.Environment ||
            published.Release != claims.Release ||
            published.ReleaseId != claims.ReleaseId ||
            published.Version != claims.Version ||
            published.BuildId != claims.BuildId ||
            published.Protocol != claims.Protocol ||
            !published.Hosts.Order(StringComparer.Ordinal).SequenceEqual(
                claims.Hosts.Order(StringComparer.Ordinal), StringComparer.Ordinal) ||
            !map.TryGetValue(published.RuntimeFile, out var runtime) ||
            !runtime.Groups.Contains("cad") ||
            !map.TryGetValue(published.HelperFile, out var helper) ||
            !helper.Groups.Contains("helper") ||
            !map.TryGetValue(published.DesktopFile, out var desktop) ||
            !desktop.Groups.Contains("desktop")) {
            throw new InvalidDataException("integrity_metadata_binding");
        }
        return new VerifiedStartupIntegrity(payload, requiredGroup);
    }

    /// <summary>
    /// Structural rules shared by the policy constructor and Verify; any failure throws
    /// InvalidDataException.
    /// </summary>
    internal static void Validate(StartupIntegrityDeclaration d)
    {
        if (d is null || d.Schema != 1 || d.Product != "minoza-duct-design" ||
            d.Environment is not ("production" or "staging") ||
            d.Release is < 1 or > 1_000_000 || d.Protocol is < 1 or > 100 ||
            !Token(d.ReleaseId, 80) || !Token(d.BuildId, 200) ||
            d.Hosts is null or { Length: < 1 or > 2 } ||
            d.Hosts.Distinct().Count() != d.Hosts.Length ||
            d.Hosts.Any(h => h is not ("AutoCADLT2027" or "GstarCAD2025")) ||
            d.Files is null or { Length: < 1 or > 4_096 }) {
            throw new InvalidDataException("integrity_claims");
        }
        _ = ManifestVerifier.ParseVersion(d.Version);
        // Names are compared ignoring case, so two paths differing only in case are refused, and
        // so is the record's own file name.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var f in d.Files) {
            if (f is null) {
                throw new InvalidDataException("integrity_file");
            }
            ReleaseMetadataContract.ManagedName(f.Path);
            PackageStager.ValidateName(f.Path);
            if (!names.Add(f.Path) ||
                f.Path.Equals(FileName, StringComparison.OrdinalIgnoreCase) ||
                !ReleaseMetadataContract.Digest(f.Sha256) ||
                f.SizeBytes < 0 || f.SizeBytes > 536_870_912L - total ||
                f.Groups is null or { Length: < 1 or > 4 } ||
                f.Groups.Distinct().Count() != f.Groups.Length ||
                f.Groups.Any(g => !Groups.Contains(g, StringComparer.Ordinal))) {
                throw new InvalidDataException("integrity_file");
            }
            total += f.SizeBytes;
        }
        if (!names.Contains("MLDD-RELEASE.json")) {
            throw new InvalidDataException("integrity_metadata_missing");
        }
    }

    /// <summary>
    /// A token starts with a letter or digit, continues with letters, digits, dot, underscore or
    /// dash, and is at most max characters.
    /// </summary>
    private static bool Token(string? value, int max) => value is not null && value.Length <= max &&
        Regex.IsMatch(value, "\\A[A-Za-z0-9][A-Za-z0-9._-]*\\z");
}

/// <summary>
/// Read handles on the signed record, the public metadata and every file of one group, opened with
/// FileShare.Read and held until Dispose, so no verified file can be replaced while they are held.
/// </summary>
public sealed class StartupIntegrityLease : IDisposable
{
    private readonly List<FileStream> handles;

    private StartupIntegrityLease(List<FileStream> held) => handles = held;

    public static StartupIntegrityLease VerifyAndHold(StartupIntegrityPolicy policy, string reviewedRoot,
        string group, CancellationToken cancellation = default)
    {
        // A relative root is refused before GetFullPath could resolve it against the current
        // directory.
        if (!Path.IsPathFullyQualified(reviewedRoot)) {
            throw new IOException("integrity_root");
        }
        var root = Path.GetFullPath(reviewedRoot);
        List<FileStream> held = [];
        try {
            // The record and the metadata stay open from the read on, so the verified bytes are
            // the bytes that stay in place.
            var signed = ReadSmall(Hold(held, Path.Combine(root, StartupIntegrityVerifier.FileName)));
            var metadata = ReadSmall(Hold(held, Path.Combine(root, ReleaseMetadataContract.FileName)));
            var verified = StartupIntegrityVerifier.Verify(signed, policy, group, metadata);
            // Only files of the requested group are opened and hashed; other listed files stay
            // untouched.
            foreach (var file in verified.RequiredFiles) {
                cancellation.ThrowIfCancellationRequested();
                var stream = Hold(held, Path.Combine(root, file.Path));
                // The size is compared first, so a file of the wrong size is refused unhashed.
                if (stream.Length != file.SizeBytes ||
                    Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != file.Sha256) {
                    throw new InvalidDataException("integrity_file_changed");
                }
            }
            return new StartupIntegrityLease(held);
        }
        catch {
            foreach (var handle in held) handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Clears the list, so a second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (var handle in handles) handle.Dispose();
        handles.Clear();
    }

    /// <summary>
    /// The handle joins held before anything is read, so a later failure still closes it.
    /// </summary>
    private static FileStream Hold(List<FileStream> held, string path)
    {
        // The path is checked for reparse ancestors before it is opened.
        PackageStager.AssertNoReparseAncestors(path);
        // FileShare.Read lets others read but refuses writers and deleters while the handle is
        // held.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        held.Add(stream);
        return stream;
    }

    private static byte[] ReadSmall(FileStream stream)
    {
        // Empty files and files over 65536 bytes are refused, matching the 64 KiB cap the wire
        // reader uses.
        if (stream.Length is < 1 or > 65536) {
            throw new InvalidDataException("integrity_size");
        }
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
