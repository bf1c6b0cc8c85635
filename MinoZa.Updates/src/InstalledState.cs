/*
 * Builds the verified installation state from the reviewed installed release, the auto-load choice
 * under the state root, and a policy derived from the installation.
 */
namespace MinoZa.Updates;

public sealed record VerifiedInstallationState(VerifiedInstalledRelease Installed, bool AutoLoadEnabled, UpdatePolicy Policy);

public static partial class InstalledStateProvider
{
    public static VerifiedInstallationState Read(string installation, string target, string stateRoot, string archivePath, byte[] signedCatalog, UpdatePolicy shippedPolicy, CancellationToken cancellation = default)
    {
        VerifiedInstalledRelease installed = ReviewedInstalledPackage.Read(installation, target, archivePath, signedCatalog, shippedPolicy, cancellation);
        // The shipped public keys and the startup-integrity flag come from the shipped policy.
        return new VerifiedInstallationState(installed, ReadChoice(installed, stateRoot, cancellation), StableUpdatePolicy.FromInstallation(installed, shippedPolicy.PublicKeys) with { RequireStartupIntegrity = shippedPolicy.RequireStartupIntegrity });
    }
}
