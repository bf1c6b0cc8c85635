using MinoZa.Updates;
using static MinoZa.Tests.UpdatePackageFixture;

namespace MinoZa.Tests;

public sealed class InstallTests
{
    [Fact]
    public async Task InstallsTheOpenedArchiveAndReadsItBack()
    {
        using var fixture = new UpdatePackageFixture();
        var (zip, catalog) = fixture.Build(); var session = fixture.Session();
        var package = await session.OpenArchive(catalog, zip, Target, DesktopHostMode.Install);
        var runner = new ScriptRunner(session.Installation, session.Choice);
        Assert.Contains("MLDD_COMBINED_RESULT=", await session.Install(package, Target, true, runner, _ => long.MaxValue));
        Assert.Equal([(Path.Combine(package.Directory, "Install-Code.ps1"), DesktopHostMode.Install)], runner.Runs);
        var state = session.ReadInstalled();
        Assert.Equal((ReleaseId, Target, package.ManifestSha256, true), (state.Installed.Metadata.ReleaseId, state.Installed.Target, state.Installed.ManifestSha256, state.AutoLoadEnabled));
        Assert.Equal((UpdatePackageFixture.Version, 1L), (state.Policy.InstalledVersion.ToString(3), state.Policy.InstalledSequence));
        // The retained archive and catalog are what ReadInstalled proved the installation from.
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(Path.Combine(session.Cache, "package-" + ManifestVerifier.Digest(File.ReadAllBytes(zip)) + ".zip")));
        Assert.Equal(catalog, File.ReadAllBytes(Path.Combine(session.Cache, "head.json")));
        // The desktop lease that the host takes after ReadInstalled holds on the installed files.
        using (fixture.Runtime.Open(session.Installation, "desktop")) { }
    }

    [Fact]
    public async Task InstallRefusesAChangedStageAndAResultForAnotherTarget()
    {
        using var fixture = new UpdatePackageFixture();
        var (zip, catalog) = fixture.Build(); var session = fixture.Session();
        var runner = new ScriptRunner(session.Installation, session.Choice);
        // Only Install and the original-media modes open a delivery.
        Assert.Equal("product_delivery_mode", (await Assert.ThrowsAsync<InvalidDataException>(() => session.OpenArchive(catalog, zip, Target, DesktopHostMode.Update))).Message);
        // A staged file changed after the archive was verified stops the install before the script runs.
        var changed = await session.OpenArchive(catalog, zip, Target, DesktopHostMode.Install);
        File.WriteAllText(Path.Combine(changed.Directory, "Installer", "Payload", "CalraVo.exe"), "replaced");
        Assert.Equal("setup_file_changed", (await Assert.ThrowsAsync<InvalidDataException>(() => session.Install(changed, Target, false, runner, _ => long.MaxValue))).Message);
        Assert.Empty(runner.Runs);
        // A result line that names another target is refused, and no package is retained for it.
        var package = await session.OpenArchive(catalog, zip, Target, DesktopHostMode.Install);
        runner.ReportedTarget = "GstarCAD";
        Assert.Equal("installation_result", (await Assert.ThrowsAsync<InvalidDataException>(() => session.Install(package, Target, false, runner, _ => long.MaxValue))).Message);
        Assert.Empty(Directory.EnumerateFiles(session.Cache, "package-*.zip"));
        Assert.Equal("retained_package_missing_or_changed", Assert.Throws<InvalidDataException>(() => session.ReadInstalled()).Message);
    }

    [Fact]
    public async Task HostDeliveryOpensTheSetupMediaOrTheCatalogAndPackageFromThePackageHost()
    {
        using var fixture = new UpdatePackageFixture();
        var (zip, catalog) = fixture.Build(); var session = fixture.Session(); var transport = new Transport();
        var delivery = new ProductDelivery(fixture.Runtime, session, transport);
        // The catalog and the original ZIP of the setup media, chosen by the user; nothing is fetched.
        string chosen = Path.Combine(fixture.Root, "signed.json"); File.WriteAllBytes(chosen, catalog);
        var media = await delivery.Open(Environment.ProcessPath!, Target, DesktopHostMode.Install, () => zip, default, () => chosen, () => OriginalArchiveAction.SelectFile);
        Assert.Equal((ReleaseId, DesktopHostMode.Install), (media.Metadata.ReleaseId, media.Mode));
        // No catalog chosen: the release's catalog and its package come from the package host, and the download installs.
        transport.Resources[new($"https://dist.vendor.example/releases/{UpdatePackageFixture.Version}/signed.json")] = catalog;
        transport.Resources[new($"https://dist.vendor.example/releases/{UpdatePackageFixture.Version}/minoza.zip")] = File.ReadAllBytes(zip);
        var downloaded = await delivery.Open(Environment.ProcessPath!, Target, DesktopHostMode.Install, () => throw new OperationCanceledException(), default, () => null, () => OriginalArchiveAction.Download);
        await session.Install(downloaded, Target, true, new ScriptRunner(session.Installation, session.Choice), _ => long.MaxValue);
        Assert.Equal(ReleaseId, session.ReadInstalled().Installed.Metadata.ReleaseId);
    }
}
