/*
 * Picks a title, button text and prompt by mode, and treats every mode other than Recover,
 * Uninstall and Repair as an update. The action button is shown only when the flow is prepared.
 * Run calls flow.Run(mode) on a worker thread while busy refuses closing. An expected failure is
 * shown and kept for the support button; a result ready for handoff closes the window, and any
 * other result hides the action and reports completion, with the auto-load state when the result
 * carries one.
 */
using MinoZa.Updates;

namespace MinoZa.Updates.Desktop;

/// <summary>
/// Shows the installed release and target that a prepared flow works on, runs the flow in its mode
/// on the user's confirmation and shows the result. A result that hands the job to a staged copy
/// sets HandoffAccepted and closes the window, so that the host exits and the copy can go on.
/// The staged copy's own window (staged) starts at once: the user confirmed in the installed host.
/// </summary>
sealed class MaintenanceForm : Form
{
    readonly DesktopHostMode mode;
    readonly string language;
    readonly DesktopMaintenanceFlow flow;
    readonly bool staged;
    readonly Label status = new() { AutoSize = false, Bounds = new(24, 112, 452, 96) };
    readonly Button action = new() { Bounds = new(226, 220, 250, 36) };
    readonly Button close = new() { Bounds = new(24, 220, 120, 36) };
    readonly Button support = new() { Bounds = new(24, 268, 452, 32), Visible = false };
    /// <summary>
    /// Holds the most recent expected failure; a later successful run does not clear it, but the
    /// support button is hidden until a new failure occurs.
    /// </summary>
    MaintenanceMessage? failure;
    bool busy;
    public bool HandoffAccepted { get; private set; }

    internal MaintenanceForm(DesktopHostMode mode, string language, DesktopMaintenanceFlow flow, bool staged)
    {
        this.mode = mode; this.language = language; this.flow = flow; this.staged = staged;
        bool el = language == "el";
        var (title, verb, prompt) = mode switch
        {
            DesktopHostMode.Recover => (el ? "Επαναφορά" : "Recovery", el ? "Επαναφορά" : "Recover", el ? "Η εργασία που διακόπηκε θα ολοκληρωθεί ή θα αναιρεθεί." : "The interrupted job will be completed or rolled back."),
            DesktopHostMode.Uninstall => (el ? "Απεγκατάσταση" : "Uninstall", el ? "Απεγκατάσταση" : "Uninstall", el ? "Το MinoZa θα αφαιρεθεί. Τα σχέδια και τα προσωπικά σου δεδομένα διατηρούνται." : "MinoZa will be removed. Your drawings and personal data are kept."),
            DesktopHostMode.Repair => (el ? "Επιδιόρθωση" : "Repair", el ? "Επιδιόρθωση" : "Repair", el ? "Τα αρχεία του MinoZa θα αποκατασταθούν από το αρχικό πακέτο. Τα προσωπικά σου δεδομένα διατηρούνται." : "The MinoZa files will be restored from the original package. Your personal data is kept."),
            _ => (el ? "Ενημέρωση" : "Update", el ? "Εγκατάσταση ενημέρωσης" : "Install update", el ? "Η ενημέρωση θα εγκατασταθεί." : "The update will be installed.")
        };
        MaintenanceUi.Frame(this, "MinoZa — " + title, 500, 312);
        // Settings may be null; without an installation the heading shows the interrupted first
        // install text when IsInitialRecovery is set, and is otherwise empty.
        var installed = flow.Settings?.Installation;
        Controls.Add(new Label
        {
            AutoSize = false, Bounds = new(24, 20, 452, 80), Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Text = installed is not null ? (el ? "Εγκατεστημένη έκδοση: " : "Installed release: ") + installed.Metadata.Version + Environment.NewLine + "CAD: " + MaintenanceUi.CadName(installed.Target)
                : flow.IsInitialRecovery ? (el ? "Μια πρώτη εγκατάσταση διακόπηκε." : "A first installation was interrupted.") : ""
        });
        // When the flow is not prepared the action button stays hidden, so Close is the only way
        // forward.
        status.Text = !flow.Prepared ? (el ? "Δεν υπάρχει διαθέσιμο επαληθευμένο πακέτο για αυτή την ενέργεια." : "No verified package is available for this action.")
            : prompt + Environment.NewLine + (el ? "Αποθήκευσε τα σχέδια και κλείσε όλα τα CAD πριν συνεχίσεις." : "Save your drawings and close all CAD applications before you continue.");
        action.Text = verb; action.Visible = flow.Prepared; action.Click += async delegate { await Run(); };
        close.Text = el ? "Κλείσιμο" : "Close"; close.Click += delegate { Close(); };
        support.Text = el ? "Αντιγραφή στοιχείων υποστήριξης" : "Copy support details";
        // mode.ToString() passes the enum member name, for example "Repair".
        support.Click += delegate { if (failure is not null) Clipboard.SetText(failure.SupportText(mode.ToString(), language)); };
        Controls.AddRange([status, action, close, support]);
        // Closing is refused while the job runs: a script stopped half way leaves work for recovery.
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        // The staged window starts the job as soon as it is shown, and only when a verified
        // package is prepared.
        if (staged && flow.Prepared) Shown += async delegate { await Run(); };
    }

    async Task Run()
    {
        bool el = language == "el";
        // Support is hidden at each start so that it only appears again after a new failure.
        busy = true; action.Enabled = close.Enabled = false; support.Visible = false;
        status.Text = el ? "Σε εξέλιξη… Μην κλείσεις τον υπολογιστή." : "Working… Do not turn off the computer.";
        MaintenanceResult? result = null;
        // On an expected failure result stays null; any other exception leaves Run after the
        // finally block.
        try { result = await Task.Run(() => flow.Run(mode)); }
        catch (Exception error) when (MaintenanceUi.Expected(error))
        {
            failure = MaintenanceUi.ShowFailure(this, error, language);
            status.Text = failure.Summary + Environment.NewLine + failure.NextStep; support.Visible = true;
        }
        finally { busy = false; close.Enabled = true; }
        // After a failure only the installed host re-enables the action; a staged window cannot
        // retry from here.
        if (result is null) { action.Enabled = !staged; return; }
        // Close succeeds here because the finally block has already cleared busy.
        if (result.HandoffReady) { HandoffAccepted = true; Close(); return; }
        action.Visible = false;
        // AutoLoadEnabled is a nullable flag; null adds nothing, while true with Target "GstarCAD"
        // adds the line "Auto-load in GstarCAD 2025: on".
        status.Text = mode switch
        {
            DesktopHostMode.Recover => el ? "Η εγκατάσταση αποκαταστάθηκε." : "The installation was recovered.",
            DesktopHostMode.Uninstall => el ? "Το MinoZa αφαιρέθηκε. Τα σχέδια και τα προσωπικά σου δεδομένα διατηρήθηκαν." : "MinoZa was removed. Your drawings and personal data were kept.",
            DesktopHostMode.Repair => el ? "Η εγκατάσταση επιδιορθώθηκε. Τα προσωπικά σου δεδομένα διατηρήθηκαν." : "The installation was repaired. Your personal data was kept.",
            _ => el ? "Η ενημέρωση εγκαταστάθηκε." : "The update is installed."
        } + (result.AutoLoadEnabled is { } on ? Environment.NewLine + (el ? "Αυτόματη φόρτωση στο " : "Auto-load in ") + MaintenanceUi.CadName(result.Target) + ": " + (on ? (el ? "ενεργή" : "on") : (el ? "ανενεργή" : "off")) : "");
    }
}
