/*
 * Sends lease requests to one fixed licensing endpoint as a two-step exchange. The first post
 * sends the request and device public key to a challenge path. The reply must echo the request's
 * fingerprint and expire inside a short window. The device then signs a proof over the operation,
 * challenge and fingerprint and posts it to a path chosen by operation and flags. With signedCad,
 * a successful non-update reply is split: the CAD grant goes into shared state read through
 * LatestCadGrant, and only the lease is returned.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MinoZa.Licensing.Lab;

namespace MinoZa.DeviceTest;

internal sealed class DeviceTransport : ILeaseTransport, IDisposable
{
    private readonly HttpClient http;
    private readonly DeviceIdentity identity;
    private readonly bool signedCad;
    private readonly bool extendedSession;
    /// <summary>
    /// Volatile so other threads see the newest grant; a failed or non-200 call leaves the previous
    /// grant in place.
    /// </summary>
    private volatile CadGrant? latestCadGrant;
    public CadGrant? LatestCadGrant => latestCadGrant;

    public DeviceTransport(string endpoint, DeviceIdentity identity, bool signedCad = false, bool extendedSession = false)
    {
        // extendedSession is valid only together with signedCad; SendCore picks v5 ahead of v3
        // when both are set.
        if (extendedSession && !signedCad) throw new ArgumentException(nameof(extendedSession));
        // Any base other than the one fixed endpoint is rejected; trailing slashes are ignored.
        if (endpoint.TrimEnd('/') != "https://duct-licensing-production.vendor.example") throw new ArgumentException(nameof(endpoint));
        this.identity = identity;
        this.signedCad = signedCad;
        this.extendedSession = extendedSession;
        // Redirects and cookies are off, so a reply that redirects comes back as its own status
        // and no state is carried between calls.
        http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            // The trailing slash makes relative paths such as "v2/challenge/refresh" append to the
            // base rather than replace its last segment.
            BaseAddress = new Uri(endpoint.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    private async Task<TransportReply> Post(string path, byte[] bytes, CancellationToken cancellation, bool updateOffer = false)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, path);
        message.Content = new ByteArrayContent(bytes);
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellation);
        // Non-200 replies are returned as a status with an empty body, not thrown, so callers
        // decide how to handle them.
        if (response.StatusCode != HttpStatusCode.OK) return new TransportReply((int)response.StatusCode, []);
        if (response.Content.Headers.ContentType?.MediaType != "application/json") throw new InvalidDataException("content_type");
        using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        // Ordinary replies use Wire's bounded reader; update offers are read below under their own
        // cap.
        if (!updateOffer) return new TransportReply(200, await Wire.ReadBoundedAsync(stream, cancellation));
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await stream.ReadAsync(buffer, cancellation)) != 0)
        {
            // The cap is checked before each write: sixteen full 8192-byte reads reach exactly
            // 131072 and pass, and one more byte throws.
            if (output.Length + count > 131072) throw new InvalidDataException("update_offer_size");
            await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
        }
        return new TransportReply(200, output.ToArray());
    }

    /// <summary>
    /// Hashes a JSON array of the request fields in this fixed order as uppercase hex; changing the
    /// order or set of fields breaks the RequestHash check in SendCore.
    /// </summary>
    public static string Fingerprint(LeaseRequest r) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new object[] { r.Schema, r.Product, r.Environment, r.Organization, r.Subject, r.Device, r.Session, r.Nonce, r.Release, r.Activation, r.Credential })));
    public Task<TransportReply> SendAsync(string operation, LeaseRequest request, CancellationToken cancellation = default) => SendCore(operation, request, null, cancellation);
    public Task<TransportReply> SendDownloadAsync(LeaseRequest request, string resourceUrl, CancellationToken cancellation = default)
    {
        // The URL must be absolute https on one fixed host and default port, with no user info,
        // query or fragment, and already canonical; for example, an uppercase host or an explicit
        // ":443" fails the AbsoluteUri comparison.
        if (!Uri.TryCreate(resourceUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "dist.vendor.example" || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsoluteUri != resourceUrl) throw new InvalidDataException("download_resource");
        return SendCore("updates", request, resourceUrl, cancellation);
    }

    private async Task<TransportReply> SendCore(string operation, LeaseRequest request, string? resourceUrl, CancellationToken cancellation)
    {
        // Both an unknown operation and a device that differs from the identity fail with the same
        // "device" error.
        if (operation is not ("activate" or "refresh" or "deactivate" or "updates") || request.Device != identity.Device) throw new InvalidDataException("device");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The 15-second deadline spans both posts, on top of the caller's token and each request's
        // own 10-second timeout.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        var challenge = await Post(operation == "updates" ? "v6/updates/challenge" : $"v2/challenge/{operation}", Wire.Write(new { request, device_public_key = identity.PublicKey }), deadline.Token);
        if (challenge.Status != 200) return challenge;
        var c = Wire.Read<ChallengeReply>(challenge.Body);
        var id = c.ChallengeId; var nonce = c.Challenge; var fingerprint = Fingerprint(request);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // With now = 1000, ExpiresAt must lie between 970 and 1150; the ids must also pass
        // Protocol.IsToken.
        if (!Protocol.IsToken(id) || !Protocol.IsToken(nonce) || c.RequestHash != fingerprint || c.ExpiresAt < now - 30 || c.ExpiresAt > now + 150) throw new InvalidDataException("challenge");
        // The signed text binds the proof to this operation, challenge and request fingerprint.
        var proof = identity.Sign(Encoding.UTF8.GetBytes($"MLDD-DEVICE-PRODUCTION-v1\0{operation}\n{id}\n{nonce}\n" + fingerprint));
        var body = new { request, device_public_key = identity.PublicKey, challenge_id = id, challenge = nonce, proof };
        // Downloads wrap the signed body with resource_url; updates use v6 and the larger
        // update-offer read; other operations use the v5, v3 or v2 prefix chosen by the flags.
        var reply = await Post(resourceUrl is not null ? "v6/updates/download" : operation == "updates" ? "v6/updates" : (extendedSession ? "v5/" : signedCad ? "v3/" : "v2/") + operation, resourceUrl is not null ? Wire.Write(new { body, resource_url = resourceUrl }) : Wire.Write(body), deadline.Token, operation == "updates");
        if (operation != "updates" && signedCad && reply.Status == 200)
        {
            var pair = Wire.Read<CadLeaseEnvelope>(reply.Body); latestCadGrant = pair.CadGrant;
            // Only the lease is re-serialized for the caller, and the grant stays available
            // through LatestCadGrant.
            return reply with { Body = Wire.Write(pair.Lease) };
        }
        return reply;
    }

    private sealed record ChallengeReply
    {
        public required string ChallengeId { get; init; }
        public required string Challenge { get; init; }
        public required string RequestHash { get; init; }
        public required long ExpiresAt { get; init; }
    }

    public void Dispose() => http.Dispose();
}
