using MinoZa.Updates;

namespace MinoZa.Tests;

public sealed class HandoffTests
{
    sealed class Coverage(bool allowed) : IReleaseCoverage
    {
        public int Asked;
        public Task<ReleaseCoverage> Check(ReleaseManifest release, CancellationToken cancellation) { Asked++; return Task.FromResult(new ReleaseCoverage(allowed, DateTimeOffset.UtcNow.AddDays(1))); }
    }

    /// <summary>An installed product with its retained catalog and package and its auto-load choice, as setup leaves them.</summary>
    static ProductSetupSession Installed(UpdatePackageFixture fixture)
    {
        var installation = fixture.Install(); var (zip, catalog) = fixture.Build();
        string cache = Path.Combine(fixture.Root, "Updates"), choice = Path.Combine(fixture.Root, "AutoloadState");
        Directory.CreateDirectory(cache); Directory.CreateDirectory(choice);
        File.Copy(zip, Path.Combine(cache, "package-" + ManifestVerifier.Digest(File.ReadAllBytes(zip)) + ".zip"));
        File.WriteAllBytes(Path.Combine(cache, "release-" + ManifestVerifier.Digest(catalog) + ".json"), catalog);
        File.WriteAllBytes(Path.Combine(choice, InstalledStateProvider.ChoiceFile), UpdateWire.Write(new { schema = 1, product = UpdatePackageFixture.Product, target = UpdatePackageFixture.Target, enabled = true }));
        return new ProductSetupSession(fixture.Runtime, installation, cache, choice);
    }

    [Fact]
    public async Task PrepareHandsOffNothingThatIsNotNewerAndCovered()
    {
        using var fixture = new UpdatePackageFixture();
        var session = Installed(fixture); var coverage = new Coverage(false);
        // The installed release itself as the head is not newer, so coverage is not even asked.
        File.Copy(Directory.EnumerateFiles(session.Cache, "release-*.json").Single(), session.StatePath);
        Assert.Null(await ProductUpdateHandoff.Prepare(session, coverage));
        Assert.Equal(0, coverage.Asked);
        // A newer, downloaded release whose coverage is refused is not handed off either.
        byte[] package = [3]; var newer = fixture.Catalog("2.5.0", 6, "r-2.5.0", package);
        File.WriteAllBytes(Path.Combine(session.Cache, "package-" + ManifestVerifier.Digest(package) + ".zip"), package);
        File.WriteAllBytes(Path.Combine(session.Cache, "release-" + ManifestVerifier.Digest(newer) + ".json"), newer);
        File.WriteAllBytes(session.StatePath, newer);
        Assert.Null(await ProductUpdateHandoff.Prepare(session, coverage));
        Assert.Equal(1, coverage.Asked);
    }

    [Fact]
    public async Task AcceptBindsRequestReadyAndDecision()
    {
        using var fixture = new UpdatePackageFixture();
        var session = Installed(fixture);
        var selection = await ProductUninstall.Prepare(session);
        string stage = selection.Package.Directory, channel = stage + ".handoff", ready = Path.Combine(channel, "ready.json"), decision = Path.Combine(channel, "decision.json");
        Directory.CreateDirectory(channel);
        void Send(string name, object message) { File.WriteAllBytes(Path.Combine(channel, name + ".tmp"), UpdateWire.Write(message)); File.Move(Path.Combine(channel, name + ".tmp"), Path.Combine(channel, name), true); }
        // A request for another stage, or whose catalog is not the one its name digests, is refused before anything is reported.
        foreach (var request in new[] { new ProductHandoffRequest(1, 1, selection.CatalogName, selection.ArchiveName, "mldd-ready-" + new string('0', 32), "el"), new ProductHandoffRequest(1, 1, "release-" + new string('0', 64) + ".json", selection.ArchiveName, selection.StageName, "el") })
        {
            if (request.Catalog != selection.CatalogName) File.Copy(Path.Combine(session.Cache, selection.CatalogName), Path.Combine(session.Cache, request.Catalog));
            Send("request.json", request);
            Assert.Equal("handoff_request", (await Assert.ThrowsAsync<InvalidDataException>(() => ProductUpdateHandoff.Accept(stage, session, DesktopHostMode.Uninstall))).Message);
            Assert.False(File.Exists(ready));
        }
        // The copy reports the installed release and package it proved; a decision bound to another ready message is refused,
        // and a matching one is accepted only once the parent host is held, which it is not here.
        Send("request.json", new ProductHandoffRequest(1, 1, selection.CatalogName, selection.ArchiveName, selection.StageName, "el"));
        var expected = new ProductHandoffReady(1, selection.State.Installed.ManifestSha256, selection.Package.ManifestSha256, UpdatePackageFixture.Target, false);
        foreach (var binding in new[] { expected with { Target = "GstarCAD" }, expected })
        {
            var accepting = ProductUpdateHandoff.Accept(stage, session, DesktopHostMode.Uninstall);
            while (!File.Exists(ready) && !accepting.IsCompleted) await Task.Delay(50);
            Assert.Equal(expected, UpdateWire.Read<ProductHandoffReady>(File.ReadAllBytes(ready)));
            Send("decision.json", new ProductHandoffDecision(1, "continue", binding));
            Assert.Equal(binding == expected ? "host_process_unavailable" : "handoff_binding", (await Record.ExceptionAsync(() => accepting))?.Message);
            Assert.True(File.Exists(decision));
            File.Delete(ready); File.Delete(decision);
        }
    }
}
