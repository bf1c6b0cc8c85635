using System.Text.Json;

namespace MinoZa.Activation;
internal static class VerifiedStateStore
{
    /// <summary>Embedded per release by the vendor's release process, as in the CAD helper; not committed.</summary>
    internal const string TrustResource = "MinoZa.ProductionTrust.json";
    /// <summary>
    /// The licensing trust for an installation is the one built into this program, never a file
    /// under the installation that a user could replace. Without the resource no trust is
    /// configured and the read throws; a trust for another environment or endpoint also throws.
    /// </summary>
    internal static PublicTrust ReadTrust(string root)
    {
        ActivationService.Plain(root);
        using var stream = typeof(VerifiedStateStore).Assembly.GetManifestResourceStream(TrustResource) ?? throw new InvalidDataException("production_trust_unconfigured");
        if (stream.Length is <= 0 or > 16 * 1024) throw new InvalidDataException("production_trust_size");
        var trust = JsonSerializer.Deserialize<PublicTrust>(stream, ActivationService.Json) ?? throw new InvalidDataException("production_trust");
        if (trust.Environment != "production" || trust.Endpoint != ActivationService.Endpoint || string.IsNullOrEmpty(trust.KeyId) || string.IsNullOrEmpty(trust.PublicKey)) throw new InvalidDataException("production_trust");
        return trust;
    }
}
