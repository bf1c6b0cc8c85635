/*
 * Records for lease decisions: a grant naming lease, activation, session, operation, feature,
 * release and expiry, an optional grant with a reason, and a session credential with a sequence
 * number.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MinoZa.Licensing.Lab;

public sealed record OperationGrant(string LeaseId,string Activation,string Session,string Operation,string Feature,int Release,long ExpiresAt);
public sealed record Authorization(OperationGrant? Grant,string Reason);
public sealed record ActivationSession(string Activation,string Credential,long Sequence);
