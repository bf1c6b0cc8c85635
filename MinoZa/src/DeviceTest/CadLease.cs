/*
 * Records that pair a SignedEnvelope lease with a CadGrant payload and signature.
 */
using System.Text.Json.Serialization;
using MinoZa.Licensing.Lab;
namespace MinoZa.DeviceTest;
internal sealed record CadGrant(string Payload, string Signature);
internal sealed record CadLeaseEnvelope(SignedEnvelope Lease, CadGrant CadGrant);
