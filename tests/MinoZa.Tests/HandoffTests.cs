using MinoZa.Updates;

namespace MinoZa.Tests;

public sealed class HandoffTests
{
    [Fact]
    public async Task PrepareSelectsOnlyANewerDownloadedCoveredUpdate()
    {
        using var fixture = new UpdatePackageFixture(); using var later = fixture.Later("2.5.0", "r-2.5.0", 6);
        var (session, _) = await fixture.InstalledSession(); var coverage = new Coverage(); var (zip, newer) = later.Build();
        // The installed release itself as the head is not newer, and a newer one not yet downloaded is not staged.
        Assert.Null(await ProductUpdateHandoff.Prepare(session, coverage));
        File.WriteAllBytes(Path.Combine(session.Cache, "release-" + ManifestVerifier.Digest(newer) + ".json"), newer);
        File.WriteAllBytes(session.StatePath, newer);
        Assert.Null(await ProductUpdateHandoff.Prepare(session, coverage));
        Assert.Equal(0, coverage.Asked);
        // Downloaded but not covered is nothing to hand off either; covered, it is staged as a verified Update package.
        File.Copy(zip, Path.Combine(session.Cache, "package-" + ManifestVerifier.Digest(File.ReadAllBytes(zip)) + ".zip"));
        Assert.Null(await ProductUpdateHandoff.Prepare(session, coverage));
        coverage.Allowed = true;
        var selection = await ProductUpdateHandoff.Prepare(session, coverage);
        Assert.NotNull(selection);
        Assert.Equal((DesktopHostMode.Update, "2.5.0", "2.4.0", true, 2), (selection.Package.Mode, selection.Package.Metadata.Version, selection.State.Installed.Metadata.Version, selection.State.AutoLoadEnabled, coverage.Asked));
        Assert.Equal(Path.Combine(session.Staging, selection.StageName), selection.Package.Directory);
        Assert.Equal(newer, File.ReadAllBytes(Path.Combine(session.Cache, selection.CatalogName)));
        // The parent refuses a plan for another target, and starts no copy when it is not the installed host.
        var parent = ProductUpdateHandoff.ParentExecutor(selection, "el");
        foreach (var (target, code) in new[] { ("GstarCAD", "handoff_plan"), (UpdatePackageFixture.Target, "handoff_parent") })
            Assert.Equal(code, (await Assert.ThrowsAsync<InvalidDataException>(() => parent.Execute(new(DesktopHostMode.Update, target, true, selection.State.Installed.ManifestSha256), default))).Message);
        Assert.False(Directory.Exists(selection.Package.Directory + ".handoff"));
    }

    [Fact]
    public async Task AcceptBindsRequestReadyAndDecision()
    {
        using var fixture = new UpdatePackageFixture(); using var later = fixture.Later("2.5.0", "r-2.5.0", 6);
        var (session, _) = await fixture.InstalledSession();
        var selection = await ProductUninstall.Prepare(session);
        static void Send(ProductUpdateSelection selection, string name, object message) { string channel = selection.Package.Directory + ".handoff"; Directory.CreateDirectory(channel); File.WriteAllBytes(Path.Combine(channel, name + ".tmp"), UpdateWire.Write(message)); File.Move(Path.Combine(channel, name + ".tmp"), Path.Combine(channel, name), true); }
        // A request for another stage, or whose catalog is not the one its name digests, is refused before anything is reported.
        foreach (var request in new[] { new ProductHandoffRequest(1, 1, selection.CatalogName, selection.ArchiveName, "mldd-ready-" + new string('0', 32), "el"), new ProductHandoffRequest(1, 1, "release-" + new string('0', 64) + ".json", selection.ArchiveName, selection.StageName, "el") })
        {
            if (request.Catalog != selection.CatalogName) File.Copy(Path.Combine(session.Cache, selection.CatalogName), Path.Combine(session.Cache, request.Catalog));
            Send(selection, "request.json", request);
            Assert.Equal("handoff_request", (await Assert.ThrowsAsync<InvalidDataException>(() => ProductUpdateHandoff.Accept(selection.Package.Directory, session, DesktopHostMode.Uninstall))).Message);
            Assert.False(File.Exists(Path.Combine(selection.Package.Directory + ".handoff", "ready.json")));
        }
        // The copy reports the installed release and package it proved; a decision bound to another ready message is refused,
        // and a matching one is accepted only once the parent host is held, which it is not here.
        async Task Decide(ProductSetupSession session, ProductUpdateSelection selection, DesktopHostMode mode)
        {
            string ready = Path.Combine(selection.Package.Directory + ".handoff", "ready.json"), decision = Path.Combine(selection.Package.Directory + ".handoff", "decision.json");
            Send(selection, "request.json", new ProductHandoffRequest(1, 1, selection.CatalogName, selection.ArchiveName, selection.StageName, "el"));
            var expected = new ProductHandoffReady(1, selection.State.Installed.ManifestSha256, selection.Package.ManifestSha256, UpdatePackageFixture.Target, selection.State.AutoLoadEnabled);
            foreach (var binding in new[] { expected with { Target = "GstarCAD" }, expected })
            {
                var accepting = ProductUpdateHandoff.Accept(selection.Package.Directory, session, mode);
                while (!File.Exists(ready) && !accepting.IsCompleted) await Task.Delay(50);
                Assert.Equal(expected, UpdateWire.Read<ProductHandoffReady>(File.ReadAllBytes(ready)));
                Send(selection, "decision.json", new ProductHandoffDecision(1, "continue", binding));
                Assert.Equal(binding == expected ? "host_process_unavailable" : "handoff_binding", (await Record.ExceptionAsync(() => accepting))?.Message);
                Assert.True(File.Exists(decision));
                File.Delete(ready); File.Delete(decision);
            }
        }
        await Decide(session, selection, DesktopHostMode.Uninstall);
        // An update is accepted by the staged copy of the newer build, against the installed state.
        var (zip, newer) = later.Build();
        File.WriteAllBytes(Path.Combine(session.Cache, "release-" + ManifestVerifier.Digest(newer) + ".json"), newer); File.WriteAllBytes(session.StatePath, newer);
        File.Copy(zip, Path.Combine(session.Cache, "package-" + ManifestVerifier.Digest(File.ReadAllBytes(zip)) + ".zip"));
        var update = await ProductUpdateHandoff.Prepare(session, new Coverage(true));
        Assert.NotNull(update);
        await Decide(new ProductSetupSession(later.Runtime, session.Installation, session.Cache, session.Choice), update, DesktopHostMode.Update);
    }
}
