/*
 * Defines the records for a product release description and for a signed envelope that carries a
 * payload with its algorithm, key id and signature.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MinoZa.Updates;
/// <summary>
/// LocalizedNotes defaults to null, and when null it is left out of System.Text.Json output instead
/// of being written as null.
/// </summary>
public sealed record ReleaseManifest(int Schema, string Product, string Channel,
    string ReleaseId, int LicensedRelease, long Sequence, string Version,
    DateTimeOffset PublishedUtc, DateTimeOffset IssuedUtc, DateTimeOffset ExpiresUtc,
    string[] Hosts, string MinHelperVersion, int Protocol, string MinUpdaterVersion,
    ReleasePackage Package, ReleaseNotes Notes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, ReleaseNotes>? LocalizedNotes = null);

/// <summary>
/// Every member is a plain string, and the record itself performs no signature checking.
/// </summary>
public sealed record SignedManifest(string Algorithm, string KeyId, string Payload, string Signature);
