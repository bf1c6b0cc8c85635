/*
 * Obtains a short-lived download ticket for one release file and accepts it only after checking
 * the URI, the signed reply and its claims against the request just sent. ReadAsync validates the
 * URI, runs inside UpdateOfferClient.WithIdentity to get config, state, trust key and transport,
 * sends a request carrying fresh session and nonce tokens, and hands a status-200 body to Verify.
 * Verify checks the envelope's key id and signature, then matches every claim to the request, URI
 * and current time. Each failure throws InvalidDataException with a short code.
 */
using MinoZa.DeviceTest;
using MinoZa.Licensing.Lab;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace MinoZa.Activation;
public sealed record VerifiedUpdateLicense(int Release, DateTimeOffset ExpiresUtc);
/// <summary>
/// The fresh Session and Nonce tokens are echoed back in the claims, so Verify ties a reply to this
/// one request. A state with no stored session fails before anything is sent.
/// </summary>
public static class UpdateDownloadClient{public static Task<VerifiedDownloadTicket> ReadAsync(string installation,int release,Uri uri,CancellationToken cancellation=default){ValidateUri(uri);return UpdateOfferClient.WithIdentity<VerifiedDownloadTicket>(installation,release,async(config,state,trust,transport)=>{if(state.Session is null) throw new InvalidDataException("download_session");var request=new LeaseRequest{Schema=1,Product="minoza-duct-design",Environment="production",Organization=config.Organization,Subject=config.Subject,Device=state.Device,Session=Protocol.Token(),Nonce=Protocol.Token(),Release=config.Release,Activation=state.Session.Activation,Credential=state.Session.Credential};var reply=await transport.SendDownloadAsync(request,uri.AbsoluteUri,cancellation);if(reply.Status!=200) throw new InvalidDataException("download_authorization_denied");return Verify(reply.Body,request,trust,uri,DateTimeOffset.UtcNow);},cancellation);}
/// <summary>
/// The path needs three or four numeric version parts, so "/releases/2.1.0/app.zip" passes and
/// "/releases/2.1/app.zip" fails.
/// </summary>
internal static void ValidateUri(Uri uri){if(!uri.IsAbsoluteUri||uri.Scheme!="https"||uri.Host!="dist.vendor.example"||!uri.IsDefaultPort||uri.UserInfo.Length!=0||uri.Query.Length!=0||uri.Fragment.Length!=0||!Regex.IsMatch(uri.AbsolutePath,@"^/releases/[0-9]{1,5}(?:\.[0-9]{1,5}){2,3}/(?:[A-Za-z0-9][A-Za-z0-9._-]*\.zip|signed\.json)$"))throw new InvalidDataException("download_resource");}
/// <summary>
/// The signed bytes are a fixed text prefix followed by the raw payload. The signature must be
/// exactly 64 bytes, the 32-byte r and s concatenated. The key must be consumed in full and be on
/// one fixed curve.
/// </summary>
internal static VerifiedDownloadTicket Verify(byte[] bytes,LeaseRequest request,PublicTrust trust,Uri uri,DateTimeOffset now){ValidateUri(uri);var e=Parse<Envelope>(bytes,["algorithm","keyId","payload","signature"]);if(e.Algorithm!="ES256"||e.KeyId!=trust.KeyId) throw new InvalidDataException("download_key");var payload=Decode(e.Payload);var signature=Decode(e.Signature);var key=Convert.FromBase64String(trust.PublicKey);using var ecdsa=ECDsa.Create();ecdsa.ImportSubjectPublicKeyInfo(key,out var read);if(read!=key.Length||signature.Length!=64||ecdsa.ExportParameters(false).Curve.Oid.Value!="1.2.840.10045.3.1.7"||!ecdsa.VerifyData(Encoding.UTF8.GetBytes("MinoZa.UpdateDownload.v1\n").Concat(payload).ToArray(),signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new InvalidDataException("download_signature");
// Timing example with now=1000: IssuedAt up to 1030 is accepted, ExpiresAt must exceed 1000 and
// IssuedAt, and be at most IssuedAt+90.
var c=Parse<Claims>(payload,["schema","product","environment","kind","device","session","nonce","activation","release","issuedAt","expiresAt","method","url","catalogSHA256","packageSHA256","ticket"]);var current=now.ToUnixTimeSeconds();if(c.Schema!=1||c.Product!="minoza-duct-design"||c.Environment!="production"||c.Kind!="update-download"||c.Device!=request.Device||c.Session!=request.Session||c.Nonce!=request.Nonce||c.Activation!=request.Activation||c.Release!=request.Release||c.IssuedAt>current+30||c.ExpiresAt<=current||c.ExpiresAt<=c.IssuedAt||c.ExpiresAt-c.IssuedAt>90||c.Method!="GET"||c.Url!=uri.AbsoluteUri||!IsHexDigest(c.CatalogSHA256)||!IsHexDigest(c.PackageSHA256)||!IsHexDigest(c.Ticket))throw new InvalidDataException("download_claims");return new VerifiedDownloadTicket(c.Ticket,DateTimeOffset.FromUnixTimeSeconds(c.ExpiresAt));}
/// <summary>
/// Accepts only unpadded base64url. Padding is restored from the length: 10 chars get 2 '=', 8 get
/// none. The text must re-encode to exactly itself, which rejects alternate spellings of the same
/// bytes.
/// </summary>
static byte[] Decode(string s){if(string.IsNullOrEmpty(s)||s.Length>8192||s.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'&&c!='_'))throw new InvalidDataException("download_encoding");var r=Convert.FromBase64String(s.Replace('-','+').Replace('_','/')+new string('=',(4-s.Length%4)%4));if(Protocol.Encode(r)!=s)throw new InvalidDataException("download_encoding");return r;}
static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=4};
/// <summary>
/// Top-level names are compared as sorted sequences, so a missing, extra, renamed or duplicated
/// field fails before deserialization.
/// </summary>
static T Parse<T>(byte[] bytes,string[] fields){if(bytes.Length is >8192 or 0)throw new InvalidDataException("download_size");using var doc=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=4});if(doc.RootElement.ValueKind!=JsonValueKind.Object||!doc.RootElement.EnumerateObject().Select(x=>x.Name).Order().SequenceEqual(fields.Order()))throw new InvalidDataException("download_fields");return JsonSerializer.Deserialize<T>(bytes,Json)??throw new InvalidDataException("download_json");}
/// <summary>
/// Only lowercase hex is accepted, 64 characters long.
/// </summary>
internal static bool IsHexDigest(string value)=>value is not null&&value.Length==64&&value.All(x=>x is>='0' and<='9'or>='a' and<='f');
sealed record Envelope(string Algorithm,string KeyId,string Payload,string Signature);
sealed record Claims(int Schema,string Product,string Environment,string Kind,string Device,string Session,string Nonce,string Activation,int Release,long IssuedAt,long ExpiresAt,string Method,string Url,string CatalogSHA256,string PackageSHA256,string Ticket);}
