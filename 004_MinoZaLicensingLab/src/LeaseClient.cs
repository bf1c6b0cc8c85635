using System.Security.Cryptography;

namespace MinoZa.Licensing.Lab;
public enum LicenseState{Unactivated,Online,OfflineWithinLease,Expired,Denied,InvalidResponse,ClockInvalid}
/// <summary>
/// Selects the expected issuer, environment string and issue-time skew.
/// </summary>
public enum TrustEnvironment{LocalLab,Staging,Production}
public interface ILeaseTransport{Task<TransportReply> SendAsync(string operation,LeaseRequest request,CancellationToken cancellation=default);}
