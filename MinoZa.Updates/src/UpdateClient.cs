/*
 * Maintains a local update cache for one installation. It fetches a release manifest, verifies it,
 * and checks it against the installed build and the previously cached head. It then records
 * entitlement coverage and downloads the package into a zip named by its hash. All persistent data
 * lives as files under the cache root: state.json, head.json, release-<digest>.json archives,
 * package-<sha>.zip and cad-update-hint.txt. Check, Later and Download hold update.lock while they
 * run, while Snapshot derives a status from state and head without it. Every SaveState also
 * rewrites the hint file.
 */
namespace MinoZa.Updates;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed partial class UpdateClient {
 /// <summary>
 /// Persisted as state.json. Snooze and coverage fields are matched against the current head by
 /// package identity and manifest digest. OfferSuppressed is omitted from the JSON while false.
 /// </summary>
 private sealed record CacheState(DateTimeOffset? LastAttemptUtc = null, string? SnoozedPackage = null, DateTimeOffset? SnoozedUntilUtc = null, string? CoveredDigest = null, DateTimeOffset? CoverageUntilUtc = null, [property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] bool OfferSuppressed = false);
 private readonly string root;
 private readonly UpdatePolicy policy;
 private readonly ManifestVerifier verifier;
 private readonly IUpdateTransport transport;
 private readonly IReleaseCoverage coverage;
 private readonly TimeProvider clock;
 private readonly Func<string,long> freeSpace;
 private readonly bool publishCadHint;
 private readonly IUpdateFeed? feed;
 /// <summary>
 /// A plain prune defaults to a dry run and passes no approved-name set.
 /// </summary>
 public CacheCleanupReport PruneCache(string installationDirectory, bool apply = false)=>PruneCacheCore(installationDirectory,apply,null);
 /// <summary>Executes exactly the caller-reviewed lifecycle and package cache names.</summary>
 public CacheCleanupReport PruneApprovedCache(string installationDirectory,IReadOnlySet<string> approvedNames)=>PruneCacheCore(installationDirectory,true,approvedNames??throw new ArgumentNullException(nameof(approvedNames)));

