using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MinoZa.Updates;

/// <summary>
/// Hands an update, uninstall or repair from the installed desktop host (the parent), which cannot
/// replace or remove the files it runs from, to the staged copy of the desktop program (the child).
/// The two exchange three files in "&lt;stage directory&gt;.handoff" beside the stage in the staging
/// root: the parent writes request.json and starts the child's image from the stage with
/// "--staged-update|--staged-uninstall|--staged-repair &lt;stage directory&gt;"; the child rebuilds
/// the selection from the request's catalog, archive and stage and writes ready.json; the parent
/// compares it with its plan and answers decision.json, whose Binding is that ready message; the
/// child checks the binding, opens the parent as its VerifiedInstalledHostExit and accepts by
/// deleting decision.json. The parent then reports HandoffReady and the host exits 71, the exit
/// code that the child's DetachedFileSetupExecutor requires before its setup runs.
/// </summary>
public static class ProductUpdateHandoff
{
    const int Schema = 1, AcceptedExitCode = 71;
    const string RequestFile = "request.json", ReadyFile = "ready.json", DecisionFile = "decision.json", Continue = "continue";
    /// <summary>
    /// Each wait of either side, and the child's wait for the parent's exit, lasts at most two
    /// minutes, the longest that VerifiedInstalledHostExit.Wait accepts.
    /// </summary>
    static readonly TimeSpan Limit = TimeSpan.FromMinutes(2), Poll = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// The staged copy's side of a handoff: the language the parent passed and the flow whose
    /// executor waits for the parent's exit. Dispose releases the parent's process and image.
    /// </summary>
    public sealed class Acceptance : IDisposable
    {
        readonly VerifiedInstalledHostExit host;
        internal Acceptance(string language, DesktopMaintenanceFlow flow, VerifiedInstalledHostExit host) { Language = language; Flow = flow; this.host = host; }
        public string Language { get; }
        public DesktopMaintenanceFlow Flow { get; }
        public void Dispose() => host.Dispose();
    }

    /// <summary>
    /// The selection for the update that the cached head catalog offers, or null when it is not
    /// newer, not compatible, expired, not downloaded or not covered. A covered, downloaded update
    /// is staged and verified as an Update package.
    /// </summary>
    public static async Task<ProductUpdateSelection?> Prepare(ProductSetupSession session, IReleaseCoverage coverage, CancellationToken cancellation = default)
    {
        var state = session.ReadInstalled(cancellation);
        if (!File.Exists(session.StatePath)) return null;
        var signed = ProductSetupSession.ReadBounded(session.StatePath); var verifier = new ManifestVerifier(state.Policy);
        // Lifetime is checked here rather than by Verify, so an expired offer is nothing to hand off.
        var release = verifier.Verify(signed, DateTimeOffset.UtcNow, historyOnly: true);
        if (release.ExpiresUtc <= DateTimeOffset.UtcNow || !verifier.Newer(release) || !verifier.Compatible(release) || release.LicensedRelease != state.Policy.InstalledLicensedRelease) return null;
        // UpdateClient.Download leaves the package beside the catalog copy that it wrote before the head.
        string catalog = "release-" + ManifestVerifier.Digest(signed) + ".json", archive = "package-" + release.Package.Sha256 + ".zip", zip = Path.Combine(session.Cache, archive);
        if (!File.Exists(zip)) return null;
        // Coverage is asked only for an update that is ready to stage, and must not have lapsed.
        var covered = await coverage.Check(release, cancellation);
        if (!covered.Allowed || covered.ExpiresUtc <= DateTimeOffset.UtcNow) return null;
        // The child reopens the digest-named copy, so it must hold exactly the head's bytes.
        var copy = Path.Combine(session.Cache, catalog);
        if (!File.Exists(copy) || !ProductSetupSession.ReadBounded(copy).AsSpan().SequenceEqual(signed)) throw new InvalidDataException("handoff_catalog");
        var staged = await PackageStager.Stage(signed, state.Policy, zip, session.Staging, cancellation);
        return new(state, VerifiedFileSetupPackage.Create(staged, signed, state.Policy, zip, DesktopHostMode.Update), catalog, archive, Path.GetFileName(staged.Directory));
    }

    /// <summary>The installed host's executor: it hands the plan to the staged copy and reports HandoffReady once the copy accepts.</summary>
    public static IReviewedMaintenanceExecutor ParentExecutor(ProductUpdateSelection selection, string language) => new Parent(selection, language);

