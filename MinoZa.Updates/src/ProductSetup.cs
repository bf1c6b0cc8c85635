/*
 * Installs, recovers, reads and uninstalls one desktop product for the current user. A session
 * holds three roots: the installation, an update cache and an autoload-choice folder. The
 * constructor keeps the cache outside the installation. A delivery folder is opened by staging its
 * signed archive into a verified package, and that package is required before Install or any
 * recovery executor can run. ReadInstalled and recovery scan the cache's signed release catalogs
 * to find the retained archive that matches what is installed. Uninstall is prepared from original
 * media, then run by a separate executor that holds directory handles and rechecks every managed
 * file before and after the removal script.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace MinoZa.Updates;
public sealed partial class ProductSetupSession{
/// <summary>
/// Supplies the authority policies per host, the build profile that deliveries must match and the
/// binding validator used by ValidateBuild.
/// </summary>
private readonly ProtectedProductRuntime runtime;
public string Installation{get;} public string Cache{get;} public string Choice{get;}
/// <summary>
/// Staging lives under Cache, so the constructor's rule that the cache sits outside the
/// installation also keeps staged files out of it.
/// </summary>
public string Staging=>Path.Combine(Cache,"staging");
public ProductSetupSession(ProtectedProductRuntime runtime,string installation,string cache,string choice){
this.runtime=runtime;Installation=Root(installation);Cache=Root(cache);Choice=Root(choice);
// The separator is appended before the prefix test, so an installation of C:\X\Prod rejects
// C:\X\Prod\Cache but allows the sibling C:\X\Prod2; the comparison ignores case.
if(Cache.Equals(Installation,StringComparison.OrdinalIgnoreCase)||Cache.StartsWith(Installation+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("product_cache_root");}
/// <summary>
/// The three roots are siblings under one product folder in local application data, so this layout
/// always passes the constructor's cache check.
/// </summary>
public static ProductSetupSession ForCurrentUser(ProtectedProductRuntime runtime){var productRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MinoZa","DuctDesign");return new(runtime,Path.Combine(productRoot,"Production"),Path.Combine(productRoot,"Updates"),Path.Combine(productRoot,"AutoloadState"));}
/// <summary>
/// Maps the two public target names to their host authority keys; any other value throws, including
/// the empty string produced when a receipt's target is null.
/// </summary>
public UpdatePolicy Authority(string target)=>runtime.Authority(target switch{"AutoCADLT"=>"AutoCADLT2027","GstarCAD"=>"GstarCAD2025",_=>throw new InvalidDataException("product_target")});
public VerifiedInstallationState ReadInstalled(CancellationToken cancellation=default){
// The receipt is size-capped twice: ReadBounded rejects files outside 1 to 65536 bytes, and the
// parser is given the same bound.
var receipt=UpdateWire.Read<JsonElement>(ReadBounded(Path.Combine(Installation,"MLDD-INSTALL.json")),65536);
string target=receipt.GetProperty("target").GetString()??"", manifestDigest=receipt.GetProperty("manifestSHA256").GetString()??"";
// The manifest digest format is checked before any catalog work, so a malformed receipt fails fast
// with its own error.
if(!ReleaseMetadataContract.Digest(manifestDigest))throw new InvalidDataException("product_receipt_hint");
var release=ReleaseMetadataContract.Read(ReadBounded(Path.Combine(Installation,"MLDD-RELEASE.json"))); var policy=Authority(target);
if(!Directory.Exists(Cache))throw new IOException("retained_package_missing");
// Each catalog is tried in enumeration order, and the first one that passes every check wins.
// Failures of the listed exception types only skip that catalog, while any other exception ends
// the scan.
foreach(var path in Catalogs()){cancellation.ThrowIfCancellationRequested();try{
var signed=ReadBounded(path);
var manifest=new ManifestVerifier(policy).Verify(signed,DateTimeOffset.UtcNow,historyOnly:true);
// A catalog for another release is skipped. The retained archive is found by name from the signed
// package hash, for example package-<hash>.zip in the cache.
if(manifest.Version!=release.Version||manifest.ReleaseId!=release.ReleaseId)continue; var retained=Path.Combine(Cache,$"package-{manifest.Package.Sha256}.zip");
// The archive's reviewed manifest must hash to the digest recorded in the receipt; otherwise the
// next catalog is tried.
if(ManifestVerifier.Digest(ReviewedInstalledPackage.Inspect(target,retained,signed,policy,cancellation).Manifest)!=manifestDigest)continue;
return InstalledStateProvider.Read(Installation,target,Choice,retained,signed,policy,cancellation);
}catch(Exception exception) when(exception is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException or FormatException or JsonException){}}
// Reached when the cache has no catalogs, none matched the installed release, or every candidate
// failed verification.
throw new InvalidDataException("retained_package_missing_or_changed");}
/// <summary>Opens a cryptographically verified package from a complete manifest and archive handoff.</summary>
public async Task<VerifiedFileSetupPackage> OpenDelivery(string delivery,string target,DesktopHostMode mode,CancellationToken cancellation=default){
// Root rejects relative, UNC and volume-root delivery paths before signed.json is read.
var root=Root(delivery);var signed=ReadBounded(Path.Combine(root,"signed.json"));
return await OpenArchive(signed,Path.Combine(root,"protected.zip"),target,mode,cancellation);}
public async Task<VerifiedFileSetupPackage> OpenArchive(byte[] signed,string zip,string target,DesktopHostMode mode,CancellationToken cancellation=default){
 // Only Install or a mode accepted by IsOriginalMode may open a delivery; any other mode is
 // refused before anything is staged.
 if(mode!=DesktopHostMode.Install&&!VerifiedFileSetupPackage.IsOriginalMode(mode))throw new InvalidDataException("product_delivery_mode");
// The with expression copies the policy with installed version and sequence set to zero, so
// staging does not judge the delivery against the current install.
var policy=Authority(target)with{InstalledVersion=new(0,0,0),InstalledSequence=0};
PackageStager.AssertNoReparseAncestors(Path.GetFullPath(zip));
StagedPackage staged=VerifiedFileSetupPackage.IsOriginalMode(mode)
 ?await PackageStager.StageForRecovery(signed,policy,zip,Staging,cancellation)
 :await PackageStager.Stage(signed,policy,zip,Staging,cancellation);
var verified=VerifiedFileSetupPackage.Create(staged,signed,policy,zip,mode);
// A validly signed package is still rejected unless both its build id and its version equal the
// running profile.
if(verified.Metadata.BuildId!=runtime.Profile.BuildId||verified.Metadata.Version!=runtime.Profile.Version)throw new InvalidDataException("product_delivery_build");
// The binding check runs last, on the staged directory that has already passed the signature and
// build checks.
ValidateBuild(verified);return verified;}

/// <summary>Reads the package's signed integrity declaration, then calls the runtime's binding validator.</summary>
internal void ValidateBuild(VerifiedFileSetupPackage package){
 // The package lease stays held while the declaration is read. The signed payload is
 // base64-decoded and parsed again under a 64 KiB bound before the runtime validates it.
 using var _=package.LockAndVerify();var payload=Convert.FromBase64String(UpdateWire.Read<SignedManifest>(ReadBounded(Path.Combine(package.Directory,"Installer","Payload","MLDD-INTEGRITY.json")),64*1024).Payload);runtime.ValidateBinding(UpdateWire.Read<StartupIntegrityDeclaration>(payload,64*1024));}
internal bool IsOriginalBuild(ReleaseManifest release)=>release.Version==runtime.Profile.Version;
/// <summary>
/// Convenience overload: each recovery path opens the given delivery folder in Recover mode for
/// whatever target it resolves.
/// </summary>
public Task<DesktopMaintenanceFlow> OpenRecovery(string delivery,CancellationToken cancellation=default,ICommonSetupProcessRunner? runner=null,IFileSetupProcessRunner? initialRunner=null)=>
 OpenRecovery((target,token)=>OpenDelivery(delivery,target,DesktopHostMode.Recover,token),cancellation,runner,initialRunner);
public async Task<DesktopMaintenanceFlow> OpenRecovery(Func<string,CancellationToken,Task<VerifiedFileSetupPackage>> openDelivery,CancellationToken cancellation=default,ICommonSetupProcessRunner? runner=null,IFileSetupProcessRunner? initialRunner=null){
 // With no pending marker (as a file or a directory), no operation was interrupted. The flow
 // repairs registration for the target named in the live receipt, using the delivery as proof.
 var pending=Installation+".mldd-pending";if(!Directory.Exists(pending)&&!File.Exists(pending)){
  var priorTarget=UpdateWire.Read<JsonElement>(ReadBounded(Path.Combine(Installation,"MLDD-INSTALL.json")),64*1024).GetProperty("target").GetString()??"";
  var precommit=await openDelivery(priorTarget,cancellation);
  var installed=InstalledReleaseMetadata.Read(Installation,precommit.ReviewedManifest,precommit.ManifestSha256,priorTarget,cancellation);
  // Decides the autoload setting for the repair from the stored choice and the installed release.
  bool autoload=SignedRegistrationRepair.PendingChoice(installed,Choice,cancellation);
  return new(MaintenanceSettings.FromInstallation(installed,autoload),new SignedRegistrationRepair(precommit,installed,Choice,Cache,autoload,runner));}
 // A pending directory must hold a journal; its mode separates an interrupted first install from
 // an interrupted update.
 var journal=UpdateWire.Read<JsonElement>(ReadBounded(Path.Combine(pending,"journal.json")),65536);
 if(journal.GetProperty("mode").GetString()=="Install"){
  // An interrupted first install has no complete prior archive to recover. Prove the declared instance from
  // protected original media, then let the verified initial setup perform the remediation.
  var hint=InitialRecoveryReceipt.TargetHint(Installation);
  // The target comes from a receipt hint, because an interrupted first install may have no live
  // receipt to read.
  var original=await openDelivery(hint,cancellation);
  return DesktopMaintenanceFlow.ForInitialRecovery(original,hint,new InitialRecovery(this,original,hint,initialRunner));
 }
 // Prefers the receipt saved under the pending Before folder and falls back to the live one, so
 // the target is the one in force before the interrupted change.
 var previous=Path.Combine(Installation+".mldd-pending","Before","MLDD-INSTALL.json");if(!File.Exists(previous))previous=Path.Combine(Installation,"MLDD-INSTALL.json");
 var target=UpdateWire.Read<JsonElement>(ReadBounded(previous),65536).GetProperty("target").GetString()??""; var package=await openDelivery(target,cancellation);
 // Unlike ReadInstalled, catalogs are not filtered by release version here; the first catalog for
 // which RecoveryInstalledContext.Read succeeds is used.
 foreach(var path in Catalogs()){try{
  var signed=ReadBounded(path);
  var release=new ManifestVerifier(Authority(target)).Verify(signed,DateTimeOffset.UtcNow,true);
  var cached=Path.Combine(Cache,"package-"+release.Package.Sha256+".zip");
  var context=RecoveryInstalledContext.Read(Installation,target,cached,signed,Authority(target),package,cancellation);
  return new DesktopMaintenanceFlow(MaintenanceSettings.FromInstallation(context,false),new SignedCommonSetupExecutor(package,context,Choice,runner));}
 catch(Exception exception) when(exception is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException or FormatException or JsonException){}} throw new InvalidDataException("recovery_signed_pair_missing");}
/// <summary>
/// The reparse check runs as soon as the method is called, because the method itself does not
/// yield; only the file listing is lazy.
/// </summary>
private IEnumerable<string> Catalogs(){PackageStager.AssertNoReparseAncestors(Cache);return Directory.EnumerateFiles(Cache,"release-*.json");}

/// <summary>
/// Carries out recovery of an interrupted first install by running the verified initial setup again
/// into the session's roots.
/// </summary>
private sealed class InitialRecovery(ProductSetupSession session,VerifiedFileSetupPackage package,string target,IFileSetupProcessRunner? runner) : IReviewedMaintenanceExecutor{
 public async Task<MaintenanceResult> Execute(MaintenancePlan plan,CancellationToken cancellation){
  // The plan must be a recovery for this same target and this package's manifest digest, so a plan
  // reviewed for another package cannot reach the setup run.
  if(plan.Mode!=DesktopHostMode.Recover||plan.Target!=target||plan.ReviewedInstalledManifestSha256!=package.ManifestSha256)
   throw new InvalidDataException("initial_recovery_plan");
  var result=await new SignedInitialFileSetup(package,runner).Execute(session.Installation,target,session.Cache,null,cancellation);
  return new(plan.Mode,target,null,result.Completed,result.BinaryState,"not-applied",false);}
}
public async Task<string> Install(VerifiedFileSetupPackage package,string target,bool enabled,ICommonSetupProcessRunner? runner=null,Func<string,long>? availableSpace=null,CancellationToken cancellation=default){
 if(package.Mode!=DesktopHostMode.Install)throw new InvalidDataException("product_initial_mode");
// If a receipt already exists, it must agree with this package before the script runs; a mismatch
// throws and nothing is executed.
using var _=package.LockAndVerify();if(File.Exists(Path.Combine(Installation,"MLDD-INSTALL.json")))InstalledReleaseMetadata.Read(Installation,package.ReviewedManifest,package.ManifestSha256,target,cancellation);
 var run=await(runner??new WindowsCommonSetupProcessRunner()).Run(Path.Combine(package.Directory,"Install-Code.ps1"),DesktopHostMode.Install,target,enabled,cancellation);
MaintenanceFailure.ThrowIfFailed(run,"installation_failed");
// Exactly one output line may carry the combined result; zero or several lines fail. The slice
// offset 21 is the length of that prefix including the equals sign.
var result=run.Output.Split('\n').Select(line=>line.Trim()).Where(line=>line.StartsWith("MLDD_COMBINED_RESULT=",StringComparison.Ordinal)).ToArray();if(result.Length!=1)throw new InvalidDataException("installation_result");
var native=UpdateWire.Read<JsonElement>(Encoding.UTF8.GetBytes(result[0][21..]),65536);
var nativeMode=native.GetProperty("mode").GetString();var binaryState=native.GetProperty("binaryState").GetString();
// Accepts only schema 1 for the same target and manifest digest, paired as Install with committed
// or Update with current; any other pairing is refused.
if(native.GetProperty("schema").GetInt32()!=1||native.GetProperty("target").GetString()!=target||native.GetProperty("manifestSHA256").GetString()!=package.ManifestSha256
 ||!(nativeMode=="Install"&&binaryState=="committed"||nativeMode=="Update"&&binaryState=="current"))throw new InvalidDataException("installation_result");
// The installed metadata is read again after the script, so the package is retained only when the
// new installation matches it.
var installed=InstalledReleaseMetadata.Read(Installation,package.ReviewedManifest,package.ManifestSha256,target,cancellation);
// Retain the protected package only after the received archive, its identity, and then installed identity all agree.
package.RetainInitial(Installation,target,Cache,availableSpace,cancellation);
// Success needs a registered or disabled state, and both the script's reported autoload flag and
// the stored choice must equal the requested value. Otherwise it throws after the package has
// already been retained.
var registrationState=native.GetProperty("registrationState").GetString();
if((registrationState is "registered" or "disabled")
 &&native.GetProperty("autoLoadEnabled").GetBoolean()==enabled
 &&InstalledStateProvider.ReadChoice(installed,Choice,cancellation)==enabled)return run.Output;
throw new InvalidDataException("registration_pending");}
/// <summary>
/// Length is read from the open stream before copying, so empty files and files over 65536 bytes
/// throw before any content is buffered.
/// </summary>
public static byte[] ReadBounded(string path){PackageStager.AssertNoReparseAncestors(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
if(stream.Length is<1 or>65536)throw new InvalidDataException("product_metadata_size");using var bounded=new MemoryStream();stream.CopyTo(bounded);return bounded.ToArray();}
/// <summary>
/// Trailing separators are trimmed first, so C:\ becomes C: and is rejected as a volume root. The
/// length floor of 4 lets C:\A through. The nearest existing ancestor is then checked for reparse
/// points.
/// </summary>
static string Root(string path){if(!Path.IsPathFullyQualified(path))throw new IOException("product_root");var full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);if(full.StartsWith(@"\\",StringComparison.Ordinal)||full==Path.GetPathRoot(full)||full.Length<4)throw new IOException("product_root");var existing=full;while(existing!=null&&!File.Exists(existing)&&!Directory.Exists(existing))existing=Path.GetDirectoryName(existing);if(existing==null)throw new IOException("product_root");PackageStager.AssertNoReparseAncestors(existing);return full;}
}
public static class ProductUninstall{
/// <summary>
/// Reserved for the removal record; ReadState rejects any reviewed manifest that also lists this
/// name as a managed file.
/// </summary>
public const string Marker="MLDD-UNINSTALL.json";
public static async Task<ProductUpdateSelection> Prepare(ProductSetupSession session,CancellationToken cancellation=default,Func<string,CancellationToken,Task<VerifiedFileSetupPackage>>? originalMedia=null){
 // Uninstall trust comes only from protected original media.
 var package=await ProductOriginalMaintenance.Resolve(session,DesktopHostMode.Uninstall,originalMedia,cancellation);
 var installed=ReadState(session.Installation,ProductOriginalMaintenance.TargetHint(session),package,cancellation);
 return ProductOriginalMaintenance.Selection(session,package,installed,false);}
internal static VerifiedInstalledRelease ReadState(string root,string target,VerifiedFileSetupPackage package,CancellationToken cancellation=default){
if(package.Mode!=DesktopHostMode.Uninstall||!Path.IsPathFullyQualified(root))throw new InvalidDataException("uninstall_context");
root=Path.GetFullPath(root);PackageStager.AssertNoReparseAncestors(root);
// An outstanding pending or repair sibling, whether a file or a directory, blocks uninstall until
// that operation is resolved.
if(File.Exists(root+".mldd-pending")||Directory.Exists(root+".mldd-pending")||File.Exists(root+".mldd-repair")||Directory.Exists(root+".mldd-repair"))throw new IOException("pending_installation");
// Without a removal record, the installation is checked as an ordinary install against the
// reviewed manifest.
var markerPath=Path.Combine(root,Marker);if(!File.Exists(markerPath))return InstalledReleaseMetadata.Read(root,package.ReviewedManifest,package.ManifestSha256,target,cancellation);
var marker=UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(markerPath),65536);
// A removal record must match the product, schema 1, this manifest and target, be in the removing
// or complete state, and hold a well-formed receipt digest.
if(marker.GetProperty("schema").GetInt32()!=1||marker.GetProperty("product").GetString()!="minoza-duct-design"||marker.GetProperty("manifestSHA256").GetString()!=package.ManifestSha256||marker.GetProperty("target").GetString()!=target||marker.GetProperty("state").GetString() is not("removing" or "complete")||!ReleaseMetadataContract.Digest(marker.GetProperty("receiptSHA256").GetString()))throw new InvalidDataException("uninstall_record");
// The receipt is compared only while it still exists, so a removal that has already deleted the
// receipt can still be resumed.
var installReceipt=Path.Combine(root,"MLDD-INSTALL.json");if(File.Exists(installReceipt)&&ManifestVerifier.Digest(ProductSetupSession.ReadBounded(installReceipt))!=marker.GetProperty("receiptSHA256").GetString())throw new InvalidDataException("uninstall_receipt");
var reviewed=UpdateWire.Read<JsonElement>(package.ReviewedManifest,65536);
// Each managed file that is still present must be a regular non-reparse file whose lowercase hex
// SHA-256 equals the manifest entry; files already deleted are skipped.
foreach(var entry in reviewed.GetProperty("files").EnumerateObject()){cancellation.ThrowIfCancellationRequested();ReleaseMetadataContract.ManagedName(entry.Name);
 if(entry.Name==Marker)throw new InvalidDataException("uninstall_reserved_name");
 var path=Path.Combine(root,entry.Name);FileAttributes attributes;
 try{attributes=File.GetAttributes(path);}catch(FileNotFoundException){continue;}
 if((attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new IOException("uninstall_path_conflict");PackageStager.AssertNoReparseAncestors(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
 if(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()!=entry.Value.GetString())throw new InvalidDataException("uninstall_file_changed");}
// The same target-to-host mapping as Authority; the package metadata must also list that host.
var release=package.Metadata;var host=target switch{"AutoCADLT"=>"AutoCADLT2027","GstarCAD"=>"GstarCAD2025",_=>throw new InvalidDataException("uninstall_target")};
if(!release.Hosts.Contains(host))throw new InvalidDataException("uninstall_target");
return new(root,UpdateWire.Write(release),package.ReviewedManifest,target,host,package.ManifestSha256);
}
/// <summary>
/// True when the current process image is the installed desktop file, compared as full paths
/// ignoring case.
/// </summary>
public static bool IsInstalledHost(ProductUpdateSelection selection)=>Path.GetFullPath(Environment.ProcessPath??"").Equals(Path.Combine(selection.State.Installed.InstallationDirectory,selection.State.Installed.Metadata.DesktopFile),StringComparison.OrdinalIgnoreCase);
public static IReviewedMaintenanceExecutor ExternalExecutor(ProductUpdateSelection selection,ICommonSetupProcessRunner? runner=null)=>new Removal(selection,runner);
private sealed class Removal(ProductUpdateSelection selection,ICommonSetupProcessRunner? runner):IReviewedMaintenanceExecutor{
public async Task<MaintenanceResult> Execute(MaintenancePlan plan,CancellationToken cancellation){
 // The plan must be an uninstall for the installed target and this manifest with autoload off;
 // anything else is refused before any handle is taken.
 var installed=selection.State.Installed;var package=selection.Package;if(plan.Mode!=DesktopHostMode.Uninstall||plan.Target!=installed.Target||plan.ReviewedInstalledManifestSha256!=package.ManifestSha256||plan.AutoLoadEnabled)throw new InvalidDataException("uninstall_plan");
 // A host running from the installation cannot remove itself; otherwise its image must match the reviewed manifest.
 if(runner==null){var hostPath=Path.GetFullPath(Environment.ProcessPath??"");
  // Only checked when no runner is injected. A host whose image lies inside the installation is
  // refused, and otherwise its hash must match the manifest entry for the desktop file.
  if(hostPath.StartsWith(installed.InstallationDirectory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("uninstall_detach_required");
  PackageStager.AssertNoReparseAncestors(hostPath);
  using var hostImage=new FileStream(hostPath,FileMode.Open,FileAccess.Read,FileShare.Read);
  var hostFiles=UpdateWire.Read<JsonElement>(package.ReviewedManifest,65536).GetProperty("files");
  var hostActual=Convert.ToHexString(SHA256.HashData(hostImage)).ToLowerInvariant();
  if(hostActual!=hostFiles.GetProperty(installed.Metadata.DesktopFile).GetString())throw new InvalidDataException("uninstall_host_image");}
 // The package lease and the directory handles stay held through the final reread, the script run
 // and the post-checks.
 using var lease=package.LockAndVerify();var directoryHandles=new List<IDisposable>();
 try{
  // Every directory from the volume root down to the installation is held before the reread so rename/delete cannot
  // happen during the final proof.
  foreach(var ancestor in DescendingDirectories(installed.InstallationDirectory))directoryHandles.Add(WindowsPathLease.OpenDirectory(ancestor));
  // Repeats the full ReadState proof under the held handles, so the files removed are the ones
  // just verified.
  ReadState(installed.InstallationDirectory,installed.Target,package,cancellation);
  // Uninstall has no user-chosen autoload selection.
  var completed=await(runner??new WindowsCommonSetupProcessRunner()).Run(Path.Combine(package.Directory,"Install-Code.ps1"),DesktopHostMode.Uninstall,plan.Target,false,cancellation);
  // Output over 65536 characters is treated as incomplete, just as a failed run is.
  MaintenanceFailure.ThrowIfFailed(completed,"uninstall_incomplete");if(completed.Output.Length>65536)throw new IOException("uninstall_incomplete");
  // Exactly one uninstall result line is allowed; the offset 22 is the length of its prefix
  // including the equals sign.
  var results=completed.Output.Split('\n').Select(x=>x.Trim()).Where(x=>x.StartsWith("MLDD_UNINSTALL_RESULT=",StringComparison.Ordinal)).ToArray();if(results.Length!=1)throw new InvalidDataException("uninstall_result");
  // Requires a complete state, disabled registration, preserved personal data and an unreleased
  // license, all tied to the plan's target and this manifest.
  var result=UpdateWire.Read<JsonElement>(Encoding.UTF8.GetBytes(results[0][22..]),65536);if(result.GetProperty("schema").GetInt32()!=1||result.GetProperty("target").GetString()!=plan.Target||result.GetProperty("manifestSHA256").GetString()!=package.ManifestSha256||result.GetProperty("state").GetString()!="complete"||result.GetProperty("registrationState").GetString()!="disabled"||!result.GetProperty("personalDataPreserved").GetBoolean()||result.GetProperty("licenseReleased").GetBoolean())throw new InvalidDataException("uninstall_result");
  var reviewedFiles=UpdateWire.Read<JsonElement>(package.ReviewedManifest,65536).GetProperty("files");
  // Any reviewed file or the install receipt still on disk means the removal did not finish,
  // whatever the script reported.
  foreach(var item in reviewedFiles.EnumerateObject())if(File.Exists(Path.Combine(installed.InstallationDirectory,item.Name)))throw new IOException("uninstall_incomplete");
  if(File.Exists(Path.Combine(installed.InstallationDirectory,"MLDD-INSTALL.json")))throw new IOException("uninstall_incomplete");
  return new MaintenanceResult(plan.Mode,plan.Target,false,true,"removed","disabled",false);
 }finally{foreach(var handle in directoryHandles.AsEnumerable().Reverse())handle.Dispose();}
}
/// <summary>
/// Yields from the volume root down to the leaf, for example C:\, C:\A, C:\A\B; the caller disposes
/// the handles in reverse, leaf first.
/// </summary>
private static IEnumerable<string> DescendingDirectories(string leaf){var ancestors=new Stack<string>();for(var current=leaf;current!=null;current=Path.GetDirectoryName(current))ancestors.Push(current);while(ancestors.Count>0)yield return ancestors.Pop();
}}}
