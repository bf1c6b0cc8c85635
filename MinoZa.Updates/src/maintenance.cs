/*
 * Maps maintenance errors to a stable code with a Greek or English message and suggested action,
 * and checks running processes before files are replaced. Describe takes the code from a
 * MaintenanceFailure, from the exception type, or from the message text, then looks it up in one
 * table. WaitForClosed samples the process list on a worker thread. A running CAD fails at once,
 * while helper sessions are polled until they exit or time runs out. The failure is thrown as a
 * MaintenanceFailure carrying its code, which Describe can translate.
 */
namespace MinoZa.Updates;
using System.Diagnostics;

public static class MaintenanceMessages
{
    /// <summary>
    /// Each code maps to a Greek message, an English message, a Greek action and an English action.
    /// Describe indexes this table directly, so every code it can produce must be a key here.
    /// </summary>
    static readonly Dictionary<string, (string El, string En, string ElAction, string EnAction)> Messages = new()
    {
        ["cad_running"] = ("Το CAD είναι ακόμη ανοικτό.", "CAD is still running.", "Αποθηκεύστε τη δουλειά σας, κλείστε όλα τα CAD κανονικά και δοκιμάστε ξανά.", "Save your work, close all CAD applications normally, then retry."),
        ["helper_sessions_pending"] = ("Οι βοηθητικές συνεδρίες MinoZa δεν έχουν κλείσει ακόμη.", "MinoZa helper sessions have not closed yet.", "Περιμένετε λίγα δευτερόλεπτα και πατήστε Επανάληψη. Αν επιμένει με όλα τα CAD κλειστά, αποθηκεύστε τη δουλειά σας και επανεκκινήστε τα Windows.", "Wait a few seconds and retry. If this persists with all CAD applications closed, save your work and restart Windows."),
        ["process_inventory_unknown"] = ("Δεν ήταν δυνατή η επιβεβαίωση ότι οι εφαρμογές έκλεισαν.", "The application process check could not be completed.", "Δεν ξεκίνησε αντικατάσταση αρχείων. Δοκιμάστε ξανά ή αντιγράψτε τα στοιχεία υποστήριξης.", "File replacement has not started. Retry or copy the support details."),
        ["files_busy"] = ("Αρχεία χρησιμοποιούνται από άλλη διεργασία.", "Files are in use by another process.", "Κλείστε τα υπόλοιπα παράθυρα CAD/MinoZa και δοκιμάστε ξανά.", "Close other CAD/MinoZa windows and retry."),
        ["disk_space"] = ("Δεν υπάρχει αρκετός ελεύθερος χώρος.", "There is not enough free disk space.", "Ελευθερώστε χώρο χωρίς να διαγράψετε τα στοιχεία ανάκτησης και δοκιμάστε ξανά.", "Free disk space without deleting recovery files, then retry."),
        ["original_required"] = ("Χρειάζεται το αρχικό επαληθευμένο πακέτο.", "The verified original package is required.", "Ανοίξτε το Setup της εγκατεστημένης έκδοσης και επιλέξτε λήψη ή το αρχικό ZIP μαζί με το αρχείο επαλήθευσής του.", "Open Setup for the installed version and download or select the original ZIP and its verification file."),
        ["original_mismatch"] = ("Το πακέτο δεν αντιστοιχεί στην εγκατεστημένη έκδοση.", "This package does not match the installed version.", "Χρησιμοποιήστε το αρχικό Setup της ίδιας έκδοσης. Για αλλαγή έκδοσης επιλέξτε Ενημερώσεις.", "Use the original Setup for the same version. To change versions, choose Updates."),
        ["package_invalid"] = ("Τα αρχεία δεν πέρασαν την επαλήθευση.", "The files did not pass verification.", "Χρησιμοποιήστε επίσημο αντίγραφο του πακέτου. Μην παρακάμπτετε τους ελέγχους ασφαλείας.", "Use an official copy of the package. Do not bypass security checks."),
        ["repair_required"] = ("Η εγκατάσταση έχει ελλιπή ή αλλαγμένα αρχεία.", "The installation has missing or changed files.", "Ανοίξτε το αρχικό Setup και επιλέξτε Επιδιόρθωση.", "Open the original Setup and choose Repair."),
        ["maintenance_pending"] = ("Μια προηγούμενη συντήρηση δεν ολοκληρώθηκε.", "A previous maintenance operation is incomplete.", "Συνεχίστε την ίδια ενέργεια από το αρχικό Setup: Επαναφορά, Επιδιόρθωση ή Απεγκατάσταση.", "Resume the same action from the original Setup: Recover, Repair or Uninstall."),
        ["cad_profile_missing"] = ("Δεν βρέθηκε έτοιμο προφίλ του επιλεγμένου CAD.", "No usable profile was found for the selected CAD.", "Ανοίξτε το υποστηριζόμενο CAD μία φορά, κλείστε το και δοκιμάστε ξανά.", "Open the supported CAD once, close it, then retry."),
        ["cad_configuration_conflict"] = ("Οι ρυθμίσεις εκκίνησης CAD χρειάζονται έλεγχο.", "CAD startup settings need review.", "Υπάρχουν άγνωστες ή αλλαγμένες καταχωρίσεις. Διατηρήστε τις και επικοινωνήστε με την υποστήριξη.", "Unknown or modified entries were preserved. Contact support."),
        ["registration_conflict"] = ("Υπάρχει διαφορετική καταχώριση εφαρμογής στα Windows.", "A conflicting Windows application entry exists.", "Η καταχώριση διατηρήθηκε. Επικοινωνήστε με την υποστήριξη.", "The entry was preserved. Contact support."),
        ["path_conflict"] = ("Η δομή φακέλων χρειάζεται έλεγχο.", "The folder layout needs review.", "Δεν αντικαταστάθηκαν άγνωστοι φάκελοι ή σύνδεσμοι. Επικοινωνήστε με την υποστήριξη.", "Unknown folders or links were preserved. Contact support."),
        ["access_denied"] = ("Δεν επιτρέπεται η πρόσβαση σε ένα αρχείο.", "A file could not be accessed.", "Ελέγξτε τα δικαιώματα ή την καραντίνα του antivirus. Διατηρήστε τα στοιχεία ανάκτησης.", "Check file permissions or antivirus quarantine. Keep recovery files."),
        ["network_unavailable"] = ("Δεν ήταν δυνατή η λήψη του πακέτου.", "The package could not be downloaded.", "Ελέγξτε τη σύνδεση ή χρησιμοποιήστε το αρχικό offline πακέτο.", "Check your connection or use the original offline package."),
        ["cancelled"] = ("Η ενέργεια ακυρώθηκε.", "The operation was cancelled.", "Μπορείτε να ξεκινήσετε ξανά όταν είστε έτοιμοι.", "You can start again when ready."),
        ["operation_failed"] = ("Η διαδικασία δεν ολοκληρώθηκε.", "The operation did not complete.", "Κρατήστε τα στοιχεία ανάκτησης και αντιγράψτε τα στοιχεία υποστήριξης. Κλείστε και ανοίξτε ξανά το αρχικό Setup.", "Keep recovery files and copy support details. Close and reopen the original Setup.")
    };
    /// <summary>
    /// Exact, case-sensitive key lookup that is true only for the codes listed in the table.
    /// </summary>
    internal static bool Known(string code) => Messages.ContainsKey(code);
    /// <summary>
    /// A language of exactly "el" selects Greek, and any other value gives English.
    /// </summary>
    public static MaintenanceMessage Describe(Exception error, string language)
    {
        var m = error.Message;
        // The first match wins, and type checks run before message checks, so a
        // FileNotFoundException whose message mentions "space" still gives repair_required.
        // "space" is matched ignoring case, but "busy", "link", "signature" and "hash" are
        // case-sensitive substrings, and the rest are exact matches. For example, "Disk space low"
        // gives disk_space, and "retained_package_missing_or_changed" gives original_required. A
        // CryptographicException whose message contains "link" gives path_conflict, because that
        // test comes first. Anything unmatched gives operation_failed.
        var code = error is MaintenanceFailure coded ? coded.Code
            : error is OperationCanceledException ? "cancelled"
            : error is UnauthorizedAccessException ? "access_denied"
            : error is FileNotFoundException ? "repair_required"
            : error is HttpRequestException ? "network_unavailable"
            : m.Contains("space", StringComparison.OrdinalIgnoreCase) ? "disk_space"
            : m.Contains("busy", StringComparison.Ordinal) || m == "installation_maintenance" ? "files_busy"
            : m == "pending_installation" || m == "installation_recovery_required" ? "maintenance_pending"
            : m == "maintenance_original_required" || m == "retained_package_missing" || m == "retained_package_missing_or_changed" ? "original_required"
            : m == "repair_original_mismatch" || m == "product_delivery_build" || m == "product_delivery_catalog" ? "original_mismatch"
            : m == "managed_file_changed" || m == "uninstall_file_changed" ? "repair_required"
            : m.Contains("link", StringComparison.Ordinal) || m.EndsWith("path_conflict", StringComparison.Ordinal) ? "path_conflict"
            : error is System.Security.Cryptography.CryptographicException || m.Contains("signature", StringComparison.Ordinal) || m.Contains("hash", StringComparison.Ordinal) || m == "product_original_archive" ? "package_invalid"
            : "operation_failed";
        // Every literal code above is a key, so only a code carried by a MaintenanceFailure can be
        // absent, and the indexer would then throw.
        var e = Messages[code];
        return new(code, language == "el" ? e.El : e.En, language == "el" ? e.ElAction : e.EnAction);
    }
}

