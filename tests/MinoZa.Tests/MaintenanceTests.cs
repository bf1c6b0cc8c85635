/*
 * Runs the configure, repair, uninstall, recover and cleanup jobs against an installation built by
 * the fixture, with ScriptRunner standing in for the setup scripts. Each test takes a fresh
 * fixture and session, then gets a selection from a Prepare or OpenRecovery call. It runs that
 * selection through an external executor or a DesktopMaintenanceFlow and checks either the
 * MaintenanceResult or the InvalidDataException message code. Journal and Interrupted write
 * on-disk state that the next Prepare or OpenRecovery reads, so they must run before that call.
 * ScriptRunner.Runs records every script call, so tests can prove which modes ran and which never
 * did.
 */
using MinoZa.Updates;
using static MinoZa.Tests.UpdatePackageFixture;

namespace MinoZa.Tests;

/// <summary>The maintenance jobs on an installation laid through OpenArchive and Install, with the vendor's scripts played at the runner seams.</summary>
public sealed class MaintenanceTests
{
    static string Digest(byte[] bytes) => ManifestVerifier.Digest(bytes);
    /// <summary>
    /// The digest of the inner manifest built from the fixture's files, written as manifestSHA256
    /// into the receipts, journals and markers below.
    /// </summary>
    static string Manifest(UpdatePackageFixture fixture) => Digest(fixture.InnerManifest(fixture.Files()));

