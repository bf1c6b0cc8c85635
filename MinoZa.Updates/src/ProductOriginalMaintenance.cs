/*
 * Shared helpers for maintenance that works from the signed original package: resolving it,
 * reading the installed target, and building an update selection.
 */
namespace MinoZa.Updates;

public static class ProductOriginalMaintenance
{
    /// <summary>Acquires and fully verifies the exact current signed original pointed to by the user's active product authority.</summary>
    public static async Task<VerifiedFileSetupPackage> Resolve(ProductSetupSession session, DesktopHostMode mode, Func<string, CancellationToken, Task<VerifiedFileSetupPackage>>? originalMedia = null, CancellationToken cancellation = default)
    {
        // Every challenge overwrites this, so the last one becomes the inner exception when every
        // probe fails.
        Exception? lastChallenge = null;
        // The session state path is tried first, then each catalog of the active authority. The
        // first that opens wins, and only challenge exceptions move on to the next probe.
        foreach (var probe in session.Authority().Catalog.Prepend(session.StatePath))
        {
            try { return await session.OpenOriginalCatalog(probe, originalMedia, mode, cancellation); }
            catch (MaintenanceRequestChallengedException caught) { lastChallenge = caught; }
        }
        throw new InvalidDataException("original_authority", lastChallenge);
    }

    /// <summary>
    /// The installed target, from the install receipt or, while a removal resumes without it, from
    /// the uninstall marker.
    /// </summary>
    internal static string TargetHint(ProductSetupSession session)
    {
        var record = Path.Combine(session.Installation, "MLDD-INSTALL.json");
        // Without a receipt the marker is read, and if neither exists the read fails.
        if (!File.Exists(record)) record = Path.Combine(session.Installation, ProductUninstall.Marker);
        var target = UpdateWire.Read<System.Text.Json.JsonElement>(ProductSetupSession.ReadBounded(record), 65536).GetProperty("target").GetString();
        // Any other target is rejected with product_target.
        return target is "AutoCADLT" or "GstarCAD" ? target : throw new InvalidDataException("product_target");
    }

    internal static ProductUpdateSelection Selection(ProductSetupSession session, VerifiedFileSetupPackage package, VerifiedInstalledRelease installed, bool enabled)
    {
        // Retained files go under the cache. The selection rebinds the package to the retained
        // archive and records file names only.
        var retained = package.RetainMaintenance(session.Installation, installed.Target, session.Cache, default);
        return new(new(installed, enabled, session.Authority(installed.Target)), package.RebindArchive(retained.ArchivePath), Path.GetFileName(retained.CatalogPath), Path.GetFileName(retained.ArchivePath), Path.GetFileName(package.Directory));
    }
}
