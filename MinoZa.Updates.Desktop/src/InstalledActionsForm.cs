/*
 * Offers seven actions as a column of buttons; each button stores its mode in Selection and closes
 * the window. The Close button, Escape and the window's own close button leave Selection null,
 * which tells the caller that no choice was made. The window height and the position of the Close
 * button follow from the number of actions.
 */
using MinoZa.Updates;

namespace MinoZa.Updates.Desktop;

/// <summary>
/// The chooser that the automatic route opens when it finds an installation or a trace of an
/// unfinished job. Selection is the chosen mode, or null when the window closes without a choice.
/// </summary>
sealed class InstalledActionsForm : Form
{
    public DesktopHostMode? Selection { get; private set; }

    internal InstalledActionsForm(string language)
    {
        bool el = language == "el";
        (DesktopHostMode Mode, string Text)[] actions =
        [
            (DesktopHostMode.Activate, el ? "Ενεργοποίηση και άνοιγμα του MinoZa" : "Activate and open MinoZa"),
            (DesktopHostMode.Updates, el ? "Ενημερώσεις και σημειώσεις έκδοσης" : "Updates and release notes"),
            (DesktopHostMode.Configure, el ? "Ρυθμίσεις CAD" : "CAD settings"),
            (DesktopHostMode.Recover, el ? "Συνέχιση εγκατάστασης ή ενημέρωσης που διακόπηκε" : "Resume an interrupted installation or update"),
            (DesktopHostMode.Repair, el ? "Επιδιόρθωση της εγκατάστασης" : "Repair the installation"),
            (DesktopHostMode.Uninstall, el ? "Απεγκατάσταση του MinoZa" : "Uninstall MinoZa"),
            (DesktopHostMode.Cleanup, el ? "Απελευθέρωση χώρου" : "Free disk space")
        ];
        // With 7 actions the height is 88 + 7 × 44 + 48 = 444, and the Close button below sits at
        // 88 + 308 = 396.
        MaintenanceUi.Frame(this, "MinoZa", 440, 88 + actions.Length * 44 + 48);
        Controls.Add(new Label { Text = el ? "Το MinoZa είναι εγκατεστημένο σε αυτόν τον υπολογιστή. Τι θέλεις να κάνεις;" : "MinoZa is installed on this computer. What would you like to do?", AutoSize = false, Bounds = new(24, 16, 392, 56) });
        for (var i = 0; i < actions.Length; i++)
        {
            // The mode is copied into a local for each pass, because a handler that captured i
            // would read its final value, actions.Length.
            var mode = actions[i].Mode;
            var button = new Button { Text = actions[i].Text, Bounds = new(24, 80 + i * 44, 392, 36), TextAlign = ContentAlignment.MiddleLeft };
            button.Click += delegate { Selection = mode; Close(); };
            Controls.Add(button);
        }
        var cancel = new Button { Text = el ? "Κλείσιμο" : "Close", Bounds = new(296, 88 + actions.Length * 44, 120, 36) };
        cancel.Click += delegate { Close(); };
        // CancelButton lets Escape close the window with Selection still null.
        Controls.Add(cancel); CancelButton = cancel;
    }
}
