using System.Text.Json;
using System.Text.RegularExpressions;

namespace MinoZa.Updates;

public static partial class InstalledStateProvider
{
    /// <summary>
    /// The record of the auto-load choice that the setup script keeps under the choice root.
    /// </summary>
    public const string ChoiceFile = "choice.json";

    /// <summary>
    /// Reads the auto-load choice recorded for the installed product under the choice root. The
    /// registration journals sit beside it, one attempt directory named by 32 lowercase hex
    /// characters each: while any attempt is unfinished the recorded choice is not settled, so this
    /// throws; a journal in an unknown state is refused.
    /// </summary>
    public static bool ReadChoice(VerifiedInstalledRelease installed, string choiceRoot, CancellationToken cancellation = default)
    {
        PackageStager.AssertNoReparseAncestors(choiceRoot);
        foreach (var attempt in Directory.EnumerateDirectories(choiceRoot))
        {
            cancellation.ThrowIfCancellationRequested();
            if (!Regex.IsMatch(Path.GetFileName(attempt), "\\A[a-f0-9]{32}\\z")) continue;
            var journalPath = Path.Combine(attempt, "journal.json");
            if (!File.Exists(journalPath)) continue;
            var state = UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(journalPath), 65_536).GetProperty("state").GetString();
            if (state is "committed" or "rolled-back") continue;
            if (state is "preparing" or "applying" or "recovery-required") throw new IOException("registration_pending");
            throw new InvalidDataException("registration_journal");
        }
        // The record must belong to this product and the installed target.
        var choice = UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(Path.Combine(choiceRoot, ChoiceFile)), 65_536);
        if (choice.GetProperty("schema").GetInt32() != 1 || choice.GetProperty("product").GetString() != installed.Metadata.Product ||
            choice.GetProperty("target").GetString() != installed.Target)
            throw new InvalidDataException("registration_choice");
        return choice.GetProperty("enabled").GetBoolean();
    }
}
