using System.Text.Json;

namespace MinoZa.Updates;

public static partial class ProductRepair
{
    /// <summary>
    /// Proves the installation a repair works on: its receipt names the verified original's product,
    /// release, target and manifest. Managed files may be missing or changed, which is what repair
    /// restores, but where present each must be a plain file.
    /// </summary>
    internal static VerifiedInstalledRelease ReadState(string root, string target, VerifiedFileSetupPackage package, CancellationToken cancellation = default)
    {
        if (package.Mode != DesktopHostMode.Repair || !Path.IsPathFullyQualified(root)) throw new InvalidDataException("repair_context");
        root = Path.GetFullPath(root); PackageStager.AssertNoReparseAncestors(root);
        // An unfinished install or update, or a started removal, is resumed by its own action rather
        // than repaired. An interrupted repair may be repaired again.
        if (File.Exists(root + ".mldd-pending") || Directory.Exists(root + ".mldd-pending") || File.Exists(Path.Combine(root, ProductUninstall.Marker)))
            throw new IOException("pending_installation");
        var receipt = UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(Path.Combine(root, "MLDD-INSTALL.json")), 65536);
        var release = package.Metadata;
        if (receipt.GetProperty("schema").GetInt32() != 1 || receipt.GetProperty("product").GetString() != release.Product ||
            receipt.GetProperty("release").GetInt32() != release.Release || receipt.GetProperty("target").GetString() != target ||
            receipt.GetProperty("manifestSHA256").GetString() != package.ManifestSha256)
            throw new InvalidDataException("repair_original_mismatch");
        var host = target switch { "AutoCADLT" => "AutoCADLT2027", "GstarCAD" => "GstarCAD2025", _ => throw new InvalidDataException("repair_target") };
        if (!release.Hosts.Contains(host)) throw new InvalidDataException("repair_target");
        foreach (var entry in UpdateWire.Read<JsonElement>(package.ReviewedManifest, 65536).GetProperty("files").EnumerateObject())
        {
            cancellation.ThrowIfCancellationRequested(); ReleaseMetadataContract.ManagedName(entry.Name);
            FileAttributes attributes;
            try { attributes = File.GetAttributes(Path.Combine(root, entry.Name)); } catch (FileNotFoundException) { continue; }
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException("repair_path_conflict");
        }
        return new(root, UpdateWire.Write(release), package.ReviewedManifest, target, host, package.ManifestSha256);
    }
}
