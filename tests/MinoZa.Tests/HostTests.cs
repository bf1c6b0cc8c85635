/*
 * Checks that DesktopHostRequest.Parse turns each mode flag plus a UI language into the matching
 * request and refuses malformed command lines with distinct codes. Also checks that automatic mode
 * activates only when run from the installation directory and installs otherwise.
 */
using MinoZa.Updates;

namespace MinoZa.Tests;

public sealed class HostTests
{
    [Fact]
    public void EachFlagParsesToTheModeThatMainRoutes()
    {
        // Each mode flag, followed by the language "el", must give exactly that mode and language.
        foreach (var (flag, mode) in new[] { ("--install", DesktopHostMode.Install), ("--activate", DesktopHostMode.Activate), ("--configure", DesktopHostMode.Configure),
                     ("--updates", DesktopHostMode.Updates), ("--update", DesktopHostMode.Update), ("--recover", DesktopHostMode.Recover), ("--uninstall", DesktopHostMode.Uninstall),
                     ("--repair", DesktopHostMode.Repair), ("--cleanup", DesktopHostMode.Cleanup), ("--check-updates", DesktopHostMode.CheckUpdates), ("--later-update", DesktopHostMode.SnoozeUpdates) })
            Assert.Equal(new DesktopHostRequest(mode, "el"), DesktopHostRequest.Parse([flag, "--ui-language", "el"]));
        // No arguments means automatic mode with no language.
        Assert.Equal(new DesktopHostRequest(DesktopHostMode.Automatic, null), DesktopHostRequest.Parse([]));
        // The cases: an unknown flag, two modes, an unsupported language, a language flag with no
        // value, and a stray argument.
        foreach (var (args, code) in new[] { (new[] { "--staged-update", "x" }, "host_arguments"), (["--update", "--repair"], "host_mode"),
                     (["--ui-language", "de"], "host_language"), (["--ui-language", "en", "--ui-language"], "host_language"), (["--update", "--ui-language", "en", "x"], "host_arguments") })
            Assert.Equal(code, Assert.Throws<InvalidDataException>(() => DesktopHostRequest.Parse(args)).Message);
    }

    [Fact]
    public void AutomaticModeActivatesOnlyFromTheInstallationItself()
    {
        var installation = Path.Combine(Path.GetTempPath(), "MinoZa", "Installation");
        // A trailing directory separator still counts as the installation directory itself.
        Assert.Equal(DesktopHostMode.Activate, ProductDelivery.AutomaticMode(installation + Path.DirectorySeparatorChar, installation));
        Assert.Equal(DesktopHostMode.Install, ProductDelivery.AutomaticMode(Path.Combine(Path.GetTempPath(), "MinoZa", "Setup"), installation));
    }
}
