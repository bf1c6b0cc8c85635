using System.Text.RegularExpressions;

namespace MinoZa.Updates;

public sealed partial class UpdateClient {
 /// <summary>
 /// A package is a candidate when a verified catalog in the cache names it, its bytes match, and
 /// neither head.json's newer release nor the installed release needs it; download leftovers over a
 /// day old are candidates too. Kept and unproven packages are reported as Preserved. Files are
 /// removed only when apply is set, and with approvedNames only the candidates named there.
 /// </summary>
 private CacheCleanupReport PruneCacheCore(string installationDirectory,bool apply,IReadOnlySet<string>? approvedNames){
  using var gate=TryLock();if(gate==null)return new CacheCleanupReport(false,"busy",[],[],[]);
  var cache=CheckedMaintenanceRoot(root);var now=clock.GetUtcNow();
  var needed=new HashSet<string>(StringComparer.Ordinal);var known=new Dictionary<string,ReleasePackage>(StringComparer.Ordinal);
  // Without a readable installed release or current head nothing can be judged unneeded, so nothing
  // is offered.
  ReleaseMetadata installed;
  try{installed=ReleaseMetadataContract.Read(ReadBoundedFile(CheckedMaintenanceRoot(Path.Combine(CheckedMaintenanceRoot(installationDirectory),ReleaseMetadataContract.FileName),true)));}
  catch(Exception error) when(Expected(error)){return new CacheCleanupReport(false,"installed_release",[],[],[]);}
  try{if(ReadHead() is {} head&&verifier.Verify(head,now,true) is var current&&verifier.Newer(current))needed.Add(PackageName(current.Package));}
  catch(Exception error) when(Expected(error)){return new CacheCleanupReport(false,"head",[],[],[]);}
  foreach(var path in Directory.EnumerateFiles(cache,"release-*.json")){
   try{var release=verifier.Verify(ReadBoundedFile(path),now,true);known.TryAdd(PackageName(release.Package),release.Package);
    // Every package of the installed release is kept, whichever catalog names it.
    if(release.ReleaseId==installed.ReleaseId&&ManifestVerifier.ParseVersion(release.Version)==ManifestVerifier.ParseVersion(installed.Version))needed.Add(PackageName(release.Package));}
   catch(Exception error) when(Expected(error)){}}
  var candidates=new List<CacheCleanupItem>();var preserved=new List<string>();
  foreach(var path in Directory.EnumerateFiles(cache)){
   var name=Path.GetFileName(path);
   try{
    if(Regex.IsMatch(name,"\\Apackage-[a-f0-9]{64}\\.zip\\z")){
     if(!needed.Contains(name)&&known.TryGetValue(name,out var package)&&MatchingCacheZip(path,package))candidates.Add(new(name,package.SizeBytes));else preserved.Add(name);}
    // Leftovers of an interrupted download or retention; a day's age keeps a running one apart.
    else if(Regex.IsMatch(name,"\\A(\\.download-[a-f0-9]{32}\\.part|\\.mldd-(retain|original)-[a-f0-9]{32}\\.tmp)\\z")&&now-File.GetLastWriteTimeUtc(path)>TimeSpan.FromDays(1))candidates.Add(new(name,new FileInfo(path).Length));
   }catch(Exception error) when(Expected(error)){preserved.Add(name);}
  }
  var removed=new List<string>();
  if(apply)foreach(var item in candidates.Where(x=>approvedNames==null||approvedNames.Contains(x.Name))){
   try{
    var path=CheckedMaintenanceRoot(Path.Combine(cache,item.Name),true);
    // A package is matched again just before removal; one that changed since the scan stays.
    if(known.TryGetValue(item.Name,out var package)&&!MatchingCacheZip(path,package)){preserved.Add(item.Name);continue;}
    File.Delete(path);removed.Add(item.Name);
   }catch(Exception error) when(Expected(error)){preserved.Add(item.Name);}
  }
  return new CacheCleanupReport(apply,null,candidates,removed,preserved);
 }
 private static string PackageName(ReleasePackage package)=>"package-"+package.Sha256+".zip";
}
