using System.Text.Json;
using MinoZa.Updates;
using static MinoZa.Tests.UpdatePackageFixture;

namespace MinoZa.Tests;

/// <summary>The uninstall and repair flows that the host hands its maintenance window, run through their real executors.</summary>
public sealed class DesktopMaintenanceFlowTests
{
    /// <summary>Plays Install-Code.ps1 in Uninstall (removes the managed files and the receipt) and Repair (restores them) with its result line.</summary>
    sealed class MaintenanceScript(string installation) : ICommonSetupProcessRunner
    {
        public Task<SetupProcessResult> Run(string verifiedScript, DesktopHostMode mode, string? target, bool autoLoadEnabled, CancellationToken cancellation)
        {
            string package = Path.GetDirectoryName(verifiedScript)!; var inner = File.ReadAllBytes(Path.Combine(package, "Installer", "INSTALL-MANIFEST.json"));
            var files = UpdateWire.Read<JsonElement>(inner).GetProperty("files").EnumerateObject().Select(file => file.Name).ToArray();
            object result = mode == DesktopHostMode.Uninstall
                ? new { schema = 1, target, manifestSHA256 = ManifestVerifier.Digest(inner), state = "complete", registrationState = "disabled", personalDataPreserved = true, licenseReleased = false }
                : new { state = "committed", mode = "Repair", manifestSHA256 = ManifestVerifier.Digest(inner), target, personalDataPreserved = true };
            foreach (var name in files.Append("MLDD-INSTALL.json"))
                if (mode == DesktopHostMode.Uninstall) File.Delete(Path.Combine(installation, name));
                else if (name != "MLDD-INSTALL.json") File.Copy(Path.Combine(package, "Installer", "Payload", name), Path.Combine(installation, name), true);
            return Task.FromResult(new SetupProcessResult(0, (mode == DesktopHostMode.Uninstall ? "MLDD_UNINSTALL_RESULT=" : "MLDD_REPAIR_RESULT=") + System.Text.Encoding.UTF8.GetString(UpdateWire.Write(result)) + "\n"));
        }
    }

    /// <summary>An installation with its retained catalog and package, from which Prepare resolves the original.</summary>
    static ProductSetupSession Installed(UpdatePackageFixture fixture)
    {
        var installation = fixture.Install(); var (zip, catalog) = fixture.Build(); string cache = Path.Combine(fixture.Root, "Updates");
        Directory.CreateDirectory(cache);
        File.Copy(zip, Path.Combine(cache, "package-" + ManifestVerifier.Digest(File.ReadAllBytes(zip)) + ".zip"));
        File.WriteAllBytes(Path.Combine(cache, "release-" + ManifestVerifier.Digest(catalog) + ".json"), catalog);
        return new ProductSetupSession(fixture.Runtime, installation, cache, Path.Combine(fixture.Root, "AutoloadState"));
    }

    [Fact]
    public async Task UninstallFlowRemovesTheInstallation()
    {
        using var fixture = new UpdatePackageFixture();
        var session = Installed(fixture); var selection = await ProductUninstall.Prepare(session);
        var flow = new DesktopMaintenanceFlow(MaintenanceSettings.FromInstallation(selection.State.Installed, false), ProductUninstall.ExternalExecutor(selection, new MaintenanceScript(session.Installation)));
        // A job that the host never hands a maintenance window is refused, and the uninstall executor runs no other job.
        Assert.Equal("maintenance_mode", (await Assert.ThrowsAsync<InvalidDataException>(() => flow.Run(DesktopHostMode.Configure))).Message);
        Assert.Equal("uninstall_plan", (await Assert.ThrowsAsync<InvalidDataException>(() => flow.Run(DesktopHostMode.Repair))).Message);
        Assert.Equal(new MaintenanceResult(DesktopHostMode.Uninstall, Target, false, true, "removed", "disabled"), await flow.Run(DesktopHostMode.Uninstall));
        Assert.DoesNotContain(fixture.Files().Keys.Append("MLDD-INSTALL.json"), name => File.Exists(Path.Combine(session.Installation, name)));
    }

    [Fact]
    public async Task RepairFlowRestoresAChangedFile()
    {
        using var fixture = new UpdatePackageFixture();
        var session = Installed(fixture); var helper = Path.Combine(session.Installation, "CalraVo.exe");
        File.WriteAllText(helper, "changed");
        var selection = await ProductRepair.Prepare(session);
        // The window that the host opens without a verified package cannot run its job.
        Assert.Equal("verified_handoff_required", (await Assert.ThrowsAsync<InvalidDataException>(() => new DesktopMaintenanceFlow(null, null).Run(DesktopHostMode.Repair))).Message);
        var flow = new DesktopMaintenanceFlow(MaintenanceSettings.FromInstallation(selection.State.Installed, false), ProductRepair.ExternalExecutor(selection, new MaintenanceScript(session.Installation)));
        Assert.Equal("repair_plan", (await Assert.ThrowsAsync<InvalidDataException>(() => flow.Run(DesktopHostMode.Uninstall))).Message);
        Assert.Equal(new MaintenanceResult(DesktopHostMode.Repair, Target, null, true, "repaired", "preserved"), await flow.Run(DesktopHostMode.Repair));
        Assert.Equal(fixture.Payload["CalraVo.exe"], File.ReadAllBytes(helper));
    }
}