    private sealed class Parent(ProductUpdateSelection selection, string language) : IReviewedMaintenanceExecutor
    {
        public async Task<MaintenanceResult> Execute(MaintenancePlan plan, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            var installed = selection.State.Installed; var package = selection.Package;
            // The plan must be the selection's job on the installed release it was reviewed against.
            if (plan.Mode != package.Mode || plan.Mode is not (DesktopHostMode.Update or DesktopHostMode.Uninstall or DesktopHostMode.Repair) || plan.Target != installed.Target || plan.ReviewedInstalledManifestSha256 != installed.ManifestSha256) throw new InvalidDataException("handoff_plan");
            // Only the installed host hands off: the child waits for exactly this process to exit.
            if (!ProductUninstall.IsInstalledHost(selection)) throw new InvalidDataException("handoff_parent");
            // The staged files stay verified and unwritable until the child has accepted.
            using var lease = package.LockAndVerify();
            string stage = package.Directory, channel = stage + ".handoff", image = package.DesktopImage, decision = Path.Combine(channel, DecisionFile);
            // A channel left by an earlier attempt is replaced, so every message is this attempt's.
            if (Directory.Exists(channel)) { PackageStager.AssertNoReparseAncestors(channel); Directory.Delete(channel, true); }
            Directory.CreateDirectory(channel); PackageStager.AssertNoReparseAncestors(channel);
            Process? child = null; var accepted = false;
            try
            {
                // Only the exact string "el" selects Greek, as MaintenanceMessages reads it.
                using (var current = Process.GetCurrentProcess())
                    Write(Path.Combine(channel, RequestFile), new ProductHandoffRequest(Schema, current.StartTime.ToUniversalTime().Ticks, selection.CatalogName, selection.ArchiveName, selection.StageName, language == "el" ? "el" : "en"));
                var start = new ProcessStartInfo(image) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(image)! };
                start.ArgumentList.Add(plan.Mode switch { DesktopHostMode.Update => "--staged-update", DesktopHostMode.Uninstall => "--staged-uninstall", _ => "--staged-repair" });
                start.ArgumentList.Add(stage);
                child = Process.Start(start) ?? throw new IOException("handoff_start");
                var readyPath = Path.Combine(channel, ReadyFile);
                await Until(() => File.Exists(readyPath), child, cancellation);
                var ready = UpdateWire.Read<ProductHandoffReady>(ProductSetupSession.ReadBounded(readyPath), 65_536);
                // The child must have proven the same installed release, package, target and choice.
                if (ready != new ProductHandoffReady(Schema, installed.ManifestSha256, package.ManifestSha256, plan.Target, plan.AutoLoadEnabled)) throw new InvalidDataException("handoff_ready");
                Write(decision, new ProductHandoffDecision(Schema, Continue, ready));
                await Until(() => !File.Exists(decision), child, cancellation);
                accepted = true;
                return new(plan.Mode, plan.Target, plan.AutoLoadEnabled, false, null, null, true);
            }
            finally
            {
                // A child that has not accepted has changed nothing, so it is ended with this attempt.
                if (!accepted && child is not null) try { if (!child.HasExited) { child.Kill(); child.WaitForExit(); } } catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
                child?.Dispose();
                try { Directory.Delete(channel, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// The staged copy's side: binds the parent's request to the stage it runs from, reports ready,
    /// checks the parent's decision, and accepts once it holds the parent as its verified host.
    /// </summary>
    public static async Task<Acceptance> Accept(string stageDirectory, ProductSetupSession session, DesktopHostMode mode, CancellationToken cancellation = default)
    {
        if (mode is not (DesktopHostMode.Update or DesktopHostMode.Uninstall or DesktopHostMode.Repair) || !Path.IsPathFullyQualified(stageDirectory)) throw new InvalidDataException("handoff_mode");
        // The stage must be one that PackageStager made in this session's staging root.
        var stage = Path.GetFullPath(stageDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); var name = Path.GetFileName(stage);
        if (!string.Equals(Path.GetDirectoryName(stage), session.Staging, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(name, "\\Amldd-ready-[a-f0-9]{32}\\z")) throw new InvalidDataException("handoff_stage");
        string channel = stage + ".handoff", decisionPath = Path.Combine(channel, DecisionFile);
        var request = UpdateWire.Read<ProductHandoffRequest>(ProductSetupSession.ReadBounded(Path.Combine(channel, RequestFile)), 65_536);
        // The request must name this stage and a digest-named catalog of the cache.
        if (request.Schema != Schema || request.ParentStartTicks <= 0 || request.Stage != name || request.Language is not ("en" or "el") || !Regex.IsMatch(request.Catalog, "\\Arelease-[a-f0-9]{64}\\.json\\z")) throw new InvalidDataException("handoff_request");
        var signed = ProductSetupSession.ReadBounded(Path.Combine(session.Cache, request.Catalog));
        // An update is proven against the installed state; uninstall and repair against the
        // authority of the installed target, as their Prepare does.
        var state = mode == DesktopHostMode.Update ? session.ReadInstalled(cancellation) : null;
        var target = state?.Installed.Target ?? ProductOriginalMaintenance.TargetHint(session);
        var policy = state?.Policy ?? session.Authority(target);
        var release = new ManifestVerifier(policy).Verify(signed, DateTimeOffset.UtcNow, VerifiedFileSetupPackage.IsOriginalMode(mode));
        if (request.Catalog != "release-" + ManifestVerifier.Digest(signed) + ".json" || request.Archive != "package-" + release.Package.Sha256 + ".zip") throw new InvalidDataException("handoff_request");
        var package = VerifiedFileSetupPackage.Create(new StagedPackage(stage, release, release.Package.Sha256), signed, policy, Path.Combine(session.Cache, request.Archive), mode);
        // The staged copy runs from this package, so the package must be this program's own build.
        session.ValidateBuild(package);
        var installed = state?.Installed ?? (mode == DesktopHostMode.Repair ? ProductRepair.ReadState(session.Installation, target, package, cancellation) : ProductUninstall.ReadState(session.Installation, target, package, cancellation));
        var autoLoad = state?.AutoLoadEnabled ?? false;
        var ready = new ProductHandoffReady(Schema, installed.ManifestSha256, package.ManifestSha256, installed.Target, autoLoad);
        Write(Path.Combine(channel, ReadyFile), ready);
        await Until(() => File.Exists(decisionPath), null, cancellation);
        var decision = UpdateWire.Read<ProductHandoffDecision>(ProductSetupSession.ReadBounded(decisionPath), 65_536);
        if (decision.Schema != Schema || decision.Action != Continue || decision.Binding != ready) throw new InvalidDataException("handoff_binding");
        // The parent is still waiting for the acceptance, so it is opened before it can exit.
        var host = OpenParent(installed, request.ParentStartTicks);
        try
        {
            var selection = new ProductUpdateSelection(new(installed, autoLoad, policy), package, request.Catalog, request.Archive, request.Stage);
            var executor = mode switch
            {
                DesktopHostMode.Update => DetachedFileSetupExecutor.ForCommonSetup(package, installed, host, Limit, session.Choice, null, AcceptedExitCode),
                DesktopHostMode.Uninstall => DetachedFileSetupExecutor.ForUninstall(selection, host, Limit, null, AcceptedExitCode),
                _ => DetachedFileSetupExecutor.ForRepair(selection, host, Limit, null, AcceptedExitCode),
            };
            var flow = new DesktopMaintenanceFlow(MaintenanceSettings.FromInstallation(installed, autoLoad), executor);
            File.Delete(decisionPath);
            return new(request.Language, flow, host);
        }
        catch { host.Dispose(); throw; }
    }

    /// <summary>
    /// The request names the parent by its start time; the process list gives the id of the one
    /// installed host started then, which VerifiedInstalledHostExit then proves by image and hash.
    /// </summary>
    static VerifiedInstalledHostExit OpenParent(VerifiedInstalledRelease installed, long startTicks)
    {
        var candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(installed.Metadata.DesktopFile));
        try
        {
            bool StartedThen(Process process) { try { return process.Id != Environment.ProcessId && process.StartTime.ToUniversalTime().Ticks == startTicks; } catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException) { return false; } }
            var parents = candidates.Where(StartedThen).Select(p => p.Id).ToArray();
            if (parents.Length != 1) throw new IOException("host_process_unavailable");
            return VerifiedInstalledHostExit.Open(installed, new HostProcessSelector(parents[0], startTicks));
        }
        finally { foreach (var candidate in candidates) candidate.Dispose(); }
    }

    /// <summary>
    /// Polls until done. A peer that exits first, or the two-minute limit, ends the wait with an
    /// IOException; the caller's cancellation stays a cancellation.
    /// </summary>
    static async Task Until(Func<bool> done, Process? peer, CancellationToken cancellation)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation); limit.CancelAfter(Limit);
        try { while (!done()) { if (peer is { HasExited: true } && !done()) throw new IOException("handoff_peer_exited"); await Task.Delay(Poll, limit.Token); } }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new IOException("handoff_timeout"); }
    }

    /// <summary>
    /// Each message is written once: a flushed temporary file is renamed to its name, so the peer
    /// reads either nothing or the whole message, and an existing message is never replaced.
    /// </summary>
    static void Write<T>(string path, T message)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(UpdateWire.Write(message)); stream.Flush(true); } File.Move(temporary, path); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
