/*
 * Reads the installed package's public config, trust record and cached device state from the
 * install root, then resumes an online licensing session and asks for a cached "duct.design"
 * grant, returning its release and expiry. File snapshots are taken before any reading and
 * compared once verification succeeds. A missing public file, unreadable device state, mismatched
 * state or absent grant yields null, while a scope or release mismatch throws.
 */
using System.Net.Http;
using MinoZa.DeviceTest;
using MinoZa.Licensing.Lab;

namespace MinoZa.Activation;
/// <summary>Verifies an installed activation proof and preserves database coverage from the first release after that proof forward.</summary>
public static class UpdateLicenseCoverage
{
    public static async Task<VerifiedUpdateLicense?> ReadAsync(string installedRoot, int requestedRelease, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        string root = Path.GetFullPath(installedRoot), publicPath = Path.Combine(root, "test-package.json");
        if (!File.Exists(publicPath)) return null;
        // Snapshots are captured before config or state is read, so the comparison at the end
        // covers the whole read and network round trip.
        FileState installedDatabase = FileStability.Capture(Path.Combine(root, "duct-materialize.eclbin"));
        FileState installedReceipt = FileStability.Capture(Receipt.PathFor(installedRoot));
        FileState installedPublicPath = FileStability.Capture(publicPath);
        PersonalConfig config = PersonalConfig.Load(publicPath);
        // A requested release older than the installed one, or other than 60, throws instead of
        // returning null, so the caller sees a rejection rather than missing coverage.
        if (requestedRelease < config.Release || requestedRelease != 60) throw new InvalidDataException("installed_build_not_newer");
        PublicTrust trust = VerifiedStateStore.ReadTrust(root);
        DeviceState? cached;
        try
        {
            // Only these four exception types become null; any other failure from loading
            // propagates to the caller.
            cached = StateStore.Load(Path.Combine(root, "Data", "device.dat"), config.PackageId);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException or InvalidDataException or UnauthorizedAccessException) { return null; }
        if (cached is null) return null;
        using DeviceIdentity identity = DeviceIdentity.Open(cached, config.PackageId);
        // The cached state is copied with the device from the opened identity, and the identity
        // stays open until the method returns, after the awaited verification.
        DeviceState state = cached with { Device = identity.Device };
        using DeviceTransport transport = new(config.Endpoint, identity);
        VerifiedUpdateLicense? verified = await Verify(config, state, trust, transport, cancellation: cancellation);
        if (verified is null) return null;
        // Reached only when verification produced a grant; a null result returns early and skips
        // this comparison.
        FileStability.Verify(installedDatabase, installedReceipt, installedPublicPath);
        return verified;
    }
    /// <summary>Checks both coverage and the still-current device ticket used by updates and activation recovery.</summary>
    internal static async Task<VerifiedUpdateLicense?> Verify(PersonalConfig config, DeviceState state, PublicTrust trust, ILeaseTransport transport, TimeProvider? clock = null, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        Validate(config, trust);
        // These mismatches return null rather than throwing, unlike the scope checks in Validate,
        // which run first.
        if (state.Schema != 1 || state.PackageId != config.PackageId || state.Session is null) return null;
        using LicenseClient client = new(transport, Convert.FromBase64String(trust.PublicKey), trust.KeyId, config.Organization, config.Subject, state.Device, config.Release, clock);
        await client.ResumeOnlineAsync(state.Session, cancellation);
        // Checked again because ResumeOnlineAsync awaited the network, and the cached
        // authorization below would not observe cancellation.
        cancellation.ThrowIfCancellationRequested();
        OperationGrant? grant = client.AuthorizeCached("duct.design", Protocol.Token()).Grant;
        // ExpiresAt is read as Unix seconds and converted to a UTC offset.
        return grant is null ? null : new(grant.Release, DateTimeOffset.FromUnixTimeSeconds(grant.ExpiresAt));
    }
    private static void Validate(PersonalConfig config, PublicTrust trust)
    {
        if (config.Release != 60 || config.Environment != "production"
            || config.Endpoint != ActivationService.Endpoint
            || !Protocol.IsToken(config.PackageId)
            || trust.Environment != "production" || trust.Endpoint != config.Endpoint)
            throw new InvalidDataException("coverage_scope");
    }
}
public sealed record VerifiedUpdateOffer(byte[] Catalog, DateTimeOffset ExpiresUtc);
