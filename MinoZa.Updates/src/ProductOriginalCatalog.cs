namespace MinoZa.Updates;

/// <summary>
/// The installed product's authority: the retained signed catalogs that may name its original, in
/// ordinal order.
/// </summary>
public sealed record OriginalAuthority(IReadOnlyList<string> Catalog);

/// <summary>
/// A probe that cannot supply the exact current original by itself; Resolve moves on to its next
/// probe.
/// </summary>
public sealed class MaintenanceRequestChallengedException(string code) : IOException(code);

public sealed partial class ProductSetupSession
{
    /// <summary>
    /// The head catalog of the update state, tried before the retained catalogs. It names the
    /// installed original until an update check records a newer release.
    /// </summary>
    public string StatePath => Path.Combine(Cache, "head.json");

    /// <summary>
    /// The authority of the installed product: at most 512 retained catalogs of the cache.
    /// </summary>
    public OriginalAuthority Authority() => new(Directory.Exists(Cache) ? [.. Catalogs().Order(StringComparer.Ordinal).Take(512)] : []);

    /// <summary>
    /// Opens the verified original that one probe names. A catalog for another build or licensed
    /// release is challenged, and so is a missing probe while retained catalogs remain. The retained
    /// archive is used when present; otherwise the original media supply the package, and without
    /// them the probe is challenged. A catalog that fails its signature, or a package that fails
    /// verification, throws.
    /// </summary>
    public async Task<VerifiedFileSetupPackage> OpenOriginalCatalog(string probe, Func<string, CancellationToken, Task<VerifiedFileSetupPackage>>? originalMedia, DesktopHostMode mode, CancellationToken cancellation = default)
    {
        if (!VerifiedFileSetupPackage.IsOriginalMode(mode)) throw new InvalidDataException("original_mode");
        cancellation.ThrowIfCancellationRequested();
        var target = ProductOriginalMaintenance.TargetHint(this);
        ReleaseManifest? release = null;
        if (File.Exists(probe))
        {
            var signed = ReadBounded(probe);
            release = new ManifestVerifier(Authority(target)).Verify(signed, DateTimeOffset.UtcNow, true);
            if (!IsOriginalBuild(release) || release.LicensedRelease != runtime.Profile.LicensedRelease) throw new MaintenanceRequestChallengedException("original_catalog_release");
            var retained = Path.Combine(Cache, "package-" + release.Package.Sha256 + ".zip");
            if (File.Exists(retained)) return await OpenArchive(signed, retained, target, mode, cancellation);
        }
        else if (Authority().Catalog.Count != 0) throw new MaintenanceRequestChallengedException("original_probe_missing");
        if (originalMedia is null) throw new MaintenanceRequestChallengedException("maintenance_original_required");
        var media = await originalMedia(target, cancellation);
        // Media opened for another mode, or another release than the probe's catalog, are not this original.
        if (media.Mode != mode) throw new InvalidDataException("product_delivery_mode");
        if (release is not null && (media.Metadata.ReleaseId != release.ReleaseId || ManifestVerifier.ParseVersion(media.Metadata.Version) != ManifestVerifier.ParseVersion(release.Version)))
            throw new InvalidDataException("repair_original_mismatch");
        return media;
    }
}
