/*
 * Checks a signed release manifest against the update policy, then checks the package file's exact
 * size and SHA-256 against that manifest, inspects the ZIP with Preflight and the optional content
 * and startup checks, and extracts every entry into a dot-prefixed temporary directory under the
 * staging root. Only after every entry is written and flushed is that directory renamed to its
 * ready name, so a ready directory never holds a partial extraction. All three public entry points
 * lead into StageCore; they differ only in the free-space probe and in whether the recovery path
 * skips the newer-version check. ValidateName and Preflight are also used by the recipe-based
 * content policy.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MinoZa.Updates;

/// <summary>
/// Result of a successful stage: the renamed ready directory, the verified manifest, and the
/// lowercase hex SHA-256 of the package file.
/// </summary>
public sealed record StagedPackage(string Directory, ReleaseManifest Release, string PackageSha256);

/// <summary>Verifies and stages one outer licensed update archive and never supplies public installer content.</summary>
public static class PackageStager
{
    /// <summary>Space reserve beyond expanded release content.</summary>
    public const long SpaceReserveBytes = 16L * 1024 * 1024;

    /// <summary>Stages a verified archive and fully extracts it before exposing a ready directory.</summary>
    public static Task<StagedPackage> Stage(byte[] signedManifest, UpdatePolicy policy, string packagePath, string stagingRoot, CancellationToken cancellation = default) => Stage(signedManifest, policy, packagePath, stagingRoot, null, cancellation);
    /// <summary>Stages a verified archive using the supplied free-space probe when given.</summary>
    public static async Task<StagedPackage> Stage(byte[] signedManifest, UpdatePolicy policy, string packagePath, string stagingRoot, Func<string, long>? freeSpace, CancellationToken cancellation = default) => await StageCore(signedManifest, policy, packagePath, stagingRoot, freeSpace, false, cancellation);
    /// <summary>Stages an explicitly authenticated older recovery package without weakening current-release compatibility checks.</summary>
    public static Task<StagedPackage> StageForRecovery(byte[] signedManifest, UpdatePolicy policy, string packagePath, string stagingRoot, CancellationToken cancellation = default) => StageCore(signedManifest, policy, packagePath, stagingRoot, null, true, cancellation);

    /// <summary>
    /// The steps run in a fixed order: manifest, package bytes, archive structure, free space,
    /// extraction. Each failure throws with a short code and leaves no ready directory behind.
    /// </summary>
    private static async Task<StagedPackage> StageCore(byte[] signedManifest, UpdatePolicy policy, string packagePath, string stagingRoot, Func<string, long>? freeSpace, bool recovery, CancellationToken cancellation)
    {
        ManifestVerifier verifier = new(policy);
        ReleaseManifest release = verifier.Verify(signedManifest, DateTimeOffset.UtcNow, recovery);
        // Recovery skips only the newer-version test. Compatibility and an exact match with the
        // installed licensed release still apply, so an older build can be staged for recovery
        // only if it is compatible and has the same licensed release.
        if ((!recovery && !verifier.Newer(release)) || !verifier.Compatible(release) || release.LicensedRelease != policy.InstalledLicensedRelease)
            throw new InvalidDataException("not_applicable");
        string root = Path.GetFullPath(stagingRoot);
        // A volume root such as "C:\" is refused, so staging always happens inside a folder.
        if (root == Path.GetPathRoot(root)) throw new IOException("staging_root");
        Directory.CreateDirectory(root);
        // This runs after CreateDirectory because File.GetAttributes needs an existing path. It
        // checks every ancestor up to the volume root.
        AssertNoReparseAncestors(root);
        // FileShare.None blocks other writers while this stream is open, so the bytes that are
        // hashed are the bytes that are extracted.
        await using FileStream input = new(packagePath, FileMode.Open, FileAccess.Read, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
        if (input.Length != release.Package.SizeBytes) throw new InvalidDataException("package_size");
        // The digest is lowercase hex and compared ordinally, so the manifest value must also be
        // lowercase to match.
        string digest = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation)).ToLowerInvariant();
        if (digest != release.Package.Sha256) throw new InvalidDataException("package_hash");
        // Hashing left the stream at its end. The archive reads from position 0, and leaveOpen is
        // true because the await using already owns the stream.
        input.Position = 0;
        using ZipArchive archive = new(input, ZipArchiveMode.Read, true);
        // Preflight returns the entry names and the sum of declared uncompressed lengths, which
        // the space check below uses.
        var (parsedNames, expanded) = Preflight(archive);
        policy.PackageContent?.Verify(archive, release);
        if (policy.RequireStartupIntegrity) PackagedStartupIntegrity.Verify(archive, VerifiedFileSetupPackage.ReadEntry(archive, "Installer/INSTALL-MANIFEST.json"), VerifiedFileSetupPackage.ReadEntry(archive, "Installer/Payload/MLDD-RELEASE.json"), release, policy);
        // Only a package that carries its own installer manifest is staged.
        if (!parsedNames.Contains("Installer/INSTALL-MANIFEST.json")) throw new InvalidDataException("installer_manifest_missing");
        // By default the probe asks DriveInfo about the volume that holds the staging root.
        freeSpace ??= path => new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace;
        // For example, 100 MiB of expanded content needs at least 116 MiB free.
        if (freeSpace(root) < expanded + SpaceReserveBytes) throw new IOException("space");
        cancellation.ThrowIfCancellationRequested();
        // One random token names both directories, so the rename below pairs them exactly.
        string token = Guid.NewGuid().ToString("N");
        string temporary = Path.Combine(root, ".mldd-stage-" + token);
        string ready = Path.Combine(root, "mldd-ready-" + token);
        Directory.CreateDirectory(temporary);
        try
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                cancellation.ThrowIfCancellationRequested();
                string relative = entry.FullName;
                // Forward slashes become the platform separator before the path is resolved, so
                // any ".." left in the name would show up in the full path.
                string destination = Path.GetFullPath(Path.Combine(temporary, relative.Replace('/', Path.DirectorySeparatorChar)));
                // Appending the separator makes a sibling such as ".mldd-stage-abc2" fail the
                // prefix test for ".mldd-stage-abc".
                if (!destination.StartsWith(temporary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("zip_path");
                if (relative.EndsWith('/')) Directory.CreateDirectory(destination);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    await using Stream source = entry.Open();
                    // CreateNew refuses to overwrite. Preflight has already rejected names that
                    // differ only in case, so each file is created once.
                    await using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
                    byte[] buffer = new byte[64 * 1024];
                    long extracted = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellation)) != 0)
                    {
                        extracted += read;
                        // The declared length is enforced while streaming, so an entry that
                        // inflates beyond it stops before more is written.
                        if (extracted > entry.Length) throw new InvalidDataException("zip_expansion");
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    }
                    // An entry that ends short of its declared length is rejected too.
                    if (extracted != entry.Length) throw new InvalidDataException("zip_length");
                    // Flush(true) pushes the data to disk before the rename exposes the directory.
                    output.Flush(true);
                }
            }
            // The rename is the last step, so a ready directory exists only when every entry was
            // fully written.
            Directory.Move(temporary, ready);
            return new StagedPackage(ready, release, digest);
        }
        catch
        {
            // Never delete an attacker-created reparse point as if it were our temporary directory.
            if (Path.GetDirectoryName(temporary) == Path.TrimEndingDirectorySeparator(root) && Path.GetFileName(temporary).StartsWith(".mldd-stage-", StringComparison.Ordinal) && Directory.Exists(temporary) && (File.GetAttributes(temporary) & FileAttributes.ReparsePoint) == 0)
                Directory.Delete(temporary, true);
            // The original exception is rethrown after cleanup. Cleanup deletes only a direct
            // child of root that has the temporary prefix and is not a reparse point.
            throw;
        }
    }

    /// <summary>
    /// Walks all entries once to check names, type bits, duplicates and sizes, then checks that no
    /// file path is also the parent folder of another file. It returns the case-insensitive name
    /// set and the total declared expansion.
    /// </summary>
    internal static (HashSet<string> Names, long Expanded) Preflight(ZipArchive archive)
    {
        // An archive must hold between 1 and 10,000 entries.
        if (archive.Entries.Count is < 1 or > 10_000) throw new InvalidDataException("zip_entries");
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase), files = new(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string name = entry.FullName;
            ValidateName(name);
            // The upper 16 bits of the external attributes hold the Unix mode; 0xA000 is the
            // symbolic-link file type.
            int mode = (entry.ExternalAttributes >> 16) & 0xF000;
            // 0x400 is the Windows reparse-point attribute. A failed Add means the name repeats
            // when case is ignored.
            if (mode == 0xA000 || (entry.ExternalAttributes & 0x400) != 0 || !names.Add(name)) throw new InvalidDataException("zip_entry");
            bool folder = name.EndsWith('/');
            // The limit is written as a subtraction so the running total cannot overflow. For
            // example, with 500 MiB already counted, a 20 MiB entry exceeds the remaining 12 MiB
            // and is rejected.
            if (entry.Length < 0 || entry.Length > 512L * 1024 * 1024 - expanded || (folder && entry.Length != 0)) throw new InvalidDataException("zip_expansion");
            expanded += entry.Length;
            if (!folder) files.Add(name);
        }
        foreach (string file in files)
        {
            int slash = file.IndexOf('/');
            // Every prefix ending before a slash is tested. With files "a/b" and "a/b/c.txt", the
            // prefix "a/b" is itself a file, so the archive is rejected.
            while (slash >= 0) { if (files.Contains(file[..slash])) throw new InvalidDataException("zip_parent_file"); slash = file.IndexOf('/', slash + 1); }
        }
        return (names, expanded);
    }

    /// <summary>
    /// Accepts only relative names of at most 1024 characters that use forward slashes. Colons are
    /// refused, which excludes drive letters and alternate data streams.
    /// </summary>
    internal static void ValidateName(string name)
    {
        if (name.Length is < 1 or > 1024 || name.StartsWith('/') || name.Contains('\\') || name.Contains(':'))
            throw new InvalidDataException("zip_entry");
        // Trailing slashes are trimmed so folder names pass. An empty segment, as in "a//b", fails
        // the length test below.
        string[] parts = name.TrimEnd('/').Split('/');
        // Each segment must be 1 to 120 characters, not "." or "..", free of trailing spaces or
        // dots and invalid filename characters, and not a Windows device name; for example
        // "nul.txt" is rejected.
        foreach (string part in parts)
            if (part.Length is < 1 or > 120 || part is "." or ".." || part.TrimEnd(' ', '.') != part || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\.|$)", RegexOptions.IgnoreCase))
                throw new InvalidDataException("zip_name");
        // Personal data folders, test packages and key material are never accepted in a package.
        if (parts.Any(p => p.Equals("Data", StringComparison.OrdinalIgnoreCase) || p.Equals("Personal", StringComparison.OrdinalIgnoreCase) || p.Equals("Identity", StringComparison.OrdinalIgnoreCase)) ||
            name.EndsWith("test-package.json", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".pem", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".p12", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".key", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".dpapi", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("personal_entry");
    }

    /// <summary>Rejects a junction/symlink anywhere from the chosen root to the root volume.</summary>
    internal static void AssertNoReparseAncestors(string path)
    {
        // Path.GetDirectoryName returns null above the root, which ends the walk.
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("staging_link");
    }
}
