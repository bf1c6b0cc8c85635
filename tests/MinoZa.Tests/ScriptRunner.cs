using System.Text.Json;
using MinoZa.Updates;

namespace MinoZa.Tests;

/// <summary>
/// Plays the vendor's setup scripts at the runner seams: Install-Code.ps1 (Install, Update, Recover)
/// lays the package's payload into the installation with its MLDD-INSTALL.json receipt; every common
/// mode records the auto-load choice under the choice root; INSTALL-LICENSED.ps1 lays the files into
/// its destination. Each prints its one result line.
/// </summary>
internal sealed class ScriptRunner(string installation, string choice) : ICommonSetupProcessRunner, IFileSetupProcessRunner
{
    /// <summary>When set, the result line names this target instead of the one asked for.</summary>
    public string? ReportedTarget;
    public readonly List<(string Script, DesktopHostMode Mode)> Runs = [];

    public Task<SetupProcessResult> Run(string verifiedScript, DesktopHostMode mode, string? target, bool autoLoadEnabled, CancellationToken cancellation)
    {
        Runs.Add((verifiedScript, mode));
        bool lays = mode is DesktopHostMode.Install or DesktopHostMode.Update or DesktopHostMode.Recover;
        string manifest = lays ? Lay(Path.GetDirectoryName(verifiedScript)!, installation, target!) : Digest(Path.GetDirectoryName(verifiedScript)!);
        Directory.CreateDirectory(choice);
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
