using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MinoZa.DeviceTest;
using MinoZa.Licensing.Lab;

namespace MinoZa.Activation;
/// <summary>
/// Licensing calls made for an installed product: the identity they run under, and the update
/// offer of the licensing service.
/// </summary>
internal static class UpdateOfferClient
{
    /// <summary>
    /// Loads the installation's personal configuration, its sealed device state, the program's trust
    /// and the device key that the state names, and hands them with a DeviceTransport to work. A
    /// configuration for another release, environment or endpoint, or a trust for another endpoint,
    /// throws before anything is sent.
    /// </summary>
    internal static async Task<T> WithIdentity<T>(string installation, int release, Func<PersonalConfig, DeviceState, PublicTrust, DeviceTransport, Task<T>> work, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        string root = Path.GetFullPath(installation), statePath = Path.Combine(root, "Data", "device.dat");
        PersonalConfig config = PersonalConfig.Load(Path.Combine(root, "test-package.json"));
        PublicTrust trust = VerifiedStateStore.ReadTrust(root);
        if (config.Release != release || config.Environment != "production" || config.Endpoint != ActivationService.Endpoint || trust.Endpoint != config.Endpoint) throw new InvalidDataException("license_scope");
        ActivationService.Plain(statePath);
        DeviceState state = StateStore.Load(statePath, config.PackageId);
        using DeviceIdentity identity = DeviceIdentity.Open(state, config.PackageId);
        using DeviceTransport transport = new(config.Endpoint, identity);
        return await work(config, state, trust, transport);
    }
    /// <summary>
    /// The update offer for this installation's licence. No personal configuration or device state
    /// (never activated), no stored session or any reply but 200 (a refusal) gives null; a 200 reply
    /// that fails verification throws.
    /// </summary>
    internal static async Task<VerifiedUpdateOffer?> ReadAsync(string installation, int release, CancellationToken cancellation = default)
    {
        try
        {
            return await WithIdentity<VerifiedUpdateOffer?>(installation, release, async (config, state, trust, transport) =>
            {
                if (state.Session is null) return null;
                var request = new LeaseRequest { Schema = 1, Product = "minoza-duct-design", Environment = "production", Organization = config.Organization, Subject = config.Subject, Device = state.Device, Session = Protocol.Token(), Nonce = Protocol.Token(), Release = config.Release, Activation = state.Session.Activation, Credential = state.Session.Credential };
                var reply = await transport.SendAsync("updates", request, cancellation);
                return reply.Status == 200 ? Verify(reply.Body, request, trust, DateTimeOffset.UtcNow) : null;
            }, cancellation);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }
    /// <summary>
    /// Signed like a download ticket, under its own prefix line so neither verifies as the other. The
    /// claims must echo this request and live at most 90 seconds; the catalog is at most 64 KiB.
    /// </summary>
    internal static VerifiedUpdateOffer Verify(byte[] bytes, LeaseRequest request, PublicTrust trust, DateTimeOffset now)
    {
        var e = Parse<Envelope>(bytes, ["algorithm", "keyId", "payload", "signature"]);
        if (e.Algorithm != "ES256" || e.KeyId != trust.KeyId) throw new InvalidDataException("offer_key");
        byte[] payload = Decode(e.Payload), signature = Decode(e.Signature), key = Convert.FromBase64String(trust.PublicKey), signed = [.. "MinoZa.UpdateOffer.v1\n"u8, .. payload];
        using var ecdsa = ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(key, out var read);
        if (read != key.Length || signature.Length != 64 || ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7" || !ecdsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new InvalidDataException("offer_signature");
        var c = Parse<Claims>(payload, ["schema", "product", "environment", "kind", "device", "session", "nonce", "activation", "release", "issuedAt", "expiresAt", "catalog"]);
        long current = now.ToUnixTimeSeconds();
        if (c.Schema != 1 || c.Product != "minoza-duct-design" || c.Environment != "production" || c.Kind != "update-offer" || c.Device != request.Device || c.Session != request.Session || c.Nonce != request.Nonce || c.Activation != request.Activation || c.Release != request.Release || c.IssuedAt > current + 30 || c.ExpiresAt <= current || c.ExpiresAt <= c.IssuedAt || c.ExpiresAt - c.IssuedAt > 90) throw new InvalidDataException("offer_claims");
        byte[] catalog = Decode(c.Catalog); if (catalog.Length > 64 * 1024) throw new InvalidDataException("offer_catalog_size");
        return new(catalog, DateTimeOffset.FromUnixTimeSeconds(c.ExpiresAt));
    }
    /// <summary>Base64url without padding, in the one spelling that encodes back to the input.</summary>
    static byte[] Decode(string s) { if (string.IsNullOrEmpty(s) || s.Length > 180_000 || s.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')) throw new InvalidDataException("offer_encoding"); var r = Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/') + new string('=', (4 - s.Length % 4) % 4)); if (Protocol.Encode(r) != s) throw new InvalidDataException("offer_encoding"); return r; }
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 4 };
    /// <summary>At most 128 KiB, the most the transport reads; top-level names must be exactly the expected set.</summary>
    static T Parse<T>(byte[] bytes, string[] fields) { if (bytes.Length is > 131072 or 0) throw new InvalidDataException("offer_size"); using var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 }); if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.EnumerateObject().Select(x => x.Name).Order().SequenceEqual(fields.Order())) throw new InvalidDataException("offer_fields"); return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("offer_json"); }
    sealed record Envelope(string Algorithm, string KeyId, string Payload, string Signature);
    sealed record Claims(int Schema, string Product, string Environment, string Kind, string Device, string Session, string Nonce, string Activation, int Release, long IssuedAt, long ExpiresAt, string Catalog);
}
