using System.Security.Cryptography;

namespace MinoZa.Licensing.Lab;
public enum LicenseState{Unactivated,Online,OfflineWithinLease,Expired,Denied,InvalidResponse,ClockInvalid}
/// <summary>
/// Selects the expected issuer, environment string and issue-time skew.
/// </summary>
public enum TrustEnvironment{LocalLab,Staging,Production}
public interface ILeaseTransport{Task<TransportReply> SendAsync(string operation,LeaseRequest request,CancellationToken cancellation=default);}
/// <summary>
/// Sends every request through the transport and takes a reply only after LeaseVerifier accepts it
/// for this client's environment. Keeps the last verified lease and the ActivationSession it gives.
/// A refusal (a verified denial or a 4xx status) drops both; an unreachable server keeps them.
/// </summary>
public sealed class LicenseClient:IDisposable{readonly ILeaseTransport transport;readonly LeaseVerifier verifier;readonly TrustEnvironment environment;readonly string organization,subject,device,session=Protocol.Token();readonly string? nonce;readonly int release;readonly TimeProvider clock;volatile LeaseClaims? lease;volatile ActivationSession? activation;long retryAt;volatile bool ended;
 /// <summary>
 /// Without an environment the client is a production one. A nonce given (the signed CAD request's)
 /// goes in every request; otherwise each request gets a fresh one.
 /// </summary>
 public LicenseClient(ILeaseTransport transport,byte[] trustedPublicKey,string trustedKeyId,string organization,string subject,string device,int release,TimeProvider? clock=null,TrustEnvironment environment=TrustEnvironment.Production,string? nonce=null,int maxLeaseSeconds=1200){verifier=new(trustedPublicKey,trustedKeyId,environment,maxLeaseSeconds);this.transport=transport;this.organization=organization;this.subject=subject;this.device=device;this.release=release;this.clock=clock??TimeProvider.System;this.environment=environment;this.nonce=nonce;}
 long Now=>clock.GetUtcNow().ToUnixTimeSeconds();
 public Task<LicenseState> ActivateAsync(string code,CancellationToken cancellation=default)=>Protocol.IsToken(code)?ExchangeAsync("activate","",code,cancellation):throw new ArgumentException(nameof(code));
 public Task<LicenseState> ResumeOnlineAsync(ActivationSession session,CancellationToken cancellation=default){activation=session;return RefreshAsync(cancellation);}
 public Task<LicenseState> RefreshAsync(CancellationToken cancellation=default)=>activation is {} current?ExchangeAsync("refresh",current.Activation,current.Credential,cancellation):Task.FromResult(LicenseState.Unactivated);
 /// <summary>Due from the lease's RefreshAfter; after a failed exchange not again for 30 seconds.</summary>
 public bool IsRefreshDue=>!ended&&lease is {} current&&Now>=Math.Max(current.RefreshAfter,Interlocked.Read(ref retryAt));
 /// <summary>
 /// A grant only while the cached lease covers the feature and this release at the current time;
 /// a clock more than 30 seconds before the lease's issue time grants nothing.
 /// </summary>
 public Authorization AuthorizeCached(string feature,string operationToken){if(!Protocol.IsToken(operationToken))throw new ArgumentException(nameof(operationToken));var current=ended?null:lease;long now=Now;return current is null?new(null,"no_lease"):now<current.IssuedAt-30?new(null,"clock_invalid"):now>=current.ExpiresAt?new(null,"expired"):!current.Features.Contains(feature,StringComparer.Ordinal)?new(null,"feature"):release<current.MinRelease||release>current.MaxRelease?new(null,"release"):new(new OperationGrant(current.LeaseId,current.Activation,current.Session,operationToken,feature,release,current.ExpiresAt),"granted");}
 public ActivationSession? ExportSession()=>activation;
 /// <summary>Ends the local session: no later grant, and no later reply is taken. The activation stays exportable.</summary>
 public void EndSession(){ended=true;lease=null;}
 LicenseState Cached(){Interlocked.Exchange(ref retryAt,Now+30);var current=lease;return current is null?LicenseState.Unactivated:Now<current.IssuedAt-30?LicenseState.ClockInvalid:Now>=current.ExpiresAt?LicenseState.Expired:LicenseState.OfflineWithinLease;}
 LicenseState Refused(){lease=null;activation=null;return LicenseState.Denied;}
 async Task<LicenseState> ExchangeAsync(string operation,string activationId,string credential,CancellationToken cancellation){if(ended)return LicenseState.Denied;var request=new LeaseRequest{Schema=1,Product="minoza-duct-design",Environment=Protocol.EnvironmentFor(environment),Organization=organization,Subject=subject,Device=device,Session=session,Nonce=nonce??Protocol.Token(),Release=release,Activation=activationId,Credential=credential};TransportReply reply;
  try{reply=await transport.SendAsync(operation,request,cancellation);}
  catch(Exception unreachable) when(unreachable is HttpRequestException or IOException||unreachable is OperationCanceledException&&!cancellation.IsCancellationRequested){return Cached();}
  catch(Exception invalid) when(invalid is InvalidDataException or System.Text.Json.JsonException){Interlocked.Exchange(ref retryAt,Now+30);return LicenseState.InvalidResponse;}
  // Only a 200 carries a lease; a 4xx is the server's refusal, any other status leaves the cache as it is.
  if(reply.Status is >=400 and <500)return Refused();if(reply.Status!=200)return Cached();
  LeaseClaims claims;SignedEnvelope envelope;
  try{claims=verifier.Verify(reply.Body,request,Now);envelope=Wire.Read<SignedEnvelope>(reply.Body);}
  catch(Exception invalid) when(invalid is InvalidDataException or System.Text.Json.JsonException or FormatException){Interlocked.Exchange(ref retryAt,Now+30);return LicenseState.InvalidResponse;}
  if(ended)return LicenseState.Denied;if(claims.Kind=="denial")return Refused();
  // A lease for the kept activation that is older than the session kept is not taken.
  if(activationId!=""&&activation is {} kept&&claims.Sequence<kept.Sequence){Interlocked.Exchange(ref retryAt,Now+30);return LicenseState.InvalidResponse;}
  activation=new(claims.Activation,envelope.Credential,claims.Sequence);lease=claims;return LicenseState.Online;}
 public void Dispose()=>verifier.Dispose();
}
