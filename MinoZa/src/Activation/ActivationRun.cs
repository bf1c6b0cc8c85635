using System.Net.Http;
using System.Text.Json;
using MinoZa.Updates;

namespace MinoZa.Activation;
sealed partial class ActivationForm
{
    /// <summary>The per-user installation that setup writes and activation licenses.</summary>
    static string Installation => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MinoZa", "DuctDesign", "Production");
    /// <summary>
    /// The Install / Activate button's work and, with configure, Configure loading's. A bad code is
    /// refused before anything runs or is sent; configuring needs no code. Setup goes through the
    /// host's reviewedSetup when one was handed in, else through the Install-Code.ps1 beside this
    /// program; activation then goes through ActivationService. Once completed, the action button
    /// closes the window.
    /// </summary>
    async Task Run(bool configure = false)
    {
        if (busy) return;
        if (completed) { Close(); return; }
        string activationCode = "";
        if (!configure)
            try { activationCode = ActivationService.Normalize(code.Text); }
            catch (InvalidDataException) { SetStatus(t => t["CodeFormat"]); return; }
        string target = cad.SelectedIndex == 1 ? "GstarCAD" : "AutoCADLT"; bool enabled = autoLoad.Checked;
        string failure = configure ? "ConfigureFailed" : "InstallFailed";
        busy = true; Lock(true);
        SetStatus(t => t[configure ? "Configuring" : setup ? "Installing" : "Activating"]);
        try
        {
            InstallOutcome? outcome = null;
            if (setup || configure)
            {
                outcome = InstallOutcome.Parse(await (reviewedSetup ?? RunSetup)(target, enabled, configure));
            }
            if (!configure)
            {
                failure = "ActivationFailed"; SetStatus(t => t["Activating"]);
                using var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });
                await new ActivationService(Installation, VerifiedStateStore.ReadTrust(Installation), http).Activate(activationCode);
            }
            completed = true;
            SetStatus(outcome is null ? t => t["Ready"] : t => outcome.Message(!configure, t.Language));
        }
        catch (Exception ex) when (Expected(ex))
        {
            if (ex is InvalidDataException { Message: "existing_personal_license" }) failure = "OtherLicense";
            SetStatus(t => t[failure]);
        }
        finally { busy = false; Lock(false); }
        if (!completed) return;
        folder.Tag = Installation; folder.Visible = true; this.configure.Visible = false;
        RenderLanguage();
    }
    void Lock(bool running) => action.Enabled = configure.Enabled = code.Enabled = cad.Enabled = autoLoad.Enabled = !running;
    /// <summary>Without a host, the setup mode's own Install-Code.ps1 runs through the Windows setup runner.</summary>
    static async Task<string> RunSetup(string target, bool enabled, bool configure)
    {
        var run = await new WindowsCommonSetupProcessRunner().Run(Path.Combine(AppContext.BaseDirectory, "Install-Code.ps1"),
            configure ? DesktopHostMode.Configure : DesktopHostMode.Install, target, enabled, CancellationToken.None);
        if (run.ExitCode != 0 || run.Output.Length > 65_536) throw new InvalidDataException(configure ? "configuration_failed" : "installation_failed");
        return run.Output;
    }
    static bool Expected(Exception e) => e is InvalidDataException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException or FormatException
        or KeyNotFoundException or InvalidOperationException or ArgumentException or HttpRequestException or OperationCanceledException or System.ComponentModel.Win32Exception;
}