 /// <summary>
 /// The length is compared first, so the SHA-256 is only computed for a file of the expected size.
 /// FileShare.None makes the open fail while any other handle is open.
 /// </summary>
 private static bool MatchingCacheZip(string path,ReleasePackage package){
  using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.None); return stream.Length==package.SizeBytes && Convert.ToHexString(SHA256.HashData(stream)).Equals(package.Sha256,StringComparison.OrdinalIgnoreCase);}

 /// <summary>
 /// Rejects relative paths, paths starting with two backslashes, and a volume root. For example,
 /// C:\ trims to C:, which equals its own path root. It also rejects any existing ancestor that is
 /// a reparse point, and an existing file unless allowFile is set.
 /// </summary>
 private static string CheckedMaintenanceRoot(string path,bool allowFile=false){
  if(!Path.IsPathFullyQualified(path) || path.StartsWith("\\\\",StringComparison.Ordinal))throw new IOException("maintenance_path");
  var root=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  if(root==Path.GetPathRoot(root)?.TrimEnd(Path.DirectorySeparatorChar))throw new IOException("maintenance_root");
  for(string? current=root;current is not null;current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current)) && (File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("maintenance_link");
  if(!allowFile && File.Exists(root))throw new IOException("maintenance_file_root");return root;}

 /// <summary>Publishes non-authoritative Package Manager status; entitlement remains enforced at download.</summary>
 public void WriteCadHint(){
  // Uses local time, not UTC, in a fixed invariant format so the hint text does not depend on the
  // culture.
  string Stamp(DateTimeOffset value)=>value.LocalDateTime.ToString("yyyyMMdd.HHmmss",CultureInfo.InvariantCulture);
  // When publishing is off, nothing is written and any existing hint file is left untouched.
  if(!publishCadHint)return;
  try{var state=ReadState();var snapshot=Snapshot();var now=clock.GetUtcNow();
   // The recheck time is one day after the last attempt, or now if no check has been recorded. A
   // snooze that ends sooner pulls it earlier.
   var expires=(state.LastAttemptUtc is {} last?last.AddDays(1):now);
   if(snapshot.Status==UpdateStatus.Snoozed&&state.SnoozedUntilUtc is {} snoozedUntil&&snoozedUntil>now&&snoozedUntil<expires)expires=snoozedUntil;
   // Every status other than Available and Ready is published as "check".
   string status=snapshot.Status==UpdateStatus.Available?"available":snapshot.Status==UpdateStatus.Ready?"ready":"check";
   // The hint validity is at most one day. It is cut short by the release expiry and, for offered
   // releases, by the coverage expiry. For example, if coverage ends in 6 hours, an "available"
   // hint expires in 6 hours.
   var hintExpires=now.AddDays(1);if(snapshot.Release is {} release&&release.ExpiresUtc<hintExpires)hintExpires=release.ExpiresUtc;
   if(status!="check"&&state.CoverageUntilUtc is {} coverageExpires&&coverageExpires<hintExpires)hintExpires=coverageExpires;
   // Four ASCII lines: a format tag, the status, the hint expiry and the recheck time.
   var bytes=Encoding.ASCII.GetBytes($"MLDD-UPDATES-1\n{status}\n{Stamp(hintExpires)}\n{Stamp(expires)}\n");
   AtomicWrite(Path.Combine(root,"cad-update-hint.txt"),bytes);
  }catch(Exception error) when(Expected(error)){}
 }

 public UpdateClient(string cacheDirectory,UpdatePolicy policy,IUpdateTransport transport,IReleaseCoverage coverage,TimeProvider? clock=null,Func<string,long>? freeSpace=null,bool publishCadHint=false,IUpdateFeed? feed=null){
  // The cache directory is created after the feed URL passes RequireHttps. The default free-space
  // probe queries the drive holding the given path.
  root=Path.GetFullPath(cacheDirectory);this.policy=policy;this.transport=transport;this.coverage=coverage;this.clock=clock??TimeProvider.System;this.freeSpace=freeSpace??(path=>new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace);this.publishCadHint=publishCadHint;this.feed=feed;verifier=new ManifestVerifier(policy);ManifestVerifier.RequireHttps(policy.FeedUrl.AbsoluteUri);Directory.CreateDirectory(root);
  // The reparse check runs after creation, so a directory link already present at that path still
  // fails construction.
  if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new IOException("cache_link");
 }

 /// <summary>
 /// Any expected failure reading the cache becomes an Unavailable snapshot instead of an exception.
 /// </summary>
 public UpdateSnapshot Snapshot(){
  try{return Snapshot(ReadState(),ReadHead());}
  catch(Exception error) when(Expected(error)){return new UpdateSnapshot(null,UpdateStatus.Unavailable,false,null,"cache_unavailable");}
 }
 public async Task<UpdateSnapshot> Check(bool manual,CancellationToken cancellation=default){
  // If another operation holds the lock, the current snapshot is returned. Only a manual check
  // reports "busy".
  using var gate=TryLock();if(gate==null)return Snapshot() with{Error=manual?"busy":null};
  var now=clock.GetUtcNow();CacheState state;byte[]? previousHead;
  try{state=ReadState();previousHead=ReadHead();}
  catch(Exception error) when(Expected(error)){return new UpdateSnapshot(null,UpdateStatus.Unavailable,false,null,"cache_unavailable");}
  // Automatic checks are throttled to one per day. For example, an attempt 23 hours ago returns
  // the cached snapshot without any network access.
  if(!manual&&state.LastAttemptUtc is {} attempted&&now-attempted<TimeSpan.FromDays(1))return Snapshot();
  // The attempt time is saved before any network work, so failed or cancelled checks also count
  // toward the throttle.
  state=state with{LastAttemptUtc=now};SaveState(state);
  try{
   // A 20-second timeout bounds the whole check, including the coverage call.
   using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation);linked.CancelAfter(TimeSpan.FromSeconds(20));
   byte[]? data;
   if(feed is not null)data=await feed.Read(linked.Token);
   else{await using var response=await transport.Open(policy.FeedUrl,linked.Token);data=await UpdateWire.ReadBounded(response,UpdateWire.ManifestLimit,linked.Token);}
   // A null feed result hides any offer and clears coverage.
   if(data==null){SuppressOffer();return Snapshot();}
   var release=verifier.Verify(data,clock.GetUtcNow(),false);
   // A release older than the installed build is quietly hidden in feed mode. Otherwise it throws,
   // and the catch below turns that into check_failed.
   if(release.Sequence<policy.InstalledSequence||ManifestVerifier.ParseVersion(release.Version)<ManifestVerifier.Normalize(policy.InstalledVersion))
    if(feed!=null){SuppressOffer();return Snapshot();}else throw new InvalidDataException("installed_rollback");
   if(previousHead!=null){var old=verifier.Verify(previousHead,clock.GetUtcNow(),true);
    if(feed!=null&&(release.Sequence<old.Sequence||ManifestVerifier.ParseVersion(release.Version)<ManifestVerifier.ParseVersion(old.Version))){SuppressOffer();return Snapshot();}
    // Rejects a catalog that goes back in sequence or version, a same-sequence manifest whose
    // bytes differ, or a same-version manifest with a changed package, id, licence or publish
    // time. It also rejects a new version that reuses the old release id.
    if(release.Sequence<old.Sequence||ManifestVerifier.ParseVersion(release.Version)<ManifestVerifier.ParseVersion(old.Version)||(release.Sequence==old.Sequence&&!data.AsSpan().SequenceEqual(previousHead))||(ManifestVerifier.ParseVersion(release.Version)==ManifestVerifier.ParseVersion(old.Version)&&(release.Package!=old.Package||release.ReleaseId!=old.ReleaseId||release.LicensedRelease!=old.LicensedRelease||release.PublishedUtc!=old.PublishedUtc))|| (ManifestVerifier.ParseVersion(release.Version)!=ManifestVerifier.ParseVersion(old.Version)&&release.ReleaseId==old.ReleaseId))throw new InvalidDataException("catalog_rollback");}
   // The archive copy is written before head.json, so the head always has a matching
   // release-<digest>.json entry.
   AtomicWrite(Path.Combine(root,"release-"+ManifestVerifier.Digest(data)+".json"),data);AtomicWrite(Path.Combine(root,"head.json"),data);
   // Coverage is only queried for compatible, newer releases. Otherwise it is recorded as not
   // allowed.
   ReleaseCoverage coverageResult=verifier.Compatible(release)&&verifier.Newer(release)?await coverage.Check(release,linked.Token):new ReleaseCoverage(false,now);
   // A manual check clears any snooze, while an automatic check keeps it.
   state=state with{CoveredDigest=coverageResult.Allowed?ManifestVerifier.Digest(data):null,CoverageUntilUtc=coverageResult.Allowed?coverageResult.ExpiresUtc:null,OfferSuppressed=feed!=null && !coverageResult.Allowed,SnoozedPackage=manual?null:state.SnoozedPackage,SnoozedUntilUtc=manual?null:state.SnoozedUntilUtc};SaveState(state);
   return Snapshot(state,data);
  }catch(Exception error) when(Expected(error) || (error is OperationCanceledException && !cancellation.IsCancellationRequested)){if(feed!=null)SuppressOffer();return Snapshot() with{Error="check_failed"};}
 }
 /// <summary>
 /// Snoozes the current head for one day by version and package hash. Without a cached head it does
 /// nothing.
 /// </summary>
 public void Later(){using var gate=TryLock()??throw new IOException("busy");var state=ReadState();var head=ReadHead();if(head==null)return;var release=verifier.Verify(head,clock.GetUtcNow(),true);SaveState(state with{SnoozedPackage=PackageIdentity(release),SnoozedUntilUtc=clock.GetUtcNow().AddDays(1)});}
 public async Task<string> Download(CancellationToken cancellation=default,IProgress<long>? progress=null){
  using var gate=TryLock()??throw new IOException("busy");
  var data=ReadHead()??throw new InvalidDataException("no_release");var release=verifier.Verify(data,clock.GetUtcNow(),false);
  // Download applies only to a release that is both newer and compatible. Otherwise it throws
  // not_applicable.
  if(!verifier.Newer(release) || !verifier.Compatible(release))throw new InvalidDataException("not_applicable");
  using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
  // The 15-minute limit covers the coverage checks and the whole transfer.
  linked.CancelAfter(TimeSpan.FromMinutes(15));
  var coverageResult=await coverage.Check(release,linked.Token);
  // The coverage result is saved before acting on it, so a refusal is also recorded.
  SaveState(ReadState() with {CoveredDigest=coverageResult.Allowed?ManifestVerifier.Digest(data):null,CoverageUntilUtc=coverageResult.Allowed?coverageResult.ExpiresUtc:null,OfferSuppressed=feed!=null && !coverageResult.Allowed});
  if(!coverageResult.Allowed || coverageResult.ExpiresUtc<=clock.GetUtcNow())throw new InvalidDataException("coverage");
  var final=PackagePath(release);
  // An existing package is fully re-hashed before reuse, and the hint is refreshed before
  // returning.
  if(File.Exists(final) && await VerifyPackage(final,release.Package,linked.Token)){WriteCadHint();return final;}
  // The space check requires the package size plus a fixed reserve on the cache root's drive.
  if(freeSpace(root)<release.Package.SizeBytes+PackageStager.SpaceReserveBytes)throw new IOException("space");
  var temp=Path.Combine(root,".download-"+Guid.NewGuid().ToString("N")+".part");
  try{
   await using(var input=await transport.Open(verifier.ValidatePackageUrl(release.Package.Url),linked.Token))
   await using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){
    using var incremental=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[65536];long total=0;int read;
    // Aborts as soon as more bytes arrive than the manifest declares, instead of waiting for the
    // end.
    while((read=await input.ReadAsync(buffer,linked.Token))>0){total+=read;if(total>release.Package.SizeBytes)throw new InvalidDataException("package_size");incremental.AppendData(buffer,0,read);await output.WriteAsync(buffer.AsMemory(0,read),linked.Token);progress?.Report(total);}
    if(total!=release.Package.SizeBytes || !Convert.ToHexString(incremental.GetHashAndReset()).Equals(release.Package.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("package_integrity");
    // Flush(true) pushes the data to disk before the rename below makes the file visible under its
    // final name.
    await output.FlushAsync(linked.Token);output.Flush(true);
   }
   // The manifest is verified again because it may have expired during a long download.
   verifier.Verify(data,clock.GetUtcNow(),false);
   // In feed mode, coverage is checked a second time after the transfer and any refusal is saved.
   if(feed!=null){coverageResult=await coverage.Check(release,linked.Token);SaveState(ReadState() with {CoveredDigest=coverageResult.Allowed?ManifestVerifier.Digest(data):null,CoverageUntilUtc=coverageResult.Allowed?coverageResult.ExpiresUtc:null,OfferSuppressed=!coverageResult.Allowed});if(!coverageResult.Allowed)throw new InvalidDataException("coverage");}
   if(coverageResult.ExpiresUtc<=clock.GetUtcNow())throw new InvalidDataException("coverage_expired");
   // The temp file no longer exists after the move, so the finally below only removes leftovers
   // from failed attempts.
   File.Move(temp,final,true);WriteCadHint();return final;
  }finally{if(File.Exists(temp))File.Delete(temp);}
 }
 public IReadOnlyList<ReleaseManifest> History(){
  var releases=new List<ReleaseManifest>();
  // Archived manifests are verified with the same flag as cached heads, and unreadable or invalid
  // ones are skipped.
  foreach(var path in Directory.EnumerateFiles(root,"release-*.json")){try{releases.Add(verifier.Verify(ReadBoundedFile(path),clock.GetUtcNow(),true));}catch(Exception error) when(Expected(error)){}}
  // DistinctBy keeps the first entry per version after sorting, so each version is listed with its
  // highest sequence.
  return releases.OrderByDescending(release=>release.Sequence).DistinctBy(release=>release.Version).ToArray();
 }
 public static async Task<bool> VerifyPackage(string path,ReleasePackage package,CancellationToken cancellation=default){await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);return stream.Length==package.SizeBytes&&Convert.ToHexString(await SHA256.HashDataAsync(stream,cancellation)).Equals(package.Sha256,StringComparison.OrdinalIgnoreCase);}

 /// <summary>
 /// The checks run in a fixed order: feed suppression, then expiry, newer, compatible, coverage,
 /// snooze and finally local package presence.
 /// </summary>
 private UpdateSnapshot Snapshot(CacheState state,byte[]? head){
  if(feed is not null){
   // In feed mode, a suppressed offer or lapsed coverage reports Current without a release.
   if(state.OfferSuppressed||(state.CoverageUntilUtc is {} expired&&expired<=clock.GetUtcNow()))return new UpdateSnapshot(null,UpdateStatus.Current,false,null,null);
  }
  if(head==null)return new UpdateSnapshot(null,UpdateStatus.Unknown,false,null,null);
  var now=clock.GetUtcNow();
  var release=verifier.Verify(head,now,true);
  if(release.ExpiresUtc<=now)return new UpdateSnapshot(release,UpdateStatus.Expired,false,null,null);
  if(!verifier.Newer(release))return new UpdateSnapshot(release,UpdateStatus.Current,false,null,null);
  if(!verifier.Compatible(release))return new UpdateSnapshot(release,UpdateStatus.Incompatible,false,null,null);
  if(state.CoveredDigest!=ManifestVerifier.Digest(head) || state.CoverageUntilUtc is not {} coverageUntil || coverageUntil<=now)return new UpdateSnapshot(release,UpdateStatus.CoverageRequired,false,null,null);
  var final=PackagePath(release);
  if(state.SnoozedPackage==PackageIdentity(release) && state.SnoozedUntilUtc>now)return new UpdateSnapshot(release,UpdateStatus.Snoozed,false,null,null);
  // Ready checks only the file length; Download re-hashes the file before handing it out.
  if(File.Exists(final) && new FileInfo(final).Length==release.Package.SizeBytes)return new UpdateSnapshot(release,UpdateStatus.Ready,true,final,null);
  return new UpdateSnapshot(release,UpdateStatus.Available,true,null,null);
 }
 /// <summary>
 /// Suppressing an offer also discards the recorded coverage.
 /// </summary>
 private void SuppressOffer(){SaveState(ReadState() with{OfferSuppressed=true,CoveredDigest=null,CoverageUntilUtc=null});}
 private static string PackageIdentity(ReleaseManifest release)=>ManifestVerifier.ParseVersion(release.Version).ToString(4)+":"+release.Package.Sha256;
 /// <summary>
 /// Packages are named by hash, so manifests with the same package share one file.
 /// </summary>
 private string PackagePath(ReleaseManifest release)=>Path.Combine(root,"package-"+release.Package.Sha256+".zip");
 /// <summary>
 /// The lock lasts as long as the returned stream stays open. An IOException, such as a sharing
 /// conflict, means busy, while other errors propagate.
 /// </summary>
 private FileStream? TryLock(){try{return new FileStream(Path.Combine(root,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){return null;}}
 /// <summary>
 /// Without a state file, every field takes its default value.
 /// </summary>
 private CacheState ReadState()=>File.Exists(Path.Combine(root,"state.json"))?UpdateWire.Read<CacheState>(ReadBoundedFile(Path.Combine(root,"state.json")),64*1024):new CacheState();
 private byte[]? ReadHead()=>File.Exists(Path.Combine(root,"head.json"))?ReadBoundedFile(Path.Combine(root,"head.json")):null;
 /// <summary>
 /// The size is checked both before and after copying because the file can change in between.
 /// FileShare.Delete lets AtomicWrite replace the file while it is being read.
 /// </summary>
 private static byte[] ReadBoundedFile(string path){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete);if(stream.Length>64*1024)throw new InvalidDataException("size");using var memory=new MemoryStream();stream.CopyTo(memory);if(memory.Length>64*1024)throw new InvalidDataException("size");return memory.ToArray();}
 /// <summary>
 /// Every state change also refreshes the hint. WriteCadHint then reads the state back.
 /// </summary>
 private void SaveState(CacheState state){AtomicWrite(Path.Combine(root,"state.json"),UpdateWire.Write(state));WriteCadHint();}
 /// <summary>
 /// The temp file sits beside the target and is flushed before it replaces the target. If any step
 /// fails, the finally removes the temp file.
 /// </summary>
 private static void AtomicWrite(string path,byte[] bytes){var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// Only these exception types are treated as recoverable by the catch filters. Others, including
 /// cancellation, are not caught by them.
 /// </summary>
 private static bool Expected(Exception error)=>error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or FormatException or CryptographicException or HttpRequestException or ArgumentException;
}
