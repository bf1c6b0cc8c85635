/*
 * Finds and removes leftover update artifacts for one installation: superseded staging
 * directories, old backup directories beside the installation folder, and cached packages. Preview
 * and Apply both run Scan under a per-installation named mutex. Scan builds a catalog of signed
 * release manifests from the cache. It then treats a staged or backup tree as a candidate only
 * when every file and directory in it matches an inventory derived from a catalogued manifest.
 * Anything that fails a check is reported as preserved rather than thrown. Apply rescans and
 * deletes only trees that are both still candidates and named in the reviewed report, rechecking
 * every file hash under exclusive locks immediately before removal.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace MinoZa.Updates;

/// <summary>Conservative cleanup orchestration over only exact installer-owned artifacts.</summary>
public sealed class ProductCleanup(ProductSetupSession session)
{
    /// <summary>
    /// Builds a report without changing anything on disk: candidates are the cache's package
    /// candidates followed by the stage and backup trees, the removed list is empty, and preserved
    /// holds every item Scan declined.
    /// </summary>
    public MaintenanceCleanupReport Preview(CancellationToken cancellation = default) => Locked<MaintenanceCleanupReport>(() =>
    {
        var scan = Scan(cancellation); return new(
        [.. scan.Cache.Candidates.Select(x => new MaintenanceCleanupItem("package", x.Name, x.Bytes)),
         .. scan.Trees.Select(x => x.Item)], [], [.. scan.Preserved]);
    });
    /// <summary>
    /// Does not trust the reviewed report's trees; it rescans and deletes the intersection of the
    /// fresh candidates and the reviewed names. A tree that was reviewed but is no longer a
    /// candidate is left alone and appears in neither the removed nor the preserved list.
    /// </summary>
    public MaintenanceCleanupReport Apply(MaintenanceCleanupReport reviewed, CancellationToken cancellation = default) => Locked<MaintenanceCleanupReport>(() =>
    {
        ArgumentNullException.ThrowIfNull(reviewed); var current = Scan(cancellation);
        // Keys are "kind/name", such as "stage/mldd-ready-…" or "backup/…", so an approval cannot
        // carry over to an item of another kind that has the same name.
        var approved = reviewed.Candidates.Select(x => x.Kind + "/" + x.Name).ToHashSet(StringComparer.Ordinal);
        // This is the scan's own preserved list, so Scan's entries and the failures added below
        // end up in one list.
        var removed = new List<string>(); var preserved = current.Preserved;
        // The exclusive cache lock is held for the whole tree-deletion loop. It is released before
        // the package prune below starts.
        using (CacheLock())
        foreach (var tree in current.Trees.Where(x => approved.Contains(x.Item.Kind + "/" + x.Item.Name)))
        {
            cancellation.ThrowIfCancellationRequested();
            // A failure that Expected accepts moves the item to preserved, even when some of its
            // files were already deleted. Cancellation and other exception types propagate out of
            // Apply.
            try { DeleteTree(tree, cancellation); removed.Add(tree.Item.Kind + "/" + tree.Item.Name); }
            catch (Exception e) when (Expected(e)) { preserved.Add(tree.Item.Kind + "/" + tree.Item.Name); }
        }
        // Package removal is delegated to UpdateClient with only the reviewed "package" names. Its
        // removed and preserved names are prefixed with "package/" to match the report's format.
        var cache = Client(current.State).PruneApprovedCache(session.Installation,
            reviewed.Candidates.Where(x => x.Kind == "package").Select(x => x.Name).ToHashSet(StringComparer.Ordinal));
        removed.AddRange(cache.Removed.Select(x => "package/" + x)); preserved.AddRange(cache.Preserved.Select(x => "package/" + x));
        // The returned candidates are the reviewed ones as passed in. Distinct collapses a name
        // that was preserved both during the scan and during the prune.
        return new(reviewed.Candidates, [.. removed], [.. preserved.Distinct()]);
    });
    /// <summary>
    /// Runs the action only if this process can take the installation's named mutex immediately. If
    /// another holder has it, the call fails at once with "installer_busy" instead of waiting.
    /// </summary>
    private T Locked<T>(Func<T> action)
    {
        // Upper-casing before hashing makes installation paths that differ only in letter case map
        // to the same mutex name.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(session.Installation.ToUpperInvariant())));
        using var mutex = new Mutex(false, "Local\\MinoZaInstall-" + key); bool owns;
        // An AbandonedMutexException from WaitOne still grants ownership, so a holder that crashed
        // does not block cleanup forever.
        try { owns = mutex.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
        if (!owns) throw new IOException("installer_busy");
        try { return action(); } finally { mutex.ReleaseMutex(); }
    }
    /// <summary>
    /// Opens or creates "update.lock" with FileShare.None, so while the returned stream is alive,
    /// no other opener in any process can use that lock file.
    /// </summary>
    private FileStream CacheLock() { PackageStager.AssertNoReparseAncestors(session.Cache); return new(Path.Combine(session.Cache, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    /// <summary>
    /// Builds an offline client whose transport and coverage members always throw
    /// InvalidOperationException, so any cache operation that needs the network or entitlement
    /// fails.
    /// </summary>
    private UpdateClient Client(VerifiedInstallationState state) => new(session.Cache, state.Policy, new NoNetwork(), new NoCoverage());
    /// <summary>
    /// A catalogued release: the package zip path, the signed manifest bytes, and the inspection
    /// proof.
    /// </summary>
    private sealed record Source(string Zip, byte[] Signed, ReviewedInstalledPackage.Proof Proof);
    /// <summary>
    /// A deletable tree: its report item, its absolute path, and the exact relative path to hash
    /// inventory that must be present.
    /// </summary>
    private sealed record Tree(MaintenanceCleanupItem Item, string Path, Dictionary<string, string> Files);
    private sealed record ScanResult(VerifiedInstallationState State, List<Tree> Trees, CacheCleanupReport Cache, List<string> Preserved);
    /// <summary>
    /// Collects candidates in three passes. First it builds the release catalog, then it checks
    /// staging directories, then it checks backup directories. Each pass caps its enumeration, at
    /// 512 catalog files and 256 directories per kind. Any one rejected item is recorded as
    /// preserved and does not stop the scan.
    /// </summary>
    private ScanResult Scan(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested(); var state = session.ReadInstalled(cancellation);
        // PruneCache runs here only to obtain the cache report. Its preserved package names are
        // added to the scan's preserved list.
        var cache = Client(state).PruneCache(session.Installation); var preserved = cache.Preserved.Select(x => "package/" + x).ToList();
        if (cache.Blocked is { } blockedCache) preserved.Add("cache/" + blockedCache);
        // The cache lock stays held until Scan returns, covering all catalog, stage and backup
        // reads.
        using var cacheLock = CacheLock();
        var catalog = new Dictionary<string, Source>(StringComparer.Ordinal);
        foreach (var catalogPath in Directory.EnumerateFiles(session.Cache, "release-*.json").Take(512))
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                byte[] signed = ProductSetupSession.ReadBounded(catalogPath);
                // The file name must embed the digest of its own bytes. A renamed or altered
                // catalog file is skipped silently rather than marked as preserved.
                if (Path.GetFileName(catalogPath) != "release-" + ManifestVerifier.Digest(signed) + ".json") continue;
                var release = new ManifestVerifier(state.Policy).Verify(signed, DateTimeOffset.UtcNow, historyOnly: true);
                string zip = Path.Combine(session.Cache, "package-" + release.Package.Sha256 + ".zip");
                var proof = ReviewedInstalledPackage.Inspect(state.Installed.Target, zip, signed, state.Policy, cancellation);
                // The catalog is keyed by the digest of the proof's install manifest, which is the
                // value stages and journals refer to. TryAdd keeps the first entry when two files
                // yield the same key.
                catalog.TryAdd(ManifestVerifier.Digest(proof.Manifest), new(zip, signed, proof));
            }
            catch (Exception e) when (Expected(e)) { preserved.Add("catalog/" + Path.GetFileName(catalogPath)); }
        }
        var candidates = new List<Tree>();
        var recent = new List<(Tree Tree, string ReleaseId, DateTime Write)>();
        if (Directory.Exists(session.Staging))
        {
            PackageStager.AssertNoReparseAncestors(session.Staging);
            foreach (var directory in Directory.EnumerateDirectories(session.Staging).Take(256))
            {
                string id = Path.GetFileName(directory); cancellation.ThrowIfCancellationRequested();
                try
                {
                    // Only names made of "mldd-ready-" followed by exactly 32 lowercase hex
                    // characters are considered. Anything else is preserved as "unknown_stage".
                    if (!Regex.IsMatch(id, "\\Amldd-ready-[a-f0-9]{32}\\z")) throw new IOException("unknown_stage");
                    string releaseId = ManifestVerifier.Digest(ProductSetupSession.ReadBounded(Path.Combine(directory,
                        "Installer", "INSTALL-MANIFEST.json")));
                    if (!catalog.TryGetValue(releaseId, out var source)) throw new IOException("unknown_stage_source");
                    // The staged tree must verify against its catalogued package before it is
                    // inventoried. The verified handle is disposed when this iteration ends.
                    using var staged = VerifiedFileSetupPackage.Create(new(directory, source.Proof.Outer,
                        source.Proof.Outer.Package.Sha256), source.Signed, state.Policy, source.Zip,
                        DesktopHostMode.Recover).LockAndVerify();
                    using var archive = ZipFile.OpenRead(source.Zip);
                    // Directory entries in the zip end in '/' and are excluded, so the allowed set
                    // holds only file paths using the zip's forward-slash names.
                    var expected = archive.Entries.Where(x => !x.FullName.EndsWith('/')).Select(x => x.FullName).ToHashSet(StringComparer.Ordinal);
                    var files = Snapshot(directory, cancellation, expected); CheckDirectories(directory, files, false);
                    // The directory's last write time is recorded so that the newest stage of each
                    // release can be identified below.
                    recent.Add((new(new("stage", id, Size(directory, files)), directory, files), releaseId, Directory.GetLastWriteTimeUtc(directory)));
                }
                catch (Exception e) when (Expected(e)) { preserved.Add("stage/" + id); }
            }
        }
        // For each release id, keeps the path of the most recently written stage. With two stages
        // of release R written 3 and 2 days ago, only the 2-day-old path is referenced.
        var referenced = recent.Select(x => x.ReleaseId).GroupBy(x => x)
            .Select(x => recent.Where(y => y.ReleaseId == x.Key).OrderByDescending(y => y.Write).First().Tree.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in recent)
        {
            // A stage becomes a candidate only if it is not the newest for its release and was
            // last written more than one day ago. Continuing the example, the 3-day-old stage is a
            // candidate and the other is preserved.
            if (!referenced.Contains(item.Tree.Path) && DateTime.UtcNow - item.Write > TimeSpan.FromDays(1)) candidates.Add(item.Tree);
            else preserved.Add("stage/" + item.Tree.Item.Name);
        }
        var backups = new List<(Tree Tree, DateTimeOffset Closed, string Transaction)>();
        // Backups are sibling directories named "<installation folder name>.mldd-backup-<id>".
        string parent = Path.GetDirectoryName(session.Installation)!, prefix = Path.GetFileName(session.Installation) + ".mldd-backup-";
        PackageStager.AssertNoReparseAncestors(parent);
        foreach (var directory in Directory.EnumerateDirectories(parent, prefix + "*").Take(256))
        {
            string name = Path.GetFileName(directory); cancellation.ThrowIfCancellationRequested();
            try
            {
                // The id is the suffix after the prefix. It must be 32 lowercase hex characters
                // and is later required to match both the retention and journal transaction ids.
                string id = name[prefix.Length..];
                if (!Regex.IsMatch(id, "\\A[a-f0-9]{32}\\z")) throw new IOException("unknown_backup");
                byte[] retentionBytes = ProductSetupSession.ReadBounded(Path.Combine(directory, "RETENTION.json"));
                var retention = UpdateWire.Read<JsonElement>(retentionBytes, 65536);
                byte[] journalBytes = ProductSetupSession.ReadBounded(Path.Combine(directory, "journal.json"));
                var journal = UpdateWire.Read<JsonElement>(journalBytes, 65536);
                // Fields only rejects unknown properties. A missing required property instead
                // causes a KeyNotFoundException from GetProperty, which Expected also turns into a
                // preserved entry.
                Fields(retention, "schema", "product", "destination", "transactionId", "state", "closedUtc", "journalSHA256");
                Fields(journal, "schema", "id", "mode", "state", "destination", "manifestSHA256", "licenseSHA256", "entries", "preserveEnrollment");
                var closed = retention.GetProperty("closedUtc").GetDateTimeOffset();
                string backupState = retention.GetProperty("state").GetString() ?? "";
                // Rejects the backup unless the retention and journal agree with this installation
                // and id. The state must be committed or rolled back, closedUtc must be in UTC and
                // at most five minutes in the future, and the retention file must pin the
                // journal's digest.
                if (retention.GetProperty("schema").GetInt32() != 1 || retention.GetProperty("product").GetString() != "minoza-duct-design" ||
                    retention.GetProperty("destination").GetString() != session.Installation || retention.GetProperty("transactionId").GetString() != id ||
                    backupState is not ("committed" or "rolledBack") || closed.Offset != TimeSpan.Zero ||
                    closed > DateTimeOffset.UtcNow.AddMinutes(5) || retention.GetProperty("journalSHA256").GetString() != ManifestVerifier.Digest(journalBytes) ||
                    journal.GetProperty("schema").GetInt32() != 1 || journal.GetProperty("mode").GetString() is not (nameof(InstallMode.Install) or nameof(InstallMode.Update)) ||
                    journal.GetProperty("id").GetString() != id || journal.GetProperty("destination").GetString() != session.Installation ||
                    journal.GetProperty("state").GetString() != backupState ||
                    (journal.GetProperty("licenseSHA256").ValueKind != JsonValueKind.Null &&
                    !Regex.IsMatch(journal.GetProperty("licenseSHA256").GetString() ?? "", "\\A[a-f0-9]{64}\\z"))) throw new IOException("backup_scope");
                string afterRelease = journal.GetProperty("manifestSHA256").GetString() ?? "";
                // The journal's manifest digest must name a catalogued release, because that
                // release's file list defines what the Stage folder must contain.
                if (!catalog.TryGetValue(afterRelease, out var afterSource)) throw new IOException("backup_original_missing");
                // The expected inventory starts with the two metadata files, and the files' own
                // digests are recorded as their expected hashes.
                var files = new Dictionary<string, string>(StringComparer.Ordinal) { ["RETENTION.json"] = ManifestVerifier.Digest(ProductSetupSession.ReadBounded(Path.Combine(directory, "RETENTION.json"))),
                    ["journal.json"] = ManifestVerifier.Digest(journalBytes) };
                // The Stage receipt must belong to this backup's transaction id. Its digest
                // becomes the expected hash of Stage/MLDD-INSTALL.json.
                string afterReceipt = Receipt(Path.Combine(directory, "Stage", "MLDD-INSTALL.json"), afterSource, id);
                var sourceFiles = Files(afterSource);
                foreach (var file in sourceFiles) files.Add("Stage/" + file.Key, file.Value); files.Add("Stage/MLDD-INSTALL.json", afterReceipt);
                var entries = journal.GetProperty("entries").EnumerateArray().ToArray();
                // The journal must list exactly one entry per manifest file plus one for the
                // receipt, with no repeated names.
                if (entries.Length != sourceFiles.Count + 1 || entries.Select(x => x.GetProperty("name").GetString()).Distinct(StringComparer.Ordinal).Count() != entries.Length) throw new IOException("backup_inventory");
                foreach (var entry in entries)
                {
                    Fields(entry, "name", "before", "after"); string relative = entry.GetProperty("name").GetString() ?? "";
                    // Each journal entry's "after" hash must equal the expected Stage hash for
                    // that name. An entry name not present in Stage fails the check.
                    if (!files.TryGetValue("Stage/" + relative, out var actual) || actual != entry.GetProperty("after").GetString()) throw new IOException("backup_after");
                }
                string receipt = Path.Combine(directory, "Before", "MLDD-INSTALL.json");
                // A Before receipt is optional. When present, the release it names supplies the
                // expected Before inventory, and its transaction id is not constrained.
                if (File.Exists(receipt))
                {
                    var before = UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(receipt), 65536);
                    if (!catalog.TryGetValue(before.GetProperty("manifestSHA256").GetString() ?? "", out var source)) throw new IOException("backup_before_source");
                    files.Add("Before/MLDD-INSTALL.json", Receipt(receipt, source, null));
                    foreach (var file in Files(source)) files.Add("Before/" + file.Key, file.Value);
                }
                foreach (var entry in entries)
                {
                    string? relative = entry.GetProperty("name").GetString(), before = entry.GetProperty("before").GetString();
                    // When a file is absent from the Before inventory, the journal's "before" must
                    // be null. When it is present, the two hashes must be equal.
                    if (!files.TryGetValue("Before/" + relative, out var actual) ? before != null : actual != before) throw new IOException("backup_before");
                }
                // Before and Stage are always required as directories in a backup, even when one
                // holds no files.
                CheckDirectories(directory, files, true);
                // Snapshot rejects any unlisted file. Same then catches missing files or hash
                // differences, so the directory must match the inventory exactly.
                if (!Same(files, Snapshot(directory, cancellation, files.Keys.ToHashSet(StringComparer.Ordinal)))) throw new IOException("backup_changed");
                backups.Add((new(new("backup", name, Size(directory, files)), directory, files), closed, id));
            }
            catch (Exception e) when (Expected(e)) { preserved.Add("backup/" + name); }
        }
        // Reads the transaction id of the live installation so that its backup is never selected.
        string current = UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(Path.Combine(session.Installation, "MLDD-INSTALL.json")), 65536).GetProperty("transactionId").GetString()!;
        // Keeps the two most recently closed backups plus the current transaction's backup. For
        // example, with backups closed 10, 9 and 8 days ago, only the 10-day-old one can be
        // deleted.
        var keepBackups = backups.OrderByDescending(x => x.Closed).Take(2).Select(x => x.Transaction).Append(current).ToHashSet(StringComparer.Ordinal);
        foreach (var backup in backups)
        {
            // A backup outside the kept set is deleted only once it has been closed for more than
            // seven days.
            if (!keepBackups.Contains(backup.Transaction) && DateTimeOffset.UtcNow - backup.Closed > TimeSpan.FromDays(7)) candidates.Add(backup.Tree);
            else preserved.Add("backup/" + backup.Tree.Item.Name);
        }
        return new(state, candidates, cache, preserved);
    }

    /// <summary>
    /// Reads the manifest's "files" object into a map from relative path to expected hash string.
    /// </summary>
    private static Dictionary<string, string> Files(Source source)
    {
        return UpdateWire.Read<JsonElement>(source.Proof.Manifest, 65536).GetProperty("files").EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString()!, StringComparer.Ordinal);
    }
    /// <summary>
    /// Validates a receipt against the catalogued release's public metadata and manifest, and
    /// returns the digest of the receipt's exact bytes.
    /// </summary>
    private static string Receipt(string path, Source source, string? expectedId)
    {
        byte[] bytes = ProductSetupSession.ReadBounded(path);
        var receipt = UpdateWire.Read<JsonElement>(bytes, 65536);
        var manifest = UpdateWire.Read<JsonElement>(source.Proof.Manifest, 65536);
        Fields(receipt, "schema", "product", "environment", "release", "pilot", "helper", "target", "manifestSHA256", "transactionId", "distributionReady", "cadRegistration");
        string transaction = receipt.GetProperty("transactionId").GetString() ?? "";
        // Requires CAD registration to be "pending" and distributionReady to be false. When
        // expectedId is null, the transaction id is only checked for format.
        if (receipt.GetProperty("schema").GetInt32() != 1 ||
            receipt.GetProperty("product").GetString() != source.Proof.PublicMetadata.Product ||
            receipt.GetProperty("environment").GetString() != source.Proof.PublicMetadata.Environment ||
            receipt.GetProperty("release").GetInt32() != source.Proof.PublicMetadata.Release ||
            receipt.GetProperty("helper").GetString() != source.Proof.PublicMetadata.HelperVersion ||
            receipt.GetProperty("pilot").GetString() != manifest.GetProperty("pilot").GetString() ||
            receipt.GetProperty("target").GetString() is not ("AutoCADLT" or "GstarCAD") ||
            receipt.GetProperty("manifestSHA256").GetString() != ManifestVerifier.Digest(source.Proof.Manifest) ||
            !Regex.IsMatch(transaction, "\\A[a-f0-9]{32}\\z") ||
            (expectedId != null && transaction != expectedId) || receipt.GetProperty("distributionReady").GetBoolean() ||
            receipt.GetProperty("cadRegistration").GetString() != "pending") throw new IOException("backup_receipt");
        return ManifestVerifier.Digest(bytes);
    }
    /// <summary>
    /// Throws if the value is not a JSON object or carries any property outside the allowed list.
    /// It does not require any listed property to exist.
    /// </summary>
    private static void Fields(JsonElement value, params string[] allowed)
    {
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject()
            .Any(x => !allowed.Contains(x.Name, StringComparer.Ordinal))) throw new IOException("unknown_cleanup_metadata");
    }
    /// <summary>
    /// Returns a map from forward-slash relative path to lowercase hex SHA-256 for every file under
    /// root. It throws on the first file not in allowedFiles, and on reaching more than 10,000
    /// files.
    /// </summary>
    private static Dictionary<string, string> Snapshot(string root, CancellationToken cancellation,
        IReadOnlySet<string> allowedFiles)
    {
        PackageStager.AssertNoReparseAncestors(root);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var stack = new Stack<string>(); stack.Push(root); var leases = new List<IDisposable>();
        try
        {
            // Opens a lease on root and every ancestor up to the volume root before walking. All
            // leases are held until the walk finishes.
            for (string? parent = root; parent != null; parent = Path.GetDirectoryName(parent))
                leases.Add(WindowsPathLease.OpenDirectory(parent));
            while (stack.Count > 0)
            foreach (string entry in Directory.EnumerateFileSystemEntries(stack.Pop()))
            {
                cancellation.ThrowIfCancellationRequested(); PackageStager.AssertNoReparseAncestors(entry);
                // Subdirectories are leased as they are discovered and walked depth-first through
                // the stack.
                if (Directory.Exists(entry)) { leases.Add(WindowsPathLease.OpenDirectory(entry)); stack.Push(entry); continue; }
                string relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
                // Backslashes are converted so that paths compare with the manifest's
                // forward-slash names.
                if (!allowedFiles.Contains(relative)) throw new IOException("unknown_cleanup_file");
                using var file = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.Read);
                result.Add(relative, Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant());
                // The check runs after each insertion, so the 10,001st file aborts the walk.
                if (result.Count > 10000) throw new IOException("cleanup_inventory_limit");
            }
            return result;
        }
        finally { foreach (var lease in leases.AsEnumerable().Reverse()) lease.Dispose(); }
    }
    /// <summary>
    /// Derives the directories a tree may contain: root plus every ancestor of each listed file
    /// that lies strictly inside root. For example, "Stage/bin/a.dll" adds root/Stage/bin and
    /// root/Stage.
    /// </summary>
    private static HashSet<string> ExpectedDirectories(string root, Dictionary<string, string> files, bool backup)
    {
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
        foreach (string relative in files.Keys)
            for (string? parent = Path.GetDirectoryName(Path.Combine(root, relative));
                parent != null && parent.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                parent = Path.GetDirectoryName(parent)) expected.Add(parent);
        // Backups also expect Before and Stage even if no listed file lives under them.
        if (backup) { expected.Add(Path.Combine(root, "Before")); expected.Add(Path.Combine(root, "Stage")); }
        return expected;
    }
    /// <summary>
    /// Walks every subdirectory under root and requires the set found to equal the derived set
    /// exactly, ignoring case. An empty extra directory or a missing expected one both fail.
    /// </summary>
    private static void CheckDirectories(string root, Dictionary<string, string> files, bool backup)
    {
        var expected = ExpectedDirectories(root, files, backup);
        var actual = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
        var pending = new Stack<string>(); pending.Push(root);
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            PackageStager.AssertNoReparseAncestors(current);
            using var lease = WindowsPathLease.OpenDirectory(current);
            foreach (string child in Directory.EnumerateDirectories(current))
            { PackageStager.AssertNoReparseAncestors(child); actual.Add(child); pending.Push(child); }
            // The limit is checked after each directory's children are added, so it can be
            // exceeded by one directory's worth of children before the check throws.
            if (actual.Count > 10000) throw new IOException("cleanup_directory_limit");
        }
        if (!actual.SetEquals(expected)) throw new IOException("unknown_cleanup_directory");
    }
    /// <summary>
    /// The reported size is the sum of the listed files' lengths in bytes.
    /// </summary>
    private static long Size(string root, Dictionary<string, string> files)
        => files.Keys.Sum(x => new FileInfo(Path.Combine(root, x)).Length);
    /// <summary>
    /// True only when both maps have the same keys with equal hash strings.
    /// </summary>
    private static bool Same(Dictionary<string, string> a, Dictionary<string, string> b)
        => a.Count == b.Count && a.All(x => b.TryGetValue(x.Key, out var y) && y == x.Value);
    /// <summary>
    /// Deletes a verified tree file by file and then directory by directory. It holds leases on the
    /// tree and all its ancestors, and rechecks the tree's structure and hashes immediately before
    /// removal.
    /// </summary>
    private static void DeleteTree(Tree tree, CancellationToken cancellation)
    {
        PackageStager.AssertNoReparseAncestors(tree.Path);
        var directories = ExpectedDirectories(tree.Path, tree.Files, tree.Item.Kind == "backup");
        // Adds every ancestor of the tree path and of each expected directory, so that the whole
        // path chain is leased.
        for (string? parent = tree.Path; parent != null; parent = Path.GetDirectoryName(parent)) directories.Add(parent);
        foreach (string directory in directories.ToArray())
            for (string? parent = directory; parent != null; parent = Path.GetDirectoryName(parent)) directories.Add(parent);
        var leases = new List<IDisposable>();
        try
        {
            // Shorter paths are leased first, so each parent is opened before any of its children.
            foreach (string directory in directories.OrderBy(x => x.Length)) leases.Add(WindowsPathLease.OpenDirectory(directory));
            CheckDirectories(tree.Path, tree.Files, tree.Item.Kind == "backup");
            if (!Same(tree.Files, Snapshot(tree.Path, cancellation, tree.Files.Keys.ToHashSet(StringComparer.Ordinal))))
                throw new IOException("cleanup_changed");
            // Opens every file exclusively once before any deletion, so a file held open elsewhere
            // stops the operation before anything is removed.
            foreach (string relative in tree.Files.Keys)
            using (new FileStream(Path.Combine(tree.Path, relative), FileMode.Open, FileAccess.Read, FileShare.None)) { }
            foreach (var file in tree.Files)
            {
                cancellation.ThrowIfCancellationRequested(); string path = Path.Combine(tree.Path, file.Key);
                PackageStager.AssertNoReparseAncestors(path);
                // The hash is checked again under an exclusive open. The delete happens after that
                // stream closes, because the using statement covers only the if.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != file.Value) throw new IOException("cleanup_changed");
                File.Delete(path);
            }
        }
        finally { foreach (var lease in leases.AsEnumerable().Reverse()) lease.Dispose(); }
        // Removes only directories inside the tree, longest path first so children go before
        // parents. The non-recursive delete fails if anything unexpected remains.
        foreach (var directory in directories.Where(x => x.Equals(tree.Path, StringComparison.OrdinalIgnoreCase) ||
            x.StartsWith(tree.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.Length))
        { PackageStager.AssertNoReparseAncestors(directory); Directory.Delete(directory, false); }
    }
    /// <summary>
    /// Defines which failures turn an item into a preserved entry. Other exception types, including
    /// OperationCanceledException, propagate to the caller.
    /// </summary>
    private static bool Expected(Exception e) => e is IOException or InvalidDataException or UnauthorizedAccessException or
        CryptographicException or JsonException or FormatException or KeyNotFoundException or InvalidOperationException;
    /// <summary>
    /// Any network request made by the cleanup client fails with InvalidOperationException.
    /// </summary>
    private sealed class NoNetwork : IUpdateTransport { public Task<Stream> Open(Uri uri, CancellationToken cancellation) => throw new InvalidOperationException("cleanup_has_no_network"); }
    private sealed class NoCoverage : IReleaseCoverage { public Task<ReleaseCoverage> Check(ReleaseManifest release, CancellationToken cancellation) => throw new InvalidOperationException("cleanup_has_no_entitlement_dependency"); }
}
