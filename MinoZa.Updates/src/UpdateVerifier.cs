/*
 * Reads and checks a signed update manifest. UpdateWire caps input size and rejects duplicate JSON
 * property names before a strict camel-case deserialization. ManifestVerifier uses it twice: first
 * on the signed envelope, then on the payload once its ES256 signature verifies against a public
 * key chosen by KeyId from the policy. The payload's claims, versions, package hash, URL and notes
 * are then checked. Compatible and Newer are separate predicates comparing a manifest with the
 * installed state held in UpdatePolicy.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MinoZa.Updates;

public static class UpdateWire
{
    public const int ManifestLimit = 64 * 1024;
    /// <summary>
    /// Unmapped members are disallowed, so any unknown property fails deserialization, and property
    /// names must match their camel-case form exactly.
    /// </summary>
    static readonly JsonSerializerOptions Options=new() { PropertyNamingPolicy=JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive=false, UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow, MaxDepth=12 };
    public static byte[] Write<T>(T value)=>JsonSerializer.SerializeToUtf8Bytes(value,Options);
    /// <summary>
    /// Input is parsed twice: a JsonDocument pass first rejects duplicate property names at any
    /// depth, then the serializer builds the object, and a literal JSON null result throws.
    /// </summary>
    public static T Read<T>(byte[] bytes, int limit=ManifestLimit)
    {
        // Empty input or input over the limit is rejected; the default limit is 64 KiB, that is
        // 65,536 bytes.
        if(bytes.Length==0||bytes.Length>limit)throw new InvalidDataException("size");
        using var document=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=12});
        Check(document.RootElement);
        return JsonSerializer.Deserialize<T>(bytes,Options)??throw new InvalidDataException("null");
    }
    static void Check(JsonElement element)
    {
        if(element.ValueKind==JsonValueKind.Object)
        {
            var names=new HashSet<string>(StringComparer.Ordinal);
            foreach(var property in element.EnumerateObject())
            {
                // Names are compared ordinally, so "a" and "A" count as distinct, while a repeated
                // "a" at any nesting level throws.
                if(!names.Add(property.Name))throw new InvalidDataException("duplicate");
                Check(property.Value);
            }
        }
        if(element.ValueKind==JsonValueKind.Array)foreach(var item in element.EnumerateArray())Check(item);
    }
    public static async Task<byte[]> ReadBounded(Stream stream, int limit, CancellationToken token)
    {
        using var output=new MemoryStream();
        var buffer=new byte[8192]; int read;
        while((read=await stream.ReadAsync(buffer,token))!=0)
        {
            // The check runs before writing, so the buffer never exceeds the limit: with a limit
            // of 65,536 and 60,000 bytes held, an 8,192-byte read throws.
            if(output.Length+read>limit)throw new InvalidDataException("size");
            output.Write(buffer,0,read);
        }
        return output.ToArray();
    }
}

/// <summary>Verifies the signed manifest and its package URL.</summary>
public sealed class ManifestVerifier
{
    readonly UpdatePolicy policy;
    /// <summary>Maximum signed update package size.</summary>
    public const long MaxPackageBytes = 512L * 1024 * 1024;
    /// <summary>Maximum accepted validity window, in days, for a manifest.</summary>
    public const int MaxMetadataDays = 90;
    public ManifestVerifier(UpdatePolicy policy) { this.policy = policy; }
    /// <summary>
    /// Signed bytes are a fixed domain prefix ending in a newline, followed by the raw payload
    /// bytes, so a signer must prepend the same prefix.
    /// </summary>
    public static byte[] SigningBytes(byte[] payload)=>Encoding.UTF8.GetBytes("MinoZa.UpdateManifest.v1\n").Concat(payload).ToArray();
    /// <summary>
    /// Produces 64 lowercase hex characters, the same form the package hash check requires.
    /// </summary>
    public static string Digest(byte[] bytes)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    public ReleaseManifest Verify(byte[] bytes, DateTimeOffset now, bool historyOnly=false)
    {
        var signed=UpdateWire.Read<SignedManifest>(bytes);
        // A missing algorithm, key id, payload or signature, a KeyId absent from the policy, or
        // any algorithm other than ES256 all fail as "key".
        if(signed.Algorithm!="ES256"||signed.KeyId is null||!policy.PublicKeys.TryGetValue(signed.KeyId,out var publicKey)||signed.Payload is null||signed.Signature is null)throw new InvalidDataException("key");
        var payload=Convert.FromBase64String(signed.Payload); var signature=Convert.FromBase64String(signed.Signature);
        // The key must be consumed entirely and lie on the P-256 curve. The signature must be 64
        // bytes: r and s as fixed 32-byte halves, not DER.
        using var ecdsa=ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(publicKey,out var read); if(read!=publicKey.Length||ecdsa.ExportParameters(false).Curve.Oid.Value!="1.2.840.10045.3.1.7"||signature.Length!=64||!ecdsa.VerifyData(SigningBytes(payload),signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new InvalidDataException("signature");
        // The payload is deserialized only after its signature has verified.
        var release=UpdateWire.Read<ReleaseManifest>(payload);
        // All times must carry a zero offset, with published ≤ issued ≤ now plus 5 minutes, and
        // expiry after issue by at most 90 days. historyOnly skips only the expired-by-now test.
        // The sequence bound is 2^53−1. Hosts must number 1 to 8 and be distinct tokens.
        if(release.Schema!=1||release.Product!=policy.Product||release.Channel!=policy.Channel ||!Token(release.ReleaseId)||release.LicensedRelease is <1 or >1_000_000||release.Sequence is <1 or >9_007_199_254_740_991||release.PublishedUtc.Offset!=TimeSpan.Zero||release.IssuedUtc.Offset!=TimeSpan.Zero||release.ExpiresUtc.Offset!=TimeSpan.Zero||release.PublishedUtc>release.IssuedUtc||release.IssuedUtc>now.AddMinutes(5)||release.ExpiresUtc<=release.IssuedUtc||release.ExpiresUtc-release.IssuedUtc>TimeSpan.FromDays(MaxMetadataDays)||(!historyOnly&&release.ExpiresUtc<=now)||release.Protocol is <1 or >100||release.Hosts is null||release.Hosts.Length is <1 or >8||release.Hosts.Any(h=>!Token(h))||release.Hosts.Distinct().Count()!=release.Hosts.Length)throw new InvalidDataException("claims");
        // Results are discarded; these calls only reject malformed version strings.
        ParseVersion(release.Version); ParseVersion(release.MinHelperVersion); ParseVersion(release.MinUpdaterVersion);
        if(release.Package is null||release.Package.SizeBytes is <1 or >MaxPackageBytes||release.Package.Sha256 is null||!Regex.IsMatch(release.Package.Sha256,"^[a-f0-9]{64}$"))throw new InvalidDataException("package");
        ValidatePackageUrl(release.Package.Url); ValidateNotes(release.Notes);
        if(release.LocalizedNotes is not null)
        {
            // When present, localized notes need 1 to 8 entries whose keys stay distinct when case
            // is ignored.
            if(release.LocalizedNotes.Count is <1 or >8||release.LocalizedNotes.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=release.LocalizedNotes.Count)throw new InvalidDataException("localized_notes");
            foreach(var (language,notes) in release.LocalizedNotes)
            {
                // Accepts keys such as "en" or "pt-BR".
                if(!Regex.IsMatch(language,"^[a-z]{2,3}(?:-[A-Za-z0-9]{2,8}){0,2}$"))throw new InvalidDataException("language");
                ValidateNotes(notes);
            }
        }
        return release;
    }
    static void ValidateNotes(ReleaseNotes? notes)
    {
        if(notes is null)throw new InvalidDataException("notes");
        foreach(var group in new[]{notes.Additions,notes.Improvements,notes.Fixes})
        {
            // Each group must be non-null with at most 30 entries, each non-blank, at most 500
            // characters and free of control characters; an empty array passes.
            if(group is not null&&group.Length<=30&&!group.Any(s=>string.IsNullOrWhiteSpace(s)||s.Length>500||s.Any(char.IsControl)))continue;
            throw new InvalidDataException("notes");
        }
    }
    /// <summary>Returns true only when the manifest’s licensed-release claim, hosts and helper/protocol/updater floors suit this installation.</summary>
    public bool Compatible(ReleaseManifest release)=>release.LicensedRelease>=policy.InstalledLicensedRelease&&
        release.Hosts.Contains(policy.Host,StringComparer.Ordinal)&&
        ParseVersion(release.MinHelperVersion)<=Normalize(policy.HelperVersion)&&
        release.Protocol==policy.Protocol&&ParseVersion(release.MinUpdaterVersion)<=Normalize(policy.UpdaterVersion);
    public bool Newer(ReleaseManifest release)=>release.Sequence>policy.InstalledSequence&&ParseVersion(release.Version)>Normalize(policy.InstalledVersion);
    public Uri ValidatePackageUrl(string value)
    {
        var package=RequireHttps(value); var expected=RequireHttps(policy.PackageBase.AbsoluteUri);
        if(!expected.AbsolutePath.EndsWith('/')||package.GetLeftPart(UriPartial.Authority)!=expected.GetLeftPart(UriPartial.Authority)||!package.AbsolutePath.StartsWith(expected.AbsolutePath,StringComparison.Ordinal)||!package.AbsolutePath.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)||package.AbsolutePath.Contains('%')||package.AbsolutePath.Contains('\\'))throw new InvalidDataException("package_url");
        return package;
    }
    public static Uri RequireHttps(string value)
    {
        // Only https with the default port qualifies, and the URL may carry no user info, query or
        // fragment.
        if(!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme!="https"||!string.IsNullOrEmpty(uri.UserInfo)||!string.IsNullOrEmpty(uri.Query)||!string.IsNullOrEmpty(uri.Fragment)||!uri.IsDefaultPort)throw new InvalidDataException("https_url");
        return uri;
    }
    public static Version ParseVersion(string? value)
    {
        // Requires 3 or 4 dot-separated numeric parts of 1 to 5 digits each, so "1.2" fails.
        if(value is null||!Regex.IsMatch(value,@"^[0-9]{1,5}(\.[0-9]{1,5}){2,3}$")||!Version.TryParse(value,out var parsed))throw new InvalidDataException("version");
        return Normalize(parsed);
    }
    /// <summary>
    /// Missing build or revision parts (-1) become 0, so 1.2.3 compares equal to 1.2.3.0.
    /// </summary>
    public static Version Normalize(Version version)=>new(version.Major,version.Minor,Math.Max(version.Build,0),Math.Max(version.Revision,0));
    /// <summary>
    /// A token is 1 to 80 characters and starts with a letter or digit.
    /// </summary>
    static bool Token(string? value)=>value is not null&&Regex.IsMatch(value,"^[A-Za-z0-9][A-Za-z0-9._-]{0,79}$");
}
