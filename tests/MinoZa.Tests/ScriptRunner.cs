using System.Text.Json;
using System.Text.Json.Nodes;
using MinoZa.Updates;

namespace MinoZa.Tests;

/// <summary>
/// Plays the vendor's setup scripts at the runner seams: Install-Code.ps1 (Install, Update, Recover)
/// lays the package's payload into the installation with its MLDD-INSTALL.json receipt; every common
/// mode records the auto-load choice under the choice root; INSTALL-LICENSED.ps1 lays the files into
/// its destination; Repair restores the listed files, Uninstall removes them with the receipt. Each
/// prints its one result line, and every common mode settles the registration journals it finds.
/// </summary>
internal sealed class ScriptRunner(string installation, string choice) : ICommonSetupProcessRunner, IFileSetupProcessRunner
{
    /// <summary>When set, the result line names this target instead of the one asked for.</summary>
    public string? ReportedTarget;
    /// <summary>What a repair or uninstall reports about the personal data under the installation.</summary>
    public bool PersonalDataPreserved = true;
    public readonly List<(string Script, DesktopHostMode Mode)> Runs = [];

    public Task<SetupProcessResult> Run(string verifiedScript, DesktopHostMode mode, string? target, bool autoLoadEnabled, CancellationToken cancellation)
    {
        Runs.Add((verifiedScript, mode));
        if (mode is DesktopHostMode.Repair or DesktopHostMode.Uninstall) return Maintain(Path.GetDirectoryName(verifiedScript)!, mode, target!);
        bool lays = mode is DesktopHostMode.Install or DesktopHostMode.Update or DesktopHostMode.Recover;
        string manifest = lays ? Lay(Path.GetDirectoryName(verifiedScript)!, installation, target!) : Digest(Path.GetDirectoryName(verifiedScript)!);
        Directory.CreateDirectory(choice);
        foreach (var journal in Directory.EnumerateFiles(choice, "journal.json", SearchOption.AllDirectories))
        { var node = JsonNode.Parse(File.ReadAllBytes(journal))!; node["state"] = "committed"; File.WriteAllText(journal, node.ToJsonString()); }
        File.WriteAllBytes(Path.Combine(choice, InstalledStateProvider.ChoiceFile), UpdateWire.Write(new { schema = 1, product = "minoza-duct-design", target, enabled = autoLoadEnabled }));
        return Result("MLDD_COMBINED_RESULT=", new
        {
            schema = 1, mode = mode.ToString(), target = ReportedTarget ?? target, manifestSHA256 = manifest, binaryState = lays ? "committed" : "current",
            registrationState = autoLoadEnabled ? "registered" : "disabled", autoLoadEnabled,
        });
    }

    public Task<SetupProcessResult> Run(string verifiedScript, DesktopHostMode mode, string destination, string? target, CancellationToken cancellation)
    {
        Runs.Add((verifiedScript, mode));
        // The file setup script sits in Installer/ of the package.
        string manifest = Lay(Path.GetDirectoryName(Path.GetDirectoryName(verifiedScript))!, destination, target!);
        return Result("MLDD_FILE_RESULT=", new { schema = 1, mode = mode.ToString(), target = ReportedTarget ?? target, manifestSHA256 = manifest, state = "committed" });
    }

    Task<SetupProcessResult> Maintain(string package, DesktopHostMode mode, string target)
    {
        var inner = File.ReadAllBytes(Path.Combine(package, "Installer", "INSTALL-MANIFEST.json"));
        foreach (var file in UpdateWire.Read<JsonElement>(inner).GetProperty("files").EnumerateObject())
            if (mode == DesktopHostMode.Repair) File.Copy(Path.Combine(package, "Installer", "Payload", file.Name), Path.Combine(installation, file.Name), true);
            else File.Delete(Path.Combine(installation, file.Name));
        if (mode == DesktopHostMode.Repair) return Result("MLDD_REPAIR_RESULT=", new
            { schema = 1, mode = "Repair", target = ReportedTarget ?? target, manifestSHA256 = ManifestVerifier.Digest(inner), state = "committed", personalDataPreserved = PersonalDataPreserved });
        File.Delete(Path.Combine(installation, "MLDD-INSTALL.json"));
        return Result("MLDD_UNINSTALL_RESULT=", new { schema = 1, target = ReportedTarget ?? target, manifestSHA256 = ManifestVerifier.Digest(inner), state = "complete",
            registrationState = "disabled", personalDataPreserved = PersonalDataPreserved, licenseReleased = false });
    }

    static string Digest(string package) => ManifestVerifier.Digest(File.ReadAllBytes(Path.Combine(package, "Installer", "INSTALL-MANIFEST.json")));

    /// <summary>Copies each file the inner manifest lists from Installer/Payload and writes the receipt.</summary>
    static string Lay(string package, string destination, string target)
    {
        var inner = File.ReadAllBytes(Path.Combine(package, "Installer", "INSTALL-MANIFEST.json"));
        var metadata = ReleaseMetadataContract.Read(File.ReadAllBytes(Path.Combine(package, "Installer", "Payload", ReleaseMetadataContract.FileName)));
        Directory.CreateDirectory(destination);
        foreach (var file in UpdateWire.Read<JsonElement>(inner).GetProperty("files").EnumerateObject())
            File.Copy(Path.Combine(package, "Installer", "Payload", file.Name), Path.Combine(destination, file.Name), true);
        File.WriteAllBytes(Path.Combine(destination, "MLDD-INSTALL.json"), UpdateWire.Write(new
        {
            schema = 1, product = metadata.Product, environment = metadata.Environment, release = metadata.Release, helper = metadata.HelperVersion, target,
            manifestSHA256 = ManifestVerifier.Digest(inner), transactionId = Guid.NewGuid().ToString("N"),
        }));
        return ManifestVerifier.Digest(inner);
    }

    static Task<SetupProcessResult> Result(string prefix, object value) =>
        Task.FromResult(new SetupProcessResult(0, "vendor setup output\n" + prefix + System.Text.Encoding.UTF8.GetString(UpdateWire.Write(value)) + "\n"));
}
