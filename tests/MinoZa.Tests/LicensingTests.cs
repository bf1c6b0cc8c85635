/*
 * Tests LicenseClient against LabServer, an in-process lease transport that signs LocalLab lease
 * or denial claims with a key made by the test. The server's status, signer, reply kind and replay
 * switch can be changed between calls. The client's Clock is settable, so moving Now crosses the
 * 600 s refresh and 1200 s expiry times. The tests cover activation, resuming in a new client,
 * denials, foreign signatures, replayed replies, cached grant expiry, and the Wire reader's
 * strictness. CadSessionTests reuses Clock, LabServer and Client through a static import.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MinoZa.Licensing.Lab;

namespace MinoZa.Tests;

public sealed class LicensingTests
{
    /// <summary>A settable clock for the lease times and the CAD lifetime's timestamps.</summary>
    internal sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        /// <summary>
        /// A public field, so tests move time by assigning Now.
        /// </summary>
        public DateTimeOffset Now = now;
        public override DateTimeOffset GetUtcNow() => Now;
        /// <summary>
        /// Timestamps are UTC ticks counted at ticks per second, so elapsed time follows Now
        /// exactly.
        /// </summary>
        public override long GetTimestamp() => Now.UtcTicks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    }

    /// <summary>A lab licensing peer that signs LocalLab leases with a key made by the test.</summary>
    internal sealed class LabServer(ECDsa key, TimeProvider clock) : ILeaseTransport
    {
        /// <summary>
        /// Can be swapped for another key to produce replies the client must refuse.
        /// </summary>
        public ECDsa Signer = key;
        /// <summary>
        /// "lease" issues leases; any other value makes each reply a signed denial.
        /// </summary>
        public string Kind = "lease";
        /// <summary>
        /// Any value but 200 is returned with an empty body and nothing signed.
        /// </summary>
        public int Status = 200;
        /// <summary>
        /// When set, the last reply is returned byte for byte, whatever the request.
        /// </summary>
        public bool Replay;
        public readonly List<(string Operation, LeaseRequest Request)> Seen = [];
        /// <summary>
        /// The activation id stays fixed for this server; the credential changes with every lease
        /// issued.
        /// </summary>
        string activation = Protocol.Token(), credential = "";
        /// <summary>
        /// Raised only when a lease is issued, so the client's exported Sequence counts leases: 2
        /// after an activation and one refresh.
        /// </summary>
        long sequence;
        byte[] last = [];

        public Task<TransportReply> SendAsync(string operation, LeaseRequest request, CancellationToken cancellation = default)
        {
            Seen.Add((operation, request));
            if (Status != 200) return Task.FromResult(new TransportReply(Status, []));
            if (Replay) return Task.FromResult(new TransportReply(200, last));
            // The peer takes the code on activate and only the credential it issued last on refresh.
            bool known = operation == "activate" ? request.Activation == "" && request.Credential == "ab12cd34" : request.Activation == activation && request.Credential == credential;
            // Any request the server does not recognize gets a signed denial.
            bool lease = Kind == "lease" && known;
            // A new credential is made for each lease, so a refresh must present the one issued
            // last.
            if (lease) credential = Protocol.Token();
            long now = clock.GetUtcNow().ToUnixTimeSeconds();
            // The claims echo the request's fields, nonce included, and give refresh after 600 s
            // and expiry after 1200 s, for releases 1 to 60 and only the feature "duct.design".
            var claims = new LeaseClaims
            {
                Schema = 1, Issuer = Protocol.IssuerFor(TrustEnvironment.LocalLab), Product = request.Product, Environment = request.Environment,
                Organization = request.Organization, Subject = request.Subject, Device = request.Device, Session = request.Session, Nonce = request.Nonce,
                Activation = lease ? activation : "", LeaseId = Protocol.Token(), Kind = lease ? "lease" : "denial", Reason = lease ? "" : "revoked",
                CredentialHash = lease ? Protocol.Hash(credential) : "", IssuedAt = now, NotBefore = now, RefreshAfter = now + 600, ExpiresAt = now + 1200,
                Sequence = lease ? ++sequence : 0, MinRelease = 1, MaxRelease = 60, Features = ["duct.design"]
            };
            byte[] payload = Wire.Write(claims);
            // The bytes signed are those Protocol.SigningBytes derives for LocalLab, not the bare
            // payload.
            byte[] signature = Signer.SignData(Protocol.SigningBytes(payload, TrustEnvironment.LocalLab), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // The key id "lab-1" matches the one Client registers, and only a lease carries the
            // new credential.
            last = Wire.Write(new SignedEnvelope { Algorithm = "ES256", KeyId = "lab-1", Payload = Protocol.Encode(payload), Signature = Protocol.Encode(signature), Credential = lease ? credential : "" });
            return Task.FromResult(new TransportReply(200, last));
        }
    }

    /// <summary>
    /// The client trusts only this key's public key under "lab-1", runs as release 60, and uses the
    /// LocalLab environment.
    /// </summary>
    internal static LicenseClient Client(LabServer server, ECDsa key, TimeProvider clock) =>
        new(server, key.ExportSubjectPublicKeyInfo(), "lab-1", "org-1", "subject-1", "device-1", 60, clock, TrustEnvironment.LocalLab);

    /// <summary>
    /// A fresh random token for each authorization.
    /// </summary>
    static OperationGrant? Grant(LicenseClient client, string feature = "duct.design") => client.AuthorizeCached(feature, Protocol.Token()).Grant;

    [Fact]
    public async Task ActivatesAuthorizesExportsAndResumesInAnotherClient()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var clock = new Clock(DateTimeOffset.UtcNow);
        var server = new LabServer(key, clock);
        ActivationSession? saved;
        using (var first = Client(server, key, clock))
        {
            Assert.Equal(LicenseState.Online, await first.ActivateAsync("ab12cd34"));
            var grant = Grant(first);
            Assert.NotNull(grant);
            Assert.Equal(("duct.design", 60), (grant.Feature, grant.Release));
            // The session is exported before the first client is disposed, and a second client
            // resumes from it.
            saved = first.ExportSession();
        }
        Assert.NotNull(saved);
        using var second = Client(server, key, clock);
        Assert.Equal(LicenseState.Online, await second.ResumeOnlineAsync(saved));
        Assert.NotNull(Grant(second));
        // The resume refreshes, so the activation id is kept and the sequence reaches 2.
        Assert.Equal((saved.Activation, 2L), (second.ExportSession()!.Activation, second.ExportSession()!.Sequence));
        Assert.Equal(["activate", "refresh"], server.Seen.Select(s => s.Operation));
        Assert.All(server.Seen, s => Assert.Equal("local-lab", s.Request.Environment));
    }

    [Fact]
    public async Task RefusalsGiveNoGrantAndNoSession()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var clock = new Clock(DateTimeOffset.UtcNow);
        var server = new LabServer(key, clock);
        using var client = Client(server, key, clock);
        // A signed denial drops the lease and the session that were held.
        Assert.Equal(LicenseState.Online, await client.ActivateAsync("ab12cd34"));
        server.Kind = "denial";
        // With the server now denying, a refresh ends as Denied.
        Assert.Equal(LicenseState.Denied, await client.RefreshAsync());
        Assert.Null(Grant(client));
        Assert.Null(client.ExportSession());
        // So does the server's refusal status.
        server.Kind = "lease";
        using var other = Client(server, key, clock);
        Assert.Equal(LicenseState.Online, await other.ActivateAsync("ab12cd34"));
        server.Status = 403;
        // A 403 status, with no signed body, also ends as Denied.
        Assert.Equal(LicenseState.Denied, await other.RefreshAsync());
        Assert.Null(Grant(other));
        Assert.Null(other.ExportSession());
    }

    [Fact]
    public async Task RepliesFromAnotherKeyOrForAnotherRequestAreRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var clock = new Clock(DateTimeOffset.UtcNow);
        // Replies are signed by a key the client does not trust.
        var server = new LabServer(key, clock) { Signer = stranger };
        using var client = Client(server, key, clock);
        Assert.Equal(LicenseState.InvalidResponse, await client.ActivateAsync("ab12cd34"));
        Assert.Null(Grant(client));
        Assert.Null(client.ExportSession());
        // A genuine reply replayed to a later request (another nonce) is refused as well.
        server.Signer = key;
        using var second = Client(server, key, clock);
        Assert.Equal(LicenseState.Online, await second.ActivateAsync("ab12cd34"));
        // The third client sends a new nonce, so the earlier reply, though genuinely signed, fails
        // to match it.
        server.Replay = true;
        using var third = Client(server, key, clock);
        Assert.Equal(LicenseState.InvalidResponse, await third.ActivateAsync("ab12cd34"));
        Assert.Null(Grant(third));
    }

    [Fact]
    public async Task CachedLeaseGrantsOnlyForItsFeatureUntilItExpires()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var clock = new Clock(DateTimeOffset.UtcNow);
        using var client = Client(new LabServer(key, clock), key, clock);
        await client.ActivateAsync("ab12cd34");
        // A lease for "duct.design" grants nothing for another feature.
        Assert.Null(Grant(client, "duct.other"));
        // At 1199 s the lease still grants, and it is past the 600 s refresh point.
        clock.Now += TimeSpan.FromSeconds(1199);
        Assert.NotNull(Grant(client));
        Assert.True(client.IsRefreshDue);
        // At exactly 1200 s, the expiry, no grant is given.
        clock.Now += TimeSpan.FromSeconds(1);
        Assert.Null(Grant(client));
        // A clock set back before the lease was issued grants nothing either.
        clock.Now -= TimeSpan.FromSeconds(1300);
        Assert.Null(Grant(client));
    }

    [Fact]
    public void WireRefusesDuplicateUnknownAndOversizedInput()
    {
        // An envelope left open, so each case adds its own ending.
        const string envelope = "{\"algorithm\":\"ES256\",\"keyId\":\"lab-1\",\"payload\":\"cA\",\"signature\":\"cw\",\"credential\":\"\"";
        Assert.Equal("lab-1", Wire.Read<SignedEnvelope>(Encoding.UTF8.GetBytes(envelope + "}")).KeyId);
        // A repeated property is refused as "duplicate", even when the JSON is otherwise well
        // formed.
        Assert.Equal("duplicate", Assert.Throws<InvalidDataException>(() => Wire.Read<SignedEnvelope>(Encoding.UTF8.GetBytes(envelope + ",\"keyId\":\"lab-2\"}"))).Message);
        // An unknown property surfaces as a JsonException, not an InvalidDataException.
        Assert.Throws<JsonException>(() => Wire.Read<SignedEnvelope>(Encoding.UTF8.GetBytes(envelope + ",\"extra\":1}")));
        // A 16384-character padding value is refused as "size".
        Assert.Equal("size", Assert.Throws<InvalidDataException>(() => Wire.Read<SignedEnvelope>(Encoding.UTF8.GetBytes(envelope + ",\"pad\":\"" + new string('x', 16384) + "\"}"))).Message);
    }
}