public static class MaintenanceProcesses
{
    /// <summary>
    /// Uses the live process list, sampled every 200 ms for up to 8 seconds.
    /// </summary>
    public static Task WaitForClosed(CancellationToken cancellation = default)
        => WaitForClosed(Observe, TimeSpan.FromSeconds(8), TimeSpan.FromMilliseconds(200), cancellation);

    /// <summary>
    /// observe returns null when nothing blocks the operation, and a failure code otherwise.
    /// Timeout is checked only after a sample, so one last observation is always taken. With 8 s
    /// and 200 ms, that makes about 40 samples plus the time each observation takes. Cancellation
    /// surfaces as OperationCanceledException, which Describe maps to cancelled.
    /// </summary>
    internal static async Task WaitForClosed(Func<string?> observe, TimeSpan timeout, TimeSpan poll, CancellationToken cancellation = default)
    {
        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            // The token can stop the task from starting but does not interrupt an observation
            // already running.
            var failure = await Task.Run(observe, cancellation);
            if (failure is null) return;
            // Only helper_sessions_pending is retried, and any other code is thrown at once.
            if (failure != "helper_sessions_pending" || elapsed.Elapsed >= timeout)
                throw new MaintenanceFailure(failure);
            await Task.Delay(poll, cancellation);
        }
    }

    static string? Observe()
    {
        // Off Windows the check reports an unknown inventory instead of a clear result.
        if (!OperatingSystem.IsWindows()) return "process_inventory_unknown";
        // Starts empty so the finally block has an array to dispose if GetProcesses throws.
        Process[] processes = Array.Empty<Process>();
        // Reading ProcessName of a process that has already exited can throw
        // InvalidOperationException, which turns the whole check into process_inventory_unknown.
        // Other exception types propagate.
        try { processes = Process.GetProcesses(); return Classify(processes.Select(p => p.ProcessName)); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
        { return "process_inventory_unknown"; }
        finally { foreach (var p in processes) p.Dispose(); }
    }

    /// <summary>
    /// Names are compared ignoring case and without an extension. ["MinoZaCadSession", "ACAD"]
    /// gives cad_running, ["MinoZaCadSession"] gives helper_sessions_pending, and an empty list
    /// gives null.
    /// </summary>
    internal static string? Classify(IEnumerable<string> names)
    {
        var helpers = false;
        foreach (var name in names)
        {
            if (name.Equals("acad", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("acadlt", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("gcad", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("gstarcad", StringComparison.OrdinalIgnoreCase))
                return "cad_running";
            // Scanning continues after a helper is seen, so a later CAD name still takes priority.
            helpers |= name.Equals("MinoZaCadSession", StringComparison.OrdinalIgnoreCase);
        }
        return helpers ? "helper_sessions_pending" : null;
    }
}
