/*
 * Copies a verified package zip and its signed catalog into a cache directory, naming them by
 * package SHA-256 and by catalog digest. The work runs under a per-installation named mutex and an
 * exclusive update.lock file. The public Save overloads verify the installed release, also make
 * sure a head.json exists, and fail if existing cache files differ. SaveMaintenance verifies
 * through Inspect instead, moves mismatching files aside so fresh copies can be written, and skips
 * head.json. Each new file is written to a temporary file in the cache root, flushed to disk, and
 * then moved into place.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
namespace MinoZa.Updates;

/// <summary>Immutable rollback evidence linked to one completed installation.</summary>
public sealed record RetainedInstalledPackage(string CatalogPath, string ArchivePath, string ManifestSha256);

/// <summary>Saves verified release evidence while holding the installation's install lock.</summary>
public static class InstalledPackageRetention
{
    /// <summary>
    /// Uses the drive of the cache root to measure free space.
    /// </summary>
    public static RetainedInstalledPackage Save(string installation, string target, string sourceZip, byte[] signedCatalog,
        UpdatePolicy shippedPolicy, string cacheRoot, CancellationToken cancellation = default) =>
        Save(installation, target, sourceZip, signedCatalog, shippedPolicy, cacheRoot, null, cancellation);
    /// <summary>Lets the caller supply how free space in the cache is measured before any archive is written.</summary>
    public static RetainedInstalledPackage Save(string installation, string target, string sourceZip, byte[] signedCatalog,
        UpdatePolicy shippedPolicy, string cacheRoot, Func<string, long>? availableSpace, CancellationToken cancellation = default) =>
        SaveCore(installation, target, sourceZip, signedCatalog, shippedPolicy, cacheRoot, availableSpace, maintenance: false, cancellation);

    /// <summary>
    /// Maintenance mode: verifies through Inspect rather than against the installed directory, and
    /// replaces mismatching cache entries instead of failing.
    /// </summary>
    internal static RetainedInstalledPackage SaveMaintenance(string installation, string target, string sourceZip, byte[] signedCatalog,
        UpdatePolicy shippedPolicy, string cacheRoot, CancellationToken cancellation = default) =>
        SaveCore(installation, target, sourceZip, signedCatalog, shippedPolicy, cacheRoot, null, maintenance: true, cancellation);

    private static RetainedInstalledPackage SaveCore(string installation, string target, string sourceZip, byte[] signedCatalog,
        UpdatePolicy shippedPolicy, string cacheRoot, Func<string, long>? availableSpace, bool maintenance, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The catalog must hold between 1 and UpdateWire.ManifestLimit bytes, and the cache root
        // must be a fully qualified path.
        if (signedCatalog is null || signedCatalog is not ({ Length: >= 1 } and { Length: <= UpdateWire.ManifestLimit }) || !Path.IsPathFullyQualified(cacheRoot))
            throw new InvalidDataException("retained_package_arguments");
        string root = Path.GetFullPath(cacheRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Moves a mismatching cache file to a uniquely named preserved file instead of deleting
        // it. It refuses when that file is the source zip itself.
        void Preserve(string path)
        {
            RejectExistingLinks(path);
            if (Path.GetFullPath(path).Equals(Path.GetFullPath(sourceZip), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("retained_source_changed");
            File.Move(path, Path.Combine(root, ".mldd-preserved-" + Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(path)));
        }
        string install = Path.GetFullPath(installation).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Rejects UNC roots, drive roots, the installation directory itself and anything inside
        // it; for example, with installation C:\App, C:\App\cache fails.
        if (root.StartsWith(@"\\", StringComparison.Ordinal) || root == Path.GetPathRoot(root) || root.Equals(install, StringComparison.OrdinalIgnoreCase)
            || root.StartsWith(Path.GetFullPath(installation).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("retained_cache_root");
        RejectExistingLinks(root);
        // The path is uppercased before hashing, so C:\app and C:\APP share one mutex name.
        string scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(install.ToUpperInvariant())));
        using Mutex mutex = new(false, @"Local\MinoZaInstall-" + scope);
        bool entered;
        // WaitOne(0) fails at once if the mutex is held elsewhere; an abandoned mutex counts as
        // acquired.
        try { entered = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { entered = true; }
        if (!entered) throw new IOException("installer_busy");
        try
        {
            string manifestHash;
            string expectedRelease;
            if (maintenance)
            {
                // Maintenance trusts the zip, catalog and policy evidence, not the current
                // installation directory.
                ReviewedInstalledPackage.Proof evidence = ReviewedInstalledPackage.Inspect(target, sourceZip, signedCatalog, shippedPolicy, cancellation);
                manifestHash = ManifestVerifier.Digest(evidence.Manifest);
                expectedRelease = evidence.PublicMetadata.ReleaseId;
            }
            else
            {
                VerifiedInstalledRelease installed = ReviewedInstalledPackage.Read(install, target, sourceZip, signedCatalog, shippedPolicy, cancellation);
                manifestHash = installed.ManifestSha256;
                expectedRelease = installed.Metadata.ReleaseId;
            }
            // The catalog is verified in history-only mode, and its release id must equal the one
            // the package evidence reports.
            ReleaseManifest verified = new ManifestVerifier(shippedPolicy).Verify(signedCatalog, DateTimeOffset.UtcNow, historyOnly: true);
            if (verified.ReleaseId != expectedRelease) throw new InvalidDataException("retained_identity");
            // The reparse check runs after creation, because ancestors that did not exist earlier
            // were skipped by RejectExistingLinks.
            Directory.CreateDirectory(root); PackageStager.AssertNoReparseAncestors(root);
            // Catalog storage is shared; archives are keyed by the authenticated zip digest.
            using FileStream coordination = new(Path.Combine(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            string archive = Path.Combine(root, "package-" + verified.Package.Sha256 + ".zip");
            string catalog = Path.Combine(root, "release-" + ManifestVerifier.Digest(signedCatalog) + ".json");
            RejectExistingLinks(archive); RejectExistingLinks(catalog);
            if (maintenance)
            {
                // Mismatching entries are moved aside here, so the writes below see no file and
                // recreate it.
                if (File.Exists(archive) && !MatchingArchive(archive, verified.Package)) Preserve(archive);
                if (File.Exists(catalog) && (new FileInfo(catalog).Length != signedCatalog.Length || !((ReadOnlySpan<byte>)File.ReadAllBytes(catalog)).SequenceEqual(signedCatalog)))
                    Preserve(catalog);
            }
            if (!File.Exists(archive))
            {
                // Space needed is the package size plus PackageStager.SpaceReserveBytes, checked
                // before any byte is written.
                long available = (availableSpace ?? (path => new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace))(root);
                if (available < verified.Package.SizeBytes + PackageStager.SpaceReserveBytes) throw new IOException("retained_cache_space");
                // The temporary file sits in the cache root, so the final move stays on the same
                // volume.
                string retainedTemporary = Path.Combine(root, ".mldd-retain-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // Re-read and copy the exact source, checking its size and hash while copying.
                    using (FileStream source = new(sourceZip, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (FileStream destination = new(retainedTemporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // The size is checked before copying, and the hash is computed over
                        // exactly the bytes written to the destination.
                        if (source.Length != verified.Package.SizeBytes) throw new InvalidDataException("retained_source_size");
                        using IncrementalHash sourceHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        byte[] buffer = new byte[65_536]; int read;
                        while ((read = source.Read(buffer)) != 0) { cancellation.ThrowIfCancellationRequested(); sourceHash.AppendData(buffer, 0, read); destination.Write(buffer, 0, read); }
                        destination.Flush(flushToDisk: true);
                        // The verified package hash must be lowercase hex for this comparison to
                        // pass.
                        if (Convert.ToHexString(sourceHash.GetHashAndReset()).ToLowerInvariant() != verified.Package.Sha256)
                            throw new InvalidDataException("retained_source_changed");
                    }
                    // Another writer creating the archive during the copy causes a failure rather
                    // than a replacement.
                    if (File.Exists(archive)) throw new IOException("retained_archive_race");
                    File.Move(retainedTemporary, archive);
                }
                finally { if (File.Exists(retainedTemporary)) File.Delete(retainedTemporary); }
            }
            // Runs for both new and pre-existing archives; outside maintenance, a mismatching
            // existing archive fails here.
            if (!MatchingArchive(archive, verified.Package)) throw new InvalidDataException("retained_archive_changed");
            if (File.Exists(catalog))
            {
                // An existing catalog must be byte-identical to this signed catalog.
                if (new FileInfo(catalog).Length != signedCatalog.Length || !((ReadOnlySpan<byte>)File.ReadAllBytes(catalog)).SequenceEqual(signedCatalog))
                    throw new InvalidDataException("retained_catalog_changed");
            }
            else
            {
                string retainedTemporary = Path.Combine(root, ".mldd-retain-" + Guid.NewGuid().ToString("N") + ".tmp");
                try { using (FileStream destination = new(retainedTemporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { destination.Write(signedCatalog); destination.Flush(flushToDisk: true); } if (File.Exists(catalog)) throw new IOException("retained_catalog_race"); File.Move(retainedTemporary, catalog); }
                finally { if (File.Exists(retainedTemporary)) File.Delete(retainedTemporary); }
            }
            // Maintenance never creates or checks head.json.
            if (maintenance) return new(catalog, archive, manifestHash);
            string head = Path.Combine(root, "head.json"); RejectExistingLinks(head);
            // An existing head only has to verify under the policy; it may differ from this
            // catalog and is left unchanged.
            if (File.Exists(head)) { using FileStream headStream = new(head, FileMode.Open, FileAccess.Read, FileShare.Read); if (headStream.Length is < 1 or > UpdateWire.ManifestLimit) throw new InvalidDataException("retained_head_size"); using MemoryStream copied = new(); headStream.CopyTo(copied); new ManifestVerifier(shippedPolicy).Verify(copied.ToArray(), DateTimeOffset.UtcNow, historyOnly: true); return new(catalog, archive, manifestHash); }
            string headTemporary = Path.Combine(root, ".mldd-retain-" + Guid.NewGuid().ToString("N") + ".tmp");
            // With no head present, this catalog becomes the head, written through the same
            // temporary-file pattern.
            try { using (FileStream destination = new(headTemporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { destination.Write(signedCatalog); destination.Flush(flushToDisk: true); } if (File.Exists(head)) throw new IOException("retained_head_race"); File.Move(headTemporary, head); }
            finally { if (File.Exists(headTemporary)) File.Delete(headTemporary); }
            return new(catalog, archive, manifestHash);
        }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// The hash is computed only when the length matches, and the hex comparison ignores case.
    /// </summary>
    private static bool MatchingArchive(string path, ReleasePackage package)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return stream.Length == package.SizeBytes && Convert.ToHexString(SHA256.HashData(stream)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Walks the path and every ancestor up to the root; any existing entry that is a reparse point
    /// fails, while components that do not exist are skipped.
    /// </summary>
    private static void RejectExistingLinks(string path)
    {
        for (string? candidate = path; candidate is not null; candidate = Path.GetDirectoryName(candidate))
            if ((File.Exists(candidate) || Directory.Exists(candidate)) && (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0) throw new IOException("retained_cache_link");
    }
}
