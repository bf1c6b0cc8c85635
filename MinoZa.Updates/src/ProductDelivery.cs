/*
 * Obtains the signed catalog and the matching original archive for a protected product and hands
 * both to the setup session to open as a package. Open reads the catalog from a chosen file or
 * downloads it, then verifies it against the target's authority and the running profile. It then
 * either downloads the archive or takes a file the user selected. DownloadOriginal streams into a
 * temporary cache file while counting bytes and hashing, and promotes it to a digest-named archive
 * only after size and SHA-256 match. Matches lets an existing archive with that name be reused.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
namespace MinoZa.Updates;

/// <summary>Completes a signed protected-product catalog with the bounded cache's authoritative original archive.</summary>
public sealed class ProductDelivery
{
    private ProtectedProductRuntime runtime;
    private ProductSetupSession session;
    private IUpdateTransport transport;

    public ProductDelivery(ProtectedProductRuntime runtime, ProductSetupSession session, IUpdateTransport transport)
    {
        this.runtime = runtime; this.session = session; this.transport = transport;
    }

    /// <summary>
    /// Both paths are made absolute, stripped of one trailing separator and compared
    /// case-insensitively. For example, C:\App\ and c:\app are equal and give Activate, while any
    /// other image directory gives Install.
    /// </summary>
    public static DesktopHostMode AutomaticMode(string imageDirectory, string installation) => Path.GetFullPath(imageDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(installation).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ? DesktopHostMode.Activate : DesktopHostMode.Install;

    public Uri CatalogUri(string target) => new(session.Authority(target).PackageBase, runtime.Profile.Version + "/signed.json");

    public async Task<VerifiedFileSetupPackage> Open(string imagePath, string target, DesktopHostMode mode, Func<string> selectArchive, CancellationToken cancellation = default, Func<string?>? selectCatalog = null, Func<OriginalArchiveAction>? chooseArchive = null)
    {
        var verifier = new ManifestVerifier(session.Authority(target));
        // When selectCatalog returns null, the catalog is read from CatalogUri, at most 64 KiB.
        var chosen = selectCatalog?.Invoke(); byte[] signed;
        if (chosen is not null) signed = File.ReadAllBytes(chosen);
        else { await using var response = await transport.Open(CatalogUri(target), cancellation); signed = await UpdateWire.ReadBounded(response, UpdateWire.ManifestLimit, cancellation); }
        // The catalog must match the running profile's version and licensed release, and be
        // compatible. An original catalog may have expired.
        ReleaseManifest Verify(byte[] bytes) { var m = verifier.Verify(bytes, DateTimeOffset.UtcNow, VerifiedFileSetupPackage.IsOriginalMode(mode)); if (m.Version != runtime.Profile.Version || m.LicensedRelease != runtime.Profile.LicensedRelease || !verifier.Compatible(m)) throw new InvalidDataException("product_delivery_catalog"); return m; }
        var original = Verify(signed);
        // With no chooser the archive is downloaded, and any action other than Download or
        // SelectFile cancels.
        var archive = (chooseArchive?.Invoke() ?? OriginalArchiveAction.Download) switch { OriginalArchiveAction.Download => await DownloadOriginal(original, cancellation), OriginalArchiveAction.SelectFile => selectArchive(), _ => throw new OperationCanceledException() };
        // The raw signed bytes, not the parsed manifest, are passed on together with the archive
        // path.
        return await session.OpenArchive(signed, archive, target, mode, cancellation);
    }

    private async Task<string> DownloadOriginal(ReleaseManifest catalog, CancellationToken cancellation)
    {
        var root = session.Cache;
        // Walks from the cache path up to the drive root and refuses if any existing element is a
        // reparse point, all before anything is created.
        for (var leaf = root; leaf is not null; leaf = Path.GetDirectoryName(leaf)) if ((File.Exists(leaf) || Directory.Exists(leaf)) && (File.GetAttributes(leaf) & FileAttributes.ReparsePoint) != 0) throw new IOException("original_cache_link");
        Directory.CreateDirectory(root); PackageStager.AssertNoReparseAncestors(root);
        var directoryHandles = new List<IDisposable>();
        // A directory lease is opened on the cache and each of its ancestors, and the outer
        // finally releases them in reverse order.
        try { for (var directory = root; directory is not null; directory = Path.GetDirectoryName(directory)) directoryHandles.Add(WindowsPathLease.OpenDirectory(directory));
        // The cache's drive must have room for the full archive plus the stager's reserve.
        if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace < catalog.Package.SizeBytes + PackageStager.SpaceReserveBytes) throw new IOException("original_download_space");
        // A random name keeps concurrent downloads apart, and FileMode.CreateNew fails instead of
        // overwriting an existing file.
        var temporary = Path.Combine(root, ".mldd-original-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // The linked source adds a ten-minute limit for the whole download on top of the
                // caller's token.
                timeout.CancelAfter(TimeSpan.FromMinutes(10));
                using (var input = await transport.Open(new Uri(catalog.Package.Url), timeout.Token))
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                using (var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[65536]; long total = 0; int count;
                    // Stops as soon as the running total exceeds the catalog size, so an oversized
                    // stream is never fully written. Each chunk is hashed before it is written.
                    while ((count = await input.ReadAsync(buffer, timeout.Token)) != 0)
                    { total += count; if (total > catalog.Package.SizeBytes) throw new InvalidDataException("original_download_size"); digest.AppendData(buffer, 0, count); await output.WriteAsync(new ReadOnlyMemory<byte>(buffer, 0, count), timeout.Token); }
                    // Flush(true) also flushes the file to disk before the digest is compared.
                    output.Flush(true);
                    // The total must equal the catalog size exactly, and the lowercase hex SHA-256
                    // must equal the catalog digest.
                    if (total != catalog.Package.SizeBytes || Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant() != catalog.Package.Sha256) throw new InvalidDataException("product_original_archive");
                }

                // The final name includes the digest, so each archive name stands for one specific
                // content.
                var archive = Path.Combine(root, "package-" + catalog.Package.Sha256 + ".zip");
                // An exclusive open of update.lock serialises promotion with any other holder of
                // that file.
                using (new FileStream(Path.Combine(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    if (File.Exists(archive))
                    {
                        PackageStager.AssertNoReparseAncestors(archive);
                        // A matching existing archive is reused, and the finally deletes the fresh
                        // temporary copy. A mismatched one is moved aside under a preserved name
                        // instead of being deleted.
                        if (await Matches(archive, catalog.Package, cancellation)) return archive;
                        File.Move(archive, Path.Combine(root, ".mldd-preserved-" + Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(archive)));
                    }
                    // The caller's token is checked once more before the rename.
                    cancellation.ThrowIfCancellationRequested(); File.Move(temporary, archive); return archive;
                }
            }
        }
        finally { if (File.Exists(temporary)) { PackageStager.AssertNoReparseAncestors(temporary); File.Delete(temporary); } }
        }
        finally { foreach (var handle in ((IEnumerable<IDisposable>)directoryHandles).Reverse()) handle.Dispose(); }
    }
    /// <summary>
    /// Compares the length first, then streams a SHA-256 of the file and compares hex without
    /// regard to case. A missing file gives false.
    /// </summary>
    private static async Task<bool> Matches(string path, ReleasePackage package, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested(); if (!File.Exists(path)) return false;
        PackageStager.AssertNoReparseAncestors(Path.GetFullPath(path));
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        return file.Length == package.SizeBytes && Convert.ToHexString(await SHA256.HashDataAsync(file, cancellation)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
