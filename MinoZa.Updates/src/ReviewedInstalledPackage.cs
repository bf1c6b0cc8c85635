namespace MinoZa.Updates;

/// <summary>Proves a retained or original archive and the installation made from it, without staging it.</summary>
public static class ReviewedInstalledPackage
{
    /// <summary>
    /// Outer is the verified catalog, Manifest the archive's Installer/INSTALL-MANIFEST.json bytes and
    /// PublicMetadata its Installer/Payload/MLDD-RELEASE.json.
    /// </summary>
    public sealed record Proof(ReleaseManifest Outer, byte[] Manifest, ReleaseMetadata PublicMetadata);

    /// <summary>
    /// Runs the archive checks of VerifiedFileSetupPackage.Create as an original mode does, so an
    /// expired catalog still proves its archive and no newer release is required.
    /// </summary>
    public static Proof Inspect(string target, string archive, byte[] signedCatalog, UpdatePolicy policy, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // The policy must be the authority of the host this target registers under.
        if (policy.Host != target switch { "AutoCADLT" => "AutoCADLT2027", "GstarCAD" => "GstarCAD2025", _ => throw new InvalidDataException("installed_target") }) throw new InvalidDataException("installed_target");
        (ReleaseManifest outer, byte[] manifest, byte[] metadata) = VerifiedFileSetupPackage.VerifyArchive(signedCatalog, policy, archive, DesktopHostMode.Recover);
        return new(outer, manifest, ReleaseMetadataContract.Read(metadata));
    }

    /// <summary>The installation must hold exactly the proven archive's managed files for this target.</summary>
    public static VerifiedInstalledRelease Read(string installation, string target, string archive, byte[] signedCatalog, UpdatePolicy policy, CancellationToken cancellation = default)
    {
        Proof proof = Inspect(target, archive, signedCatalog, policy, cancellation);
        return InstalledReleaseMetadata.Read(installation, proof.Manifest, ManifestVerifier.Digest(proof.Manifest), target, cancellation);
    }
}
