/*
 * Extracts an installer's result from its text output and turns it into a user-facing message.
 * Parse looks for exactly one line carrying the marker prefix and deserializes the JSON after it
 * without regard to property-name case. It rejects any schema, target, state or kind outside fixed
 * sets. Message picks localized strings from the validated auto-load state, so it expects Parse to
 * have run first.
 */
#nullable enable
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MinoZa.Activation;

internal sealed record InstallOutcome(int Schema, string Target, bool ConfigureOnly, AutoLoadOutcome AutoLoad)
{
    internal const string Prefix = "MLDD_INSTALL_RESULT=";

    internal static InstallOutcome Parse(string text)
    {
        // Trimming each line also strips a trailing carriage return, so output with CRLF line
        // endings still matches the prefix.
        var marked = text.Split('\n')
            .Select(s => s.Trim())
            .Where(s => s.StartsWith(Prefix, StringComparison.Ordinal))
            .ToArray();

        if (marked.Length != 1)
            throw new InvalidDataException("installation_result");

        var result = JsonSerializer.Deserialize<InstallOutcome>(marked[0][Prefix.Length..], new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidDataException("installation_result");

        if (result.Schema != 1 ||
            result.Target is not "AutoCADLT" and not "GstarCAD" ||
            result.AutoLoad is null ||
            result.AutoLoad.State is not "registered" and not "disabled" and not "conflict" and not "cad-not-found" ||
            result.AutoLoad.Kind is not "AutoCADLTBundle" and not "AutoCADLTUserStartup" and not "GstarUserStartup" and not "None")
        {
            throw new InvalidDataException("installation_result");
        }

        // A registered auto-load that was never requested is inconsistent, so it is rejected.
        if (result.AutoLoad.State == "registered" && !result.AutoLoad.Requested)
            throw new InvalidDataException("installation_result");

        return result;
    }

    internal string Message(bool activated, string language = "el")
    {
        var text = ActivationUiText.For(language);
        var activatedPrefix = activated ? text["Activated"] : "";

        // Only the user-startup kind changes the registered text; e.g. activated with a registered
        // user-startup kind gives the Activated text then LtStartup, while conflict falls to the
        // default arm.
        var autoLoadMessage = AutoLoad.State switch
        {
            "registered" when AutoLoad.Kind == "AutoCADLTUserStartup" => text["LtStartup"],
            "registered" => text["Registered"],
            "disabled" => text["Disabled"],
            "cad-not-found" => text["CadNotFound"],
            _ => text["Conflict"]
        };

        return activatedPrefix + autoLoadMessage;
    }
}
