/*
 * Holds the update window's user-facing text in English and Greek and picks one set by language.
 * Callers get an instance through For, which checks an explicit language code or, when none is
 * given, the current UI culture, and returns a shared static instance.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using MinoZa.Updates;

namespace MinoZa.Updates.Desktop;

/// <summary>
/// Each positional parameter is one piece of window text, so both static instances must pass their
/// strings in exactly this parameter order, or labels land on the wrong controls.
/// </summary>
internal sealed record UpdateUiText(
    string Language,
    string Title,
    string DemoSuffix,
    string Check,
    string Download,
    string Later,
    string CheckFailed,
    string DownloadProgress,
    string NoHistory,
    string Published,
    string DemoContent,
    string Additions,
    string Improvements,
    string Fixes,
    string DemoReady,
    string Ready,
    string CoverageRequired,
    string Incompatible,
    string Expired,
    string Current,
    string DemoIdle,
    string Idle,
    string DownloadFailed)
{
    /// <summary>
    /// This is the fallback returned for every language that is not Greek.
    /// </summary>
    private static readonly UpdateUiText English = new(
        "en",
        "MinoZa — What's new",
        " (local demo)",
        "Check for updates",
        "Download update",
        "Later",
        "The check could not finish. You can try again.",
        "Download",
        "No saved release notes are available.",
        "Published",
        "Sample content",
        "Additions",
        "Improvements",
        "Fixes",
        "The demo download was verified. The sample package cannot be installed.",
        "The update is ready. Save your drawings and close all CAD applications.",
        "Your license coverage for this release needs to be confirmed.",
        "This update is not compatible with your installation.",
        "The notes are saved. Check again before downloading.",
        "You already have this or a newer version.",
        "Local demo · your MinoZa installation is unchanged.",
        "Review the changes before you choose to download.",
        "The download could not finish. Your installation is unchanged.");

    /// <summary>
    /// Same argument order as English, with Greek translations of each string.
    /// </summary>
    private static readonly UpdateUiText Greek = new(
        "el",
        "MinoZa — Τι νέο υπάρχει",
        " (τοπική επίδειξη)",
        "Έλεγχος ενημερώσεων",
        "Λήψη ενημέρωσης",
        "Αργότερα",
        "Ο έλεγχος δεν ολοκληρώθηκε. Μπορείς να ξαναδοκιμάσεις.",
        "Λήψη",
        "Δεν υπάρχουν αποθηκευμένες σημειώσεις έκδοσης.",
        "Δημοσίευση",
        "Ενδεικτικό περιεχόμενο",
        "Προσθήκες",
        "Βελτιώσεις",
        "Διορθώσεις",
        "Η δοκιμαστική λήψη επαληθεύτηκε. Το πακέτο επίδειξης δεν εγκαθίσταται.",
        "Η ενημέρωση είναι έτοιμη. Αποθήκευσε τα σχέδια και κλείσε όλα τα CAD.",
        "Χρειάζεται επιβεβαίωση ότι η άδειά σου καλύπτει αυτή την έκδοση.",
        "Αυτή η ενημέρωση δεν είναι συμβατή με την εγκατάστασή σου.",
        "Οι σημειώσεις διατηρούνται. Χρειάζεται νέος έλεγχος πριν από λήψη.",
        "Χρησιμοποιείς ήδη αυτή ή νεότερη έκδοση.",
        "Τοπική επίδειξη · δεν αλλάζει η εγκατάσταση του MinoZa.",
        "Μπορείς να δεις τις αλλαγές πριν επιλέξεις τη λήψη.",
        "Η λήψη δεν ολοκληρώθηκε. Η εγκατάστασή σου παραμένει όπως ήταν.");

    internal static UpdateUiText For(string? language = null)
    {
        // Only null falls back to the current UI culture. An empty string is kept as given,
        // matches neither Greek test and so yields English; the invariant culture's empty name
        // does the same.
        var cultureName = language ?? CultureInfo.CurrentUICulture.Name;
        // For example, "el" and "EL-gr" select Greek, while "ell" or "en-US" fall to English,
        // because the prefix test requires the hyphen.
        return cultureName.Equals("el", StringComparison.OrdinalIgnoreCase) ||
            cultureName.StartsWith("el-", StringComparison.OrdinalIgnoreCase)
                ? Greek
                : English;
    }
}
