/*
 * Checks a signed lease reply against one pinned ECDSA public key and key id, then checks that its
 * claims answer the exact request that produced it. Verify first checks the request, then the
 * envelope and signature, then the shared claims, and last the rules for a lease or a denial.
 * Every rejection it raises itself is an InvalidDataException with a short reason, and the
 * decoding helpers it calls may throw their own.
 */
using System.Security.Cryptography;

namespace MinoZa.Licensing.Lab;
public sealed class LeaseVerifier:IDisposable{readonly string keyId;readonly TrustEnvironment environment;readonly int maxLeaseSeconds;readonly ECDsa key=ECDsa.Create();
 /// <summary>
 /// Only the lease caps 1200 and 43200 are accepted. The key import must consume the whole array,
 /// so trailing bytes after the key are rejected, and so is any curve other than the one OID
 /// checked.
 /// </summary>
 public LeaseVerifier(byte[] trustedPublicKey,string trustedKeyId,TrustEnvironment environment=TrustEnvironment.LocalLab,int maxLeaseSeconds=1200){if(maxLeaseSeconds!=1200&&maxLeaseSeconds!=43200)throw new ArgumentOutOfRangeException(nameof(maxLeaseSeconds));this.maxLeaseSeconds=maxLeaseSeconds;key.ImportSubjectPublicKeyInfo(trustedPublicKey,out int read);if(read!=trustedPublicKey.Length||key.ExportParameters(false).Curve.Oid.Value!="1.2.840.10045.3.1.7")throw new CryptographicException("P-256 key required");keyId=trustedKeyId;this.environment=environment;}
 /// <summary>
 /// The signature must be exactly 64 bytes in fixed-field r‖s form. The signed bytes are built from
 /// the payload and this verifier's environment.
 /// </summary>
 public LeaseClaims Verify(byte[] message,LeaseRequest request,long now){if(request.Schema!=1||request.Product!="minoza-duct-design"||request.Environment!=Protocol.EnvironmentFor(environment))throw new InvalidDataException("request_environment");var envelope=Wire.Read<SignedEnvelope>(message);if(envelope.Algorithm!="ES256"||envelope.KeyId!=keyId)throw new InvalidDataException("untrusted_key");var payload=Protocol.Decode(envelope.Payload);var signature=Protocol.Decode(envelope.Signature);if(signature.Length!=64||!key.VerifyData(Protocol.SigningBytes(payload,environment),signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new InvalidDataException("signature");
 // IssuedAt must be within 30 seconds of now, with no future slack in LocalLab: at now=1000,
 // production accepts 970..1030 and LocalLab accepts 970..1000. With a cap of 1200, IssuedAt 1000
 // allows ExpiresAt up to 2200.
 var claims=Wire.Read<LeaseClaims>(payload);if(claims.Schema!=1||claims.Issuer!=Protocol.IssuerFor(environment)||claims.Product!="minoza-duct-design"||claims.Environment!=Protocol.EnvironmentFor(environment)||claims.Organization!=request.Organization||claims.Subject!=request.Subject||claims.Device!=request.Device||claims.Session!=request.Session||claims.Nonce!=request.Nonce||!Protocol.IsToken(claims.LeaseId)||claims.IssuedAt<now-30||claims.IssuedAt>now+(environment==TrustEnvironment.LocalLab?0:30)||claims.NotBefore!=claims.IssuedAt||claims.ExpiresAt<=now||claims.ExpiresAt<=claims.IssuedAt||claims.ExpiresAt-claims.IssuedAt>maxLeaseSeconds||claims.RefreshAfter<claims.IssuedAt||claims.RefreshAfter>claims.ExpiresAt||claims.Features==null||claims.Features.Length>16||claims.Features.Any(feature=>string.IsNullOrEmpty(feature)||feature.Length>64))throw new InvalidDataException("claims");
 // A refresh must return the same activation, while a first activation sends "" and accepts any. A
 // denial must carry a reason of 1 to 64 characters and no credential, and any other Kind is
 // rejected.
 if(claims.Kind=="lease"){if(!Protocol.IsToken(claims.Activation)||(request.Activation!=""&&claims.Activation!=request.Activation)||claims.Reason!=""||claims.Sequence<1||claims.MinRelease<1||claims.MaxRelease<claims.MinRelease||request.Release<claims.MinRelease||request.Release>claims.MaxRelease||!Protocol.IsToken(envelope.Credential)||claims.CredentialHash!=Protocol.Hash(envelope.Credential))throw new InvalidDataException("lease_claims");}else if(claims.Kind!="denial"||string.IsNullOrEmpty(claims.Reason)||claims.Reason.Length>64||envelope.Credential!=""||claims.CredentialHash!="")throw new InvalidDataException("denial_claims");return claims;}
 public void Dispose()=>key.Dispose();
}