    /// <summary>A registration attempt of the setup script under the choice root.</summary>
    static void Journal(string choice, string state, string kind, bool enabled)
    {
        // Each attempt gets its own GUID-named subdirectory ("N" format, 32 hex digits with no
        // dashes), so repeated calls add attempts instead of overwriting one; ScriptRunner finds
        // every journal.json beneath the choice root and marks it committed.
        var attempt = Path.Combine(choice, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(attempt);
        // Only state, kind and the enabled intent are written; tests vary state and kind to reach
        // the accepted, ambiguous and unknown-journal cases.
        File.WriteAllBytes(Path.Combine(attempt, "journal.json"), UpdateWire.Write(new { schema = 1, state, kind, enabled }));
    }

    /// <summary>The pending journal of an interrupted install or update of the fixture's package, with its staged receipt.</summary>
    static void Interrupted(UpdatePackageFixture fixture, string installation, string mode)
    {
        // The pending directory sits beside the installation, named by its path plus
        // ".mldd-pending"; the 32-character id is shared by the receipt's transactionId and the
        // journal's id.
        string pending = installation + ".mldd-pending", id = new('d', 32); Directory.CreateDirectory(Path.Combine(pending, "Stage"));
        var receipt = UpdateWire.Write(new { schema = 1, product = Product, environment = "production", release = Release, helper = "1.2.0", target = Target, manifestSHA256 = Manifest(fixture), transactionId = id });
        File.WriteAllBytes(Path.Combine(pending, "Stage", "MLDD-INSTALL.json"), receipt);
        // Every entry has before null and after set to the digest of the new content, and the
        // receipt is listed as one more entry; state "applying" leaves the transaction open, and
        // mode chooses the install or update recovery path.
        File.WriteAllBytes(Path.Combine(pending, "journal.json"), UpdateWire.Write(new
        {
            schema = 1, id, mode, destination = installation, manifestSHA256 = Manifest(fixture), state = "applying", licenseSHA256 = (string?)null,
            entries = fixture.Files().Select(f => new { name = f.Key, before = (string?)null, after = Digest(f.Value) }).Append(new { name = "MLDD-INSTALL.json", before = (string?)null, after = Digest(receipt) }),
        }));
    }

    [Fact]
    public async Task ConfigureTurnsAutoLoadOffAndReadsTheChoiceBack()
    {
        using var fixture = new UpdatePackageFixture();
        var (session, runner) = await fixture.InstalledSession();
        // A freshly installed session has auto-load on, so Prepare reads back true.
        var configuration = await ProductConfiguration.Prepare(session, runner: runner);
        Assert.Equal((Target, true), (configuration.Target, configuration.AutoLoadEnabled));
        Assert.Contains("MLDD_COMBINED_RESULT=", await configuration.Apply(Target, false));
        // The runner's last mode, the configuration object and the choice file reread through
        // ReadInstalled must all agree that auto-load is now off.
        Assert.Equal((DesktopHostMode.Configure, false, false), (runner.Runs[^1].Mode, configuration.AutoLoadEnabled, session.ReadInstalled().AutoLoadEnabled));
    }

    [Fact]
    public async Task ConfigureRefusesOtherTargetsAndStopsOnAmbiguousOrUnknownJournals()
    {
        using var fixture = new UpdatePackageFixture();
        var (session, runner) = await fixture.InstalledSession();
        var configuration = await ProductConfiguration.Prepare(session, runner: runner);
        // A target whose host the package lacks never reaches the script; a result for another target changes nothing.
        Assert.Equal("configuration_target", (await Assert.ThrowsAsync<InvalidDataException>(() => configuration.Apply("GstarCAD", false))).Message);
        // The runner still runs and writes the choice, but its result line names GstarCAD instead
        // of the requested target.
        runner.ReportedTarget = "GstarCAD";
        Assert.Equal("configuration_result", (await Assert.ThrowsAsync<InvalidDataException>(() => configuration.Apply(Target, false))).Message);
        // The mismatched result leaves the in-memory choice at its earlier value, true.
        Assert.True(configuration.AutoLoadEnabled);
        // An unfinished attempt unsettles the choice; its intent is taken up, but two that disagree, or one of an unknown kind or state, stop configuration.
        // (The refused run left the recorded choice off; the attempt's intent is on.)
        Journal(session.Choice, "applying", "AutoCADLTBundle", true);
        // One unfinished attempt whose intent is on outweighs the recorded choice, which is off.
        Assert.True((await ProductConfiguration.Prepare(session, runner: runner)).AutoLoadEnabled);
        // A second attempt with the opposite intent makes the two disagree.
        Journal(session.Choice, "recovery-required", "AutoCADLTUserStartup", false);
        Assert.Equal("configuration_intent_ambiguous", (await Assert.ThrowsAsync<InvalidDataException>(() => ProductConfiguration.Prepare(session, runner: runner))).Message);
        // Every attempt directory is cleared so the next case is judged alone.
        foreach (var directory in Directory.EnumerateDirectories(session.Choice)) Directory.Delete(directory, true);
        Journal(session.Choice, "applying", "OtherStartup", false);
        Assert.Equal("configuration_journal", (await Assert.ThrowsAsync<InvalidDataException>(() => ProductConfiguration.Prepare(session, runner: runner))).Message);
        foreach (var directory in Directory.EnumerateDirectories(session.Choice)) Directory.Delete(directory, true);
        // A known kind with an unknown state gives the ambiguous code, not the journal code.
        Journal(session.Choice, "unknown", "AutoCADLTBundle", false);
        Assert.Equal("configuration_intent_ambiguous", (await Assert.ThrowsAsync<InvalidDataException>(() => ProductConfiguration.Prepare(session, runner: runner))).Message);
    }

    [Fact]
    public async Task RepairRestoresAChangedFileAndRefusesForeignPlansAndLostPersonalData()
    {
        using var fixture = new UpdatePackageFixture();
        // Overwriting the helper makes the installation differ from the package, which gives the
        // repair something to restore.
        var (session, runner) = await fixture.InstalledSession(); string helper = Path.Combine(session.Installation, "CalraVo.exe");
        File.WriteAllText(helper, "changed");
        var selection = await ProductRepair.Prepare(session); var repair = ProductRepair.ExternalExecutor(selection, runner);
        // The plan carries mode, target, auto-load off and the reviewed manifest digest, which
        // must be the selected package's digest.
        var plan = new MaintenancePlan(DesktopHostMode.Repair, Target, false, selection.Package.ManifestSha256);
        // Each with-expression changes a single field, either the target or the reviewed digest,
        // and both variants must be refused before any script runs.
        foreach (var foreign in new[] { plan with { Target = "GstarCAD" }, plan with { ReviewedInstalledManifestSha256 = new string('0', 64) } })
            Assert.Equal("repair_plan", (await Assert.ThrowsAsync<InvalidDataException>(() => repair.Execute(foreign, default))).Message);
        Assert.DoesNotContain(runner.Runs, run => run.Mode == DesktopHostMode.Repair);
        // The window runs the job through the flow that the host builds; without a verified package it cannot run.
        Assert.Equal("verified_handoff_required", (await Assert.ThrowsAsync<InvalidDataException>(() => new DesktopMaintenanceFlow(null, null).Run(DesktopHostMode.Repair))).Message);
        // The flow is built from the installed state read by Prepare, with the executor bound to
        // the runner.
        var flow = new DesktopMaintenanceFlow(MaintenanceSettings.FromInstallation(selection.State.Installed, false), repair);
        Assert.Equal(new MaintenanceResult(DesktopHostMode.Repair, Target, null, true, "repaired", "preserved"), await flow.Run(DesktopHostMode.Repair));
        // The helper's bytes now match the package payload again.
        Assert.Equal(fixture.Payload["CalraVo.exe"], File.ReadAllBytes(helper));
        // A report that does not confirm the personal data was kept is refused, even with the files restored.
        runner.PersonalDataPreserved = false;
        Assert.Equal("repair_result", (await Assert.ThrowsAsync<InvalidDataException>(() => repair.Execute(plan, default))).Message);
    }

    [Fact]
    public async Task RepairFindsTheRetainedOriginalWithoutAHeadAndOpensSavedMediaWhoseCatalogExpired()
    {
        using var fixture = new UpdatePackageFixture();
        var (session, _) = await fixture.InstalledSession();
        // Before an update check writes head.json, the retained catalog names the original and the media are not asked for.
        File.Delete(session.StatePath);
        var retained = await ProductRepair.Prepare(session, default, (_, _) => throw new InvalidOperationException("media_asked"));
        Assert.Equal((ReleaseId, DesktopHostMode.Repair), (retained.Package.Metadata.ReleaseId, retained.Package.Mode));
        // Without the retained archive the host opens the saved original media, whose catalog has expired since.
        foreach (var archive in Directory.EnumerateFiles(session.Cache, "package-*.zip")) File.Delete(archive);
        string zip = Path.Combine(fixture.Root, "package.zip"), expired = Path.Combine(fixture.Root, "signed.json");
        // The catalog expires one hour after the fixture's publish time, so it has expired by the
        // time it is read.
        File.WriteAllBytes(expired, fixture.Catalog(UpdatePackageFixture.Version, 5, ReleaseId, File.ReadAllBytes(zip), expires: fixture.Published.AddHours(1)));
        var delivery = new ProductDelivery(fixture.Runtime, session, new Transport());
        // The callback hands delivery.Open the saved zip, the expired catalog and an action that
        // selects the file.
        var selection = await ProductRepair.Prepare(session, default, (target, ct) => delivery.Open(Environment.ProcessPath!, target, DesktopHostMode.Repair, () => zip, ct, () => expired, () => OriginalArchiveAction.SelectFile));
        Assert.Equal((ReleaseId, DesktopHostMode.Repair), (selection.Package.Metadata.ReleaseId, selection.Package.Mode));
    }

    [Fact]
    public async Task UninstallRemovesEveryManagedFileAndResumesAStartedRemoval()
    {
        using var fixture = new UpdatePackageFixture();
        var (session, runner) = await fixture.InstalledSession();
        var selection = await ProductUninstall.Prepare(session);
        var plan = new MaintenancePlan(DesktopHostMode.Uninstall, Target, false, selection.Package.ManifestSha256);
        var flow = new DesktopMaintenanceFlow(MaintenanceSettings.FromInstallation(selection.State.Installed, false), ProductUninstall.ExternalExecutor(selection, runner));
        // A flow built for uninstall rejects any other mode before running.
        Assert.Equal("maintenance_mode", (await Assert.ThrowsAsync<InvalidDataException>(() => flow.Run(DesktopHostMode.Configure))).Message);
        Assert.Equal(new MaintenanceResult(DesktopHostMode.Uninstall, Target, false, true, "removed", "disabled"), await flow.Run(DesktopHostMode.Uninstall));
        // ScriptRunner deletes every listed file and the receipt, so no file remains.
        Assert.Empty(Directory.EnumerateFiles(session.Installation));
        // A removal that stopped after the receipt went is proven from its marker, which also names the target, and resumed.
        (session, runner) = await fixture.InstalledSession("again.zip"); string receipt = Path.Combine(session.Installation, "MLDD-INSTALL.json");
        // The receipt's digest is taken before the receipt is deleted, so the marker can still
        // prove which receipt the removal started from.
        File.WriteAllBytes(Path.Combine(session.Installation, ProductUninstall.Marker), UpdateWire.Write(new { schema = 1, product = Product, manifestSHA256 = Manifest(fixture), target = Target, state = "removing", receiptSHA256 = Digest(File.ReadAllBytes(receipt)) }));
        // Deleting the receipt and one payload file leaves the installation in the state of a
        // removal that stopped part way.
        File.Delete(receipt); File.Delete(Path.Combine(session.Installation, "MinoZa.vlx"));
        selection = await ProductUninstall.Prepare(session);
        Assert.Equal(session.Installation, ProductUninstall.ReadState(session.Installation, Target, selection.Package).InstallationDirectory);
        // The plan built for the first installation still applies, because both installations
        // carry the same manifest digest.
        Assert.True((await ProductUninstall.ExternalExecutor(selection, runner).Execute(plan, default)).Completed);
        // The marker is the only file left, because the script removes only the listed files and
        // the receipt.
        Assert.Equal([ProductUninstall.Marker], Directory.EnumerateFiles(session.Installation).Select(Path.GetFileName));
    }

    [Fact]
    public async Task UninstallStopsOnAChangedManagedFileAndAForeignPlan()
    {
        using var fixture = new UpdatePackageFixture();
        var (session, runner) = await fixture.InstalledSession(); string helper = Path.Combine(session.Installation, "CalraVo.exe");
        var selection = await ProductUninstall.Prepare(session); var removal = ProductUninstall.ExternalExecutor(selection, runner);
        var plan = new MaintenancePlan(DesktopHostMode.Uninstall, Target, false, selection.Package.ManifestSha256);
        // The three variants change the target, the reviewed digest or the auto-load flag; each is
        // refused with the same code.
        foreach (var foreign in new[] { plan with { Target = "GstarCAD" }, plan with { ReviewedInstalledManifestSha256 = new string('0', 64) }, plan with { AutoLoadEnabled = true } })
            Assert.Equal("uninstall_plan", (await Assert.ThrowsAsync<InvalidDataException>(() => removal.Execute(foreign, default))).Message);
        // A file changed after review is found by the reread before the script runs.
        File.WriteAllText(helper, "changed");
        Assert.Equal("managed_file_changed", (await Assert.ThrowsAsync<InvalidDataException>(() => removal.Execute(plan, default))).Message);
        // The reread refuses before the uninstall script is invoked.
        Assert.DoesNotContain(runner.Runs, run => run.Mode == DesktopHostMode.Uninstall);
        // While a removal resumes, a present file must still be the reviewed one, and the marker must name this target.
        File.WriteAllBytes(Path.Combine(session.Installation, ProductUninstall.Marker), UpdateWire.Write(new { schema = 1, product = Product, manifestSHA256 = Manifest(fixture), target = Target, state = "removing", receiptSHA256 = Digest(File.ReadAllBytes(Path.Combine(session.Installation, "MLDD-INSTALL.json"))) }));
        Assert.Equal("uninstall_file_changed", Assert.Throws<InvalidDataException>(() => ProductUninstall.ReadState(session.Installation, Target, selection.Package)).Message);
        // The same state read for another target fails because the marker names Target.
        Assert.Equal("uninstall_record", Assert.Throws<InvalidDataException>(() => ProductUninstall.ReadState(session.Installation, "GstarCAD", selection.Package)).Message);
    }

    [Fact]
    public async Task RecoverResumesAFirstInstallRepairsRegistrationAndFinishesAnUpdate()
    {
        using var fixture = new UpdatePackageFixture();
        // The zip and catalog are moved into a delivery folder as protected.zip and signed.json,
        // and recovery opens them from there.
        var (zip, catalog) = fixture.Build("delivery.zip"); string delivery = Path.Combine(fixture.Root, "Delivery"); Directory.CreateDirectory(delivery);
        File.Move(zip, Path.Combine(delivery, "protected.zip")); File.WriteAllBytes(Path.Combine(delivery, "signed.json"), catalog);
        // The session has no installation yet; one ScriptRunner serves both the common and the
        // file setup interfaces.
        var session = fixture.Session(); var runner = new ScriptRunner(session.Installation, session.Choice);
        // An interrupted first install: the original media lay the files through the file setup, and the package is retained.
        Interrupted(fixture, session.Installation, "Install");
        var flow = await session.OpenRecovery(delivery, runner: runner, initialRunner: runner);
        Assert.True(flow.IsInitialRecovery);
        Assert.Equal(new MaintenanceResult(DesktopHostMode.Recover, Target, null, true, "committed", "not-applied"), await flow.Run(DesktopHostMode.Recover));
        // Single checks that exactly one run happened, through the file setup script in Recover
        // mode.
        Assert.Equal(("INSTALL-LICENSED.ps1", DesktopHostMode.Recover), (Path.GetFileName(runner.Runs.Single().Script), runner.Runs.Single().Mode));
        // Removing the pending journal makes the next recovery find only the registration attempt.
        Directory.Delete(session.Installation + ".mldd-pending", true);
        // No pending journal: the unfinished registration attempt's intent is applied again.
        Journal(session.Choice, "applying", "AutoCADLTBundle", true);
        flow = await session.OpenRecovery(delivery, runner: runner, initialRunner: runner);
        // RepairRegistration is not a mode that lays files in ScriptRunner, so the binaries report
        // "current", and the intent turns registration on.
        Assert.Equal(new MaintenanceResult(DesktopHostMode.Recover, Target, null, true, "current", "registered"), await flow.Run(DesktopHostMode.Recover));
        Assert.Equal((DesktopHostMode.RepairRegistration, true), (runner.Runs[^1].Mode, session.ReadInstalled().AutoLoadEnabled));
        // An interrupted update is finished from the original against the release proven from the retained package.
        Interrupted(fixture, session.Installation, "Update"); File.WriteAllText(Path.Combine(session.Installation, "CalraVo.exe"), "half written");
        flow = await session.OpenRecovery(delivery, runner: runner, initialRunner: runner);
        // The update is finished by laying the files again; auto-load is off, so registration
        // reports disabled.
        Assert.Equal(new MaintenanceResult(DesktopHostMode.Recover, Target, null, true, "committed", "disabled"), await flow.Run(DesktopHostMode.Recover));
        Assert.Equal(fixture.Payload["CalraVo.exe"], File.ReadAllBytes(Path.Combine(session.Installation, "CalraVo.exe")));
    }

    [Fact]
    public async Task CleanupRemovesOnlyApprovedUnchangedStagesBackupsAndPackages()
    {
        using var fixture = new UpdatePackageFixture();
        var (session, _) = await fixture.InstalledSession(); var (zip, catalog) = fixture.Build("again.zip");
        // Three stages of the one release: the newest stays whatever its age, the older two are offered.
        var stages = new List<string> { Directory.EnumerateDirectories(session.Staging).Single() };
        // Each OpenArchive call adds a new stage directory for the same release.
        for (int i = 0; i < 2; i++) stages.Add((await session.OpenArchive(catalog, zip, Target, DesktopHostMode.Install)).Directory);
        // The stages are dated 5, 3 and 2 days ago, so stages[2] is the newest.
        for (int i = 0; i < 3; i++) Directory.SetLastWriteTimeUtc(stages[i], DateTime.UtcNow.AddDays(new[] { -5, -3, -2 }[i]));
        // Four closed backups: the two latest stay, the 20- and 40-day ones are offered.
        string Backup(int days)
        {
            // Backups sit beside the installation under fixture.Root, named
            // Production.mldd-backup- followed by their id.
            string id = Guid.NewGuid().ToString("N"), directory = Path.Combine(fixture.Root, "Production.mldd-backup-" + id), stage = Path.Combine(directory, "Stage");
            Directory.CreateDirectory(Path.Combine(directory, "Before")); Directory.CreateDirectory(stage);
            foreach (var file in fixture.Files()) File.WriteAllBytes(Path.Combine(stage, file.Key), file.Value);
            var receipt = UpdateWire.Write(new { schema = 1, product = Product, environment = "production", release = Release, pilot = "pilot-1", helper = "1.2.0", target = Target, manifestSHA256 = Manifest(fixture), transactionId = id, distributionReady = false, cadRegistration = "pending" });
            File.WriteAllBytes(Path.Combine(stage, "MLDD-INSTALL.json"), receipt);
            var journal = UpdateWire.Write(new
            {
                schema = 1, id, mode = "Update", state = "committed", destination = session.Installation, manifestSHA256 = Manifest(fixture), licenseSHA256 = (string?)null,
                entries = fixture.Files().Select(f => new { name = f.Key, before = (string?)null, after = Digest(f.Value) }).Append(new { name = "MLDD-INSTALL.json", before = (string?)null, after = Digest(receipt) }),
            });
            File.WriteAllBytes(Path.Combine(directory, "journal.json"), journal);
            // RETENTION.json dates the close `days` ago and ties itself to the journal by its
            // digest, so the backup counts as closed and unchanged.
            File.WriteAllBytes(Path.Combine(directory, "RETENTION.json"), UpdateWire.Write(new { schema = 1, product = Product, destination = session.Installation, transactionId = id, state = "committed", closedUtc = DateTimeOffset.UtcNow.AddDays(-days), journalSHA256 = Digest(journal) }));
            return Path.GetFileName(directory);
        }
        // The backups are 3, 10, 20 and 40 days old.
        string[] backups = [Backup(3), Backup(10), Backup(20), Backup(40)];
        // A retained package of an older release is offered; the installed one is kept.
        byte[] old = [2]; string oldPackage = "package-" + Digest(old) + ".zip";
        File.WriteAllBytes(Path.Combine(session.Cache, oldPackage), old);
        // The older release's catalog is stored as release- followed by its digest.
        var oldCatalog = fixture.Catalog("2.3.0", 4, "r-2.3.0", old); File.WriteAllBytes(Path.Combine(session.Cache, "release-" + Digest(oldCatalog) + ".json"), oldCatalog);
        var cleanup = new ProductCleanup(session); var preview = cleanup.Preview();
        string[] offered = ["stage/" + Path.GetFileName(stages[0]), "stage/" + Path.GetFileName(stages[1]), "backup/" + backups[2], "backup/" + backups[3], "package/" + oldPackage];
        // Both sides are sorted, so the order of the candidates does not matter.
        Assert.Equal(offered.Order(), preview.Candidates.Select(x => x.Kind + "/" + x.Name).Order());
        Assert.Contains("stage/" + Path.GetFileName(stages[2]), preview.Preserved);
        // The reviewer leaves one stage out; one approved backup changes before Apply.
        File.WriteAllText(Path.Combine(fixture.Root, backups[3], "Stage", "CalraVo.exe"), "changed");
        // The preview is approved without stages[1].
        var applied = cleanup.Apply(preview with { Candidates = [.. preview.Candidates.Where(x => x.Name != Path.GetFileName(stages[1]))] });
        // Only the oldest stage, the 20-day backup and the old package are removed.
        Assert.Equal(new[] { offered[0], offered[2], offered[4] }.Order(), applied.Removed.Order());
        Assert.Contains("backup/" + backups[3], applied.Preserved);
        Assert.Equal(new[] { stages[1], stages[2] }.Order(), Directory.EnumerateDirectories(session.Staging).Order());
        Assert.Equal(new[] { backups[0], backups[1], backups[3] }.Order(), Directory.EnumerateDirectories(fixture.Root, "Production.mldd-backup-*").Select(Path.GetFileName).Order());
        // Cleanup leaves the auto-load choice as it was.
        Assert.True(session.ReadInstalled().AutoLoadEnabled);
    }
}
