using MinoZa.Updates;

namespace MinoZa.Activation;
/// <summary>
/// The host's coverage and feed for one installation, both answered by the licensing service:
/// coverage from the verified licence (UpdateLicenseCoverage), the feed from its update offer
/// (UpdateOfferClient). A refusal or a missing proof gives no coverage and no offer.
/// </summary>
public sealed class ProductReleaseCoverage(string installation, int installedRelease, UpdatePolicy policy) : IReleaseCoverage, IUpdateFeed
{
    public async Task<ReleaseCoverage> Check(ReleaseManifest release, CancellationToken cancellation)
    {
        VerifiedUpdateLicense? license = await UpdateLicenseCoverage.ReadAsync(installation, release.LicensedRelease, cancellation);
        return license is null ? new(false, DateTimeOffset.UtcNow) : new(true, license.ExpiresUtc);
    }
    /// <summary>
    /// Null when there is no offer, which UpdateClient takes as a suppressed offer. An offered catalog
    /// that this installation's policy does not accept throws.
    /// </summary>
    public async Task<byte[]> Read(CancellationToken cancellation)
    {
        VerifiedUpdateOffer? offer = await UpdateOfferClient.ReadAsync(installation, installedRelease, cancellation);
        if (offer is null) return null!;
        new ManifestVerifier(policy).Verify(offer.Catalog, DateTimeOffset.UtcNow);
        return offer.Catalog;
    }
}
