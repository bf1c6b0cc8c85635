/*
 * Runs cleanup.Preview off the UI thread when the window is first shown, lists each candidate
 * checked by default, and enables Remove only when there is at least one. Remove passes the
 * checked items to cleanup.Apply and replaces the list with a report of what was removed and kept.
 * Both steps go through Work, which sets busy and disables Close for the duration, so FormClosing
 * refuses to close while a step runs. A failure of an expected kind is shown in a message box and
 * leaves the window usable.
 */
using MinoZa.Updates;

namespace MinoZa.Updates.Desktop;

/// <summary>
/// Lists what cleanup may remove with its size, passes the user's selection to Apply and then shows
/// what was removed and what was kept.
/// </summary>
sealed class CleanupForm : Form
{
    readonly ProductCleanup cleanup;
    /// <summary>
    /// True only for the exact string "el"; any other language value gives the English texts.
    /// </summary>
    readonly bool el;
    readonly ListView items = new() { View = View.Details, CheckBoxes = true, FullRowSelect = true, Bounds = new(24, 56, 552, 200) };
    readonly Label status = new() { AutoSize = false, Bounds = new(24, 16, 552, 36) };
    readonly TextBox report = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Bounds = new(24, 264, 552, 96) };
    readonly Button remove = new() { Bounds = new(376, 372, 200, 36), Enabled = false };
    readonly Button close = new() { Bounds = new(24, 372, 120, 36) };
    bool busy;

    internal CleanupForm(string language, ProductCleanup cleanup)
    {
        this.cleanup = cleanup; el = language == "el";
        MaintenanceUi.Frame(this, "MinoZa — " + (el ? "Απελευθέρωση χώρου" : "Free disk space"), 600, 424);
        items.Columns.Add(el ? "Είδος" : "Item", 170); items.Columns.Add(el ? "Όνομα" : "Name", 270); items.Columns.Add(el ? "Μέγεθος" : "Size", 90, HorizontalAlignment.Right);
        remove.Text = el ? "Αφαίρεση επιλεγμένων" : "Remove selected"; close.Text = el ? "Κλείσιμο" : "Close";
        close.Click += delegate { Close(); };
        Controls.AddRange([status, items, report, remove, close]);
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        Shown += async delegate
        {
            status.Text = el ? "Αναζήτηση αρχείων που μπορούν να αφαιρεθούν…" : "Looking for files that can be removed…";
            // Null means Preview failed and the message box was already shown, so the list stays
            // empty and Remove stays disabled.
            var preview = await Work(() => cleanup.Preview(), language);
            if (preview is null) return;
            foreach (var item in preview.Candidates)
                items.Items.Add(new ListViewItem([Kind(item.Kind), item.Name, Amount(item.Bytes)]) { Checked = true, Tag = item });
            status.Text = preview.Candidates.Length == 0 ? (el ? "Δεν υπάρχει κάτι για αφαίρεση." : "There is nothing to remove.")
                : (el ? "Μπορούν να αφαιρεθούν " : "Can be removed: ") + Amount(preview.Bytes) + (el ? ". Τα στοιχεία ανάκτησης που χρειάζονται διατηρούνται." : ". Recovery files that are still needed are kept.");
            report.Text = Lines(el ? "Διατηρούνται:" : "Kept:", preview.Preserved);
            remove.Enabled = preview.Candidates.Length > 0;
        };
        remove.Click += async delegate
        {
            // The cast cannot meet a missing Tag here, because every row was added with its item
            // in the Shown handler.
            MaintenanceCleanupItem[] selected = [.. items.CheckedItems.Cast<ListViewItem>().Select(row => (MaintenanceCleanupItem)row.Tag!)];
            // With nothing checked the click does nothing and Remove stays enabled.
            if (selected.Length == 0) return;
            remove.Enabled = false;
            // Only the checked items are passed; the two other arrays are given empty.
            var done = await Work(() => cleanup.Apply(new(selected, [], [])), language);
            // On failure the list is kept and Remove is enabled again so the user can retry.
            if (done is null) { remove.Enabled = true; return; }
            // Clearing the list after success means removed items cannot be selected again, while
            // Remove stays disabled.
            items.Items.Clear();
            status.Text = (el ? "Η εκκαθάριση ολοκληρώθηκε. Αφαιρέθηκαν " : "Cleanup finished. Removed: ") + done.Removed.Length + (el ? " στοιχεία." : " items.");
            report.Text = Lines(el ? "Αφαιρέθηκαν:" : "Removed:", done.Removed) + Environment.NewLine + Lines(el ? "Διατηρούνται:" : "Kept:", done.Preserved);
        };
    }

    /// <summary>Runs one step off the UI thread; a failure is shown and gives null.</summary>
    async Task<MaintenanceCleanupReport?> Work(Func<MaintenanceCleanupReport> step, string language)
    {
        // Busy and Close are restored in finally on success and on failure alike; an exception
        // that Expected rejects still propagates from the await.
        busy = true; close.Enabled = false;
        try { return await Task.Run(step); }
        catch (Exception error) when (MaintenanceUi.Expected(error)) { status.Text = MaintenanceUi.ShowFailure(this, error, language).Summary; return null; }
        finally { busy = false; close.Enabled = true; }
    }

    /// <summary>Report entries read "kind/name".</summary>
    string Lines(string heading, string[] entries) => entries.Length == 0 ? "" :
        heading + Environment.NewLine + string.Join(Environment.NewLine, entries.Select(entry => entry.Split('/', 2) is [var kind, var name] ? "  " + Kind(kind) + ": " + name : "  " + entry));

    /// <summary>
    /// An unknown kind is shown as it stands.
    /// </summary>
    string Kind(string kind) => kind switch
    {
        "package" => el ? "Ληφθέν πακέτο" : "Downloaded package",
        "stage" => el ? "Προετοιμασμένη ενημέρωση" : "Prepared update",
        "backup" => el ? "Αντίγραφο ασφαλείας" : "Backup",
        "catalog" => el ? "Κατάλογος εκδόσεων" : "Release catalog",
        "cache" => el ? "Φάκελος ενημερώσεων" : "Update folder",
        _ => kind
    };

    /// <summary>
    /// Kilobytes round up with a floor of 1: 0 bytes gives "1 KB", 1536 gives (1536+1023)/1024 = "2
    /// KB", and 3,145,728 gives "3.0 MB".
    /// </summary>
    static string Amount(long bytes) => bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB" : bytes >= 1L << 20 ? $"{bytes / (double)(1L << 20):0.0} MB" : $"{Math.Max(1, (bytes + 1023) / 1024)} KB";
}
