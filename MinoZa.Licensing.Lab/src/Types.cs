/*
 * Defines the wire records and a strict JSON reader for them. Wire uses camelCase, case-sensitive
 * names and rejects unknown members, nesting deeper than 8, duplicate property names and bodies
 * that are empty or over 16384 bytes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MinoZa.Licensing.Lab;
/// <summary>
/// Every member is required, so JSON that leaves one out fails to deserialize. Times are Unix
/// seconds, compared against clock seconds.
/// </summary>
public sealed record LeaseClaims { public required int Schema{get;init;} public required string Issuer{get;init;} public required string Product{get;init;} public required string Environment{get;init;} public required string Organization{get;init;} public required string Subject{get;init;} public required string Device{get;init;} public required string Session{get;init;} public required string Nonce{get;init;} public required string Activation{get;init;} public required string LeaseId{get;init;} public required string Kind{get;init;} public required string Reason{get;init;} public required string CredentialHash{get;init;} public required long IssuedAt{get;init;} public required long NotBefore{get;init;} public required long RefreshAfter{get;init;} public required long ExpiresAt{get;init;} public required long Sequence{get;init;} public required int MinRelease{get;init;} public required int MaxRelease{get;init;} public required string[] Features{get;init;} }
/// <summary>
/// On a first activation Activation is "" and Credential carries the activation code.
/// </summary>
public sealed record LeaseRequest { public required int Schema{get;init;} public required string Product{get;init;} public required string Environment{get;init;} public required string Organization{get;init;} public required string Subject{get;init;} public required string Device{get;init;} public required string Session{get;init;} public required string Nonce{get;init;} public required int Release{get;init;} public required string Activation{get;init;} public required string Credential{get;init;} }
/// <summary>
/// Payload and Signature are base64url; Credential is "" in a denial.
/// </summary>
public sealed record SignedEnvelope { public required string Algorithm{get;init;} public required string KeyId{get;init;} public required string Payload{get;init;} public required string Signature{get;init;} public required string Credential{get;init;} }
/// <summary>
/// Read checks the size before parsing, then walks a parsed JsonDocument through every object and
/// array to throw on a repeated name before deserializing. A body that is the JSON literal null
/// deserializes to null and throws "null".
/// </summary>
public static class Wire { static readonly JsonSerializerOptions Options=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=false,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=8}; public static byte[] Write<T>(T value)=>JsonSerializer.SerializeToUtf8Bytes(value,Options); public static T Read<T>(byte[] bytes){if(bytes.Length>16384||bytes.Length==0)throw new InvalidDataException("size");using JsonDocument document=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=8});CheckDuplicates(document.RootElement);return JsonSerializer.Deserialize<T>(bytes,Options)??throw new InvalidDataException("null");} static void CheckDuplicates(JsonElement node){if(node.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(StringComparer.Ordinal);foreach(var property in node.EnumerateObject()){if(!names.Add(property.Name))throw new InvalidDataException("duplicate");CheckDuplicates(property.Value);}} else if(node.ValueKind==JsonValueKind.Array){foreach(var item in node.EnumerateArray())CheckDuplicates(item);}}
 /// <summary>
 /// The buffer is one byte larger than the limit, so an oversized stream is caught without reading
 /// all of it. For example, a 20000-byte stream stops at 16385 bytes and throws "size". An empty
 /// stream also throws, and only the filled part is returned.
 /// </summary>
 public static async Task<byte[]> ReadBoundedAsync(Stream stream,CancellationToken cancellation=default){var buffer=new byte[16384+1];int offset=0;while(offset<buffer.Length){int read=await stream.ReadAsync(buffer.AsMemory(offset),cancellation);if(read==0)break;offset+=read;} if(offset>16384||offset==0)throw new InvalidDataException("size");return buffer[..offset];} }
