/*
 * Verifies a staged setup directory against a signed release manifest and the package zip it
 * names, then keeps read handles open so the checked files cannot be opened for writing until the
 * caller lets them go. Create verifies the manifest and archive through VerifyArchive and compares
 * the staged hash with the manifest. It then runs LockAndVerify once, which verifies the manifest
 * again, reopens the archive by size and SHA-256, and compares every zip entry by hash with its
 * file on disk and the disk inventory with the zip inventory. Those handles go into a
 * SetupReadLease that the caller must dispose.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using System.Linq;
using System.Text;

namespace MinoZa.Updates;

public sealed class VerifiedFileSetupPackage
{
    /// <summary>
    /// Archive entry and staged file name for the desktop image when the inner manifest declares
    /// setupExecutableSource; in that case ValidateDeclarationBody reads the desktop file from this
    /// entry instead of its Payload path.
    /// </summary>
    public const string RootSetupFileName = "MinoZa-Setup.exe";
    /// <summary>
    /// Private copy of the signed manifest bytes, verified again on every LockAndVerify and
    /// RebindArchive call.
    /// </summary>
    private readonly byte[] signed;
    private readonly UpdatePolicy policy;
    private readonly string archivePath;
    /// <summary>
    /// Inner INSTALL-MANIFEST.json bytes read from the archive by VerifyArchive; ReviewedManifest
    /// hands out a new array, so callers cannot change these bytes.
    /// </summary>
    private readonly byte[] manifest;
    /// <summary>
    /// MLDD-RELEASE.json bytes from the archive, parsed again on every Metadata read.
    /// </summary>
    private readonly byte[] metadata;
    public string Directory { get; }
    public DesktopHostMode Mode { get; }
    public string ManifestSha256 => ManifestVerifier.Digest(manifest);
    public byte[] ReviewedManifest => manifest.ToArray();
    /// <summary>
    /// Both Retain methods pass the archive path, signed bytes and policy to
    /// InstalledPackageRetention; only the initial one also passes the free-space callback.
    /// </summary>
    internal RetainedInstalledPackage RetainInitial(string root, string target, string cache, Func<string, Int64> available, CancellationToken cancellation) => InstalledPackageRetention.Save(root, target, archivePath, signed, policy, cache, available, cancellation);
    internal RetainedInstalledPackage RetainMaintenance(string root, string target, string cache, CancellationToken cancellation) => InstalledPackageRetention.SaveMaintenance(root, target, archivePath, signed, policy, cache, cancellation);
    /// <summary>
    /// Verifies the signed manifest again, passing true as the third argument, and rebuilds the
    /// package for another archive path through Create. That path goes through the full archive
    /// checks and the lock pass; the staged hash comes from the manifest itself, so the staged-hash
    /// comparison in Create always succeeds here.
    /// </summary>
    internal VerifiedFileSetupPackage RebindArchive(string path)
    {
        ReleaseManifest release = new ManifestVerifier(policy).Verify(signed, DateTimeOffset.UtcNow, true);
        return Create(new StagedPackage(Directory, release, release.Package.Sha256), signed, policy, path, Mode);
    }
    public ReleaseMetadata Metadata => ReleaseMetadataContract.Read(metadata);
    /// <summary>
    /// Parses the inner manifest, capped at 65536 bytes, on every read: if setupExecutableSource is
    /// present the image is the root setup file, otherwise it is the payload file named in the
    /// metadata.
    /// </summary>
    public string DesktopImage => UpdateWire.Read<JsonElement>(manifest, 65536).TryGetProperty("setupExecutableSource", out _) ? Path.Combine(Directory, RootSetupFileName) : Path.Combine(Directory, "Installer", "Payload", Metadata.DesktopFile);
    /// <summary>
    /// Copies the envelope; the inner and metadata arrays are stored as given.
    /// </summary>
    private VerifiedFileSetupPackage(string directory, string zip, byte[] envelope, UpdatePolicy configured, DesktopHostMode mode, byte[] inner, byte[] publicMetadata) => (Directory, archivePath, signed, policy, Mode, manifest, metadata) = (directory, zip, envelope.ToArray(), configured, mode, inner, publicMetadata);
    public static VerifiedFileSetupPackage Create(StagedPackage staged, byte[] signedManifest, UpdatePolicy policy, string archivePath, DesktopHostMode mode = DesktopHostMode.Update)
    {
        // Only these six modes can build a package; Automatic, Activate, Cleanup and the others
        // throw setup_mode.
        if (mode is not (DesktopHostMode.Install or DesktopHostMode.Configure or DesktopHostMode.Update or DesktopHostMode.Recover or DesktopHostMode.Uninstall or DesktopHostMode.Repair)) throw new InvalidDataException("setup_mode");
        // Copies each public key array into a new dictionary, so later changes to the caller's key
        // arrays do not reach this package.
        UpdatePolicy stablePolicy = policy with { PublicKeys = policy.PublicKeys.ToDictionary(x => x.Key, x => x.Value.ToArray()) };
        (ReleaseManifest release, byte[] inner, byte[] metadata) = VerifyArchive(signedManifest, stablePolicy, archivePath, mode);
        // The staged hash must equal the one in the signed manifest.
        if (staged.PackageSha256 != release.Package.Sha256) throw new InvalidDataException("setup_release");
        // Stores full, checked paths, so Directory and archivePath are absolute from here on.
        VerifiedFileSetupPackage result = new(CheckedPath(staged.Directory), Path.GetFullPath(archivePath), signedManifest, stablePolicy, mode, inner, metadata);
        using SetupReadLease lease = result.LockAndVerify();
        return result;
    }
    /// <summary>
    /// The archive half of Create, needing no staged directory, so ReviewedInstalledPackage.Inspect
    /// proves a retained archive through the same checks.
    /// </summary>
    internal static (ReleaseManifest Release, byte[] Inner, byte[] Metadata) VerifyArchive(byte[] signedManifest, UpdatePolicy stablePolicy, string archivePath, DesktopHostMode mode)
    {
        ManifestVerifier verifier = new(stablePolicy);
        // Configure, Recover, Repair and Uninstall pass true as the third Verify argument; Install
        // and Update pass false.
        ReleaseManifest release = verifier.Verify(signedManifest, DateTimeOffset.UtcNow, IsOriginalMode(mode));
        // Only Update requires a newer release.
        if (release.LicensedRelease != stablePolicy.InstalledLicensedRelease || !verifier.Compatible(release) || (mode == DesktopHostMode.Update && !verifier.Newer(release))) throw new InvalidDataException("setup_release");
        using FileStream archive = OpenArchive(archivePath, release);
        using ZipArchive zip = new(archive, ZipArchiveMode.Read);
        // Preflight runs on the zip before any entry is read.
        PackageStager.Preflight(zip);
        // Both entries go through ReadEntry, which limits each to 65536 bytes.
        byte[] inner = ReadEntry(zip, "Installer/INSTALL-MANIFEST.json");
        byte[] metadata = ReadEntry(zip, "Installer/Payload/MLDD-RELEASE.json");
        ValidateDeclaration(zip, inner, metadata, release, stablePolicy.PackageContent);
        PackagedStartupIntegrity.Verify(zip, inner, metadata, release, stablePolicy);
        return (release, inner, metadata);
    }
    /// <summary>
    /// Every stream is added to held as soon as it opens, so the catch can close all of them on any
    /// failure; on success the open handles pass to the returned lease.
    /// </summary>
    public SetupReadLease LockAndVerify()
    {
        List<FileStream> held = [];
        try
        {
            ReleaseManifest release = new ManifestVerifier(policy).Verify(signed, DateTimeOffset.UtcNow, IsOriginalMode(Mode));
            FileStream archive = OpenArchive(archivePath, release); held.Add(archive);
            // leaveOpen is true so the archive stream stays open after the zip reader is disposed,
            // because the lease still holds it.
            using (ZipArchive zip = new(archive, ZipArchiveMode.Read, true))
            {
                PackageStager.Preflight(zip);
                // The content policy and the startup integrity check run here only when the policy
                // asks for them.
                policy.PackageContent?.Verify(zip, release);
                if (policy.RequireStartupIntegrity) PackagedStartupIntegrity.Verify(zip, ReadEntry(zip, "Installer/INSTALL-MANIFEST.json"), ReadEntry(zip, "Installer/Payload/MLDD-RELEASE.json"), release, policy);
                // Entries ending in '/' are directory markers and have no file to compare.
                ZipArchiveEntry[] entries = [.. zip.Entries.Where(e => !e.FullName.EndsWith('/'))];
                // Names are compared ignoring case, so 'A.dll' and 'a.dll' count as one entry in
                // the inventory check.
                HashSet<string> archived = new(StringComparer.OrdinalIgnoreCase);
                foreach (ZipArchiveEntry entry in entries)
                {
                    string relative = entry.FullName.Replace('\\', '/');
                    archived.Add(relative);
                    // Each staged file stays open with FileShare.Read, so no other handle can open
                    // it for writing while the lease lives.
                    FileStream candidate = new(CheckedPath(Path.Combine(Directory, relative.Replace('/', Path.DirectorySeparatorChar))), FileMode.Open, FileAccess.Read, FileShare.Read); held.Add(candidate);
                    using Stream stream = entry.Open();
                    // Length is compared first, so a size mismatch fails before any hashing.
                    if (candidate.Length != entry.Length || !SHA256.HashData(candidate).SequenceEqual(SHA256.HashData(stream))) throw new InvalidDataException("setup_file_changed");
                }
                // The set of files on disk under Directory must equal the set of archived names;
                // one extra or one missing file throws setup_inventory_changed.
                if (!WalkFiles(Directory).Select(path => Path.GetRelativePath(Directory, CheckedPath(path)).Replace('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(archived)) throw new InvalidDataException("setup_inventory_changed");
                // The lease's Script is the INSTALL-LICENSED.ps1 file that was just checked and
                // locked.
                return new SetupReadLease(held, Path.Combine(Directory, "Installer", "INSTALL-LICENSED.ps1"));
            }
        }
        catch { foreach (FileStream handle in held) handle.Dispose(); throw; }
    }
    /// <summary>
    /// Four modes count as original; Install and Update do not, and the remaining modes never reach
    /// Create.
    /// </summary>
    internal static bool IsOriginalMode(DesktopHostMode mode) => mode is DesktopHostMode.Configure or DesktopHostMode.Recover or DesktopHostMode.Repair or DesktopHostMode.Uninstall;
    public static void ValidateDeclaration(ZipArchive archive, byte[] inner, byte[] metadata, ReleaseManifest release, PackageContentPolicy? production)
    {
        // A null production policy skips the content check and only the declaration checks run.
        production?.Verify(archive, release);
        ValidateDeclaration(archive, inner, metadata, release);
    }
    public static void ValidateDeclaration(ZipArchive archive, byte[] inner, byte[] metadata, ReleaseManifest release)
    {
        // JSON parse and lookup errors are rethrown as InvalidDataException setup_declaration,
        // with the original exception kept as the inner exception.
        try { ValidateDeclarationBody(archive, inner, metadata, release); }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { throw new InvalidDataException("setup_declaration", exception); }
    }
    private static void ValidateDeclarationBody(ZipArchive archive, byte[] inner, byte[] metadata, ReleaseManifest release)
    {
        JsonElement manifest = UpdateWire.Read<JsonElement>(inner, 65536);
        ReleaseMetadata values = ReleaseMetadataContract.Read(metadata);
        ReleaseMetadataContract.Match(values, release);
        // Requires schema 1, product, environment, release and helper version that match the
        // metadata, and both PowerShell scripts in the archive.
        if (manifest.GetProperty("schema").GetInt32() != 1 || manifest.GetProperty("product").GetString() != values.Product || manifest.GetProperty("environment").GetString() != values.Environment || manifest.GetProperty("release").GetInt32() != values.Release || ManifestVerifier.ParseVersion(manifest.GetProperty("helper").GetString()) != ManifestVerifier.ParseVersion(values.HelperVersion) || archive.GetEntry("Installer/INSTALL-LICENSED.ps1") is null || archive.GetEntry("Installer/Install-Core.ps1") is null) throw new InvalidDataException("setup_declaration");
        HashSet<string> current = new(StringComparer.OrdinalIgnoreCase);
        bool hasRootSetup = manifest.TryGetProperty("setupExecutableSource", out JsonElement executableSource);
        // An alias is accepted only as "root-setup" for MinoZaActivation.exe, and the Payload copy
        // of that file must be absent, so the root entry is its only source.
        if (hasRootSetup && (executableSource.GetString() != "root-setup" || values.DesktopFile != "MinoZaActivation.exe" || archive.GetEntry("Installer/Payload/" + values.DesktopFile) is not null)) throw new InvalidDataException("setup_alias");
        foreach (JsonProperty item in manifest.GetProperty("files").EnumerateObject())
        {
            ReleaseMetadataContract.ManagedName(item.Name);
            // File names must be unique ignoring case, and each value must pass
            // ReleaseMetadataContract.Digest.
            if (!current.Add(item.Name) || !ReleaseMetadataContract.Digest(item.Value.GetString())) throw new InvalidDataException("setup_payload");
            string entryName = hasRootSetup && item.Name == values.DesktopFile ? RootSetupFileName : "Installer/Payload/" + item.Name;
            using Stream stream = (archive.GetEntry(entryName) ?? throw new InvalidDataException("setup_payload_missing")).Open();
            // The entry hash is compared as lowercase hex with the declared value.
            if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != item.Value.GetString()) throw new InvalidDataException("setup_payload_hash");
        }
        // The metadata file and the runtime, helper and desktop role files must all be listed.
        if (!current.Contains("MLDD-RELEASE.json") || !current.Contains(values.RuntimeFile) || !current.Contains(values.HelperFile) || !current.Contains(values.DesktopFile)) throw new InvalidDataException("setup_roles");
        JsonElement predecessors = manifest.GetProperty("predecessors");
        // Allows at most 16 predecessor entries.
        if (predecessors.GetArrayLength() > 16) throw new InvalidDataException("setup_predecessor_count");
        foreach (JsonElement predecessor in predecessors.EnumerateArray())
        {
            JsonProperty[] files = [.. predecessor.GetProperty("files").EnumerateObject()];
            // Each predecessor must list exactly the current file names, compared case-sensitively
            // here, each with a valid digest; an empty list throws.
            if (files.Length is 0 || files.Length != current.Count || !files.Select(p => p.Name).ToHashSet(StringComparer.Ordinal).SetEquals(current) || files.Any(p => !ReleaseMetadataContract.Digest(p.Value.GetString()))) throw new InvalidDataException("setup_predecessor_inventory");
            // When the current release ships MLDD-INTEGRITY.json, every predecessor also needs a
            // valid manifestSHA256 digest.
            if (current.Contains("MLDD-INTEGRITY.json") && (!predecessor.TryGetProperty("manifestSHA256", out JsonElement digest) || !ReleaseMetadataContract.Digest(digest.GetString()))) throw new InvalidDataException("setup_predecessor_manifest");
        }
    }

    /// <summary>
    /// Returns the stream only if its length and lowercase SHA-256 match the release. The position
    /// is reset to 0 after hashing so the zip reader starts at the beginning, and the stream is
    /// disposed before any throw.
    /// </summary>
    private static FileStream OpenArchive(string path, ReleaseManifest release)
    {
        FileStream stream = new(CheckedPath(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (stream.Length != release.Package.SizeBytes || Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != release.Package.Sha256) throw new InvalidDataException("setup_archive_changed");
            stream.Position = 0;
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }
    internal static byte[] ReadEntry(ZipArchive archive, string name)
    {
        ZipArchiveEntry entry = archive.GetEntry(name) ?? throw new InvalidDataException("setup_entry");
        // The declared size must be 1 to 65536 bytes; the loop below enforces the same limit on
        // the bytes actually read.
        if (entry.Length is < 1 or > 65536) throw new InvalidDataException("setup_entry_size");
        using Stream source = entry.Open(); using MemoryStream target = new(); byte[] buffer = new byte[4096]; int n;
        while ((n = source.Read(buffer)) != 0) { if (target.Length + n > 65536) throw new InvalidDataException("setup_entry_size"); target.Write(buffer, 0, n); }
        return target.ToArray();
    }
    /// <summary>
    /// Recurses lazily and yields only files; every entry passes CheckedPath before it is used.
    /// </summary>
    private static IEnumerable<string> WalkFiles(string folder)
    {
        foreach (string item in System.IO.Directory.EnumerateFileSystemEntries(CheckedPath(folder)))
        {
            CheckedPath(item);
            if (System.IO.Directory.Exists(item)) { foreach (string inner in WalkFiles(item)) yield return inner; }
            else yield return item;
        }
    }
    /// <summary>
    /// Rejects relative paths, paths starting with two slashes and bare roots such as C:\, then has
    /// PackageStager check the ancestors for reparse points before returning the full path.
    /// </summary>
    private static string CheckedPath(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new IOException("setup_path");
        string full = Path.GetFullPath(path);
        if (full.StartsWith("\\\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal) || full == Path.GetPathRoot(full)) throw new IOException("setup_path");
        PackageStager.AssertNoReparseAncestors(full);
        return full;
    }
}

/// <summary>
/// Owns the handles from LockAndVerify; Dispose closes them and clears the list, so a second
/// Dispose does nothing.
/// </summary>
public sealed class SetupReadLease : IDisposable
{
    private readonly List<FileStream> handles;
    internal SetupReadLease(List<FileStream> held, string script) => (handles, Script) = (held, script);
    public string Script { get; }
    public void Dispose() { foreach (FileStream handle in handles) handle.Dispose(); handles.Clear(); }
}
