/*
 * Starts from the target and auto-load state that configuration reports, and on Apply runs
 * configuration.Apply on a worker thread with the chosen target and checkbox value. Every input
 * and button is disabled and closing is refused until it ends. After success the status is built
 * from configuration's Target and AutoLoadEnabled read again, so it shows what the configuration
 * now reports. An expected failure shows a message box and leaves its summary and next step in the
 * status.
 */
using MinoZa.Updates;

namespace MinoZa.Updates.Desktop;

/// <summary>The CAD target and the auto-load choice of a prepared configuration, applied with Apply.</summary>
sealed class ConfigurationForm : Form
{
    readonly ComboBox cad = new() { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new(24, 48, 432, 32) };
    readonly CheckBox autoLoad = new() { AutoSize = true, Location = new(24, 96) };
    readonly Label status = new() { AutoSize = false, Bounds = new(24, 132, 432, 72) };
    readonly Button apply = new() { Bounds = new(286, 216, 170, 36) };
    readonly Button close = new() { Bounds = new(24, 216, 120, 36) };
    bool busy;

    internal ConfigurationForm(string language, ProductConfiguration configuration)
    {
        bool el = language == "el";
        MaintenanceUi.Frame(this, "MinoZa — " + (el ? "Ρυθμίσεις CAD" : "CAD settings"), 480, 268);
        Controls.Add(new Label { Text = el ? "Εφαρμογή CAD" : "CAD application", AutoSize = true, Location = new(24, 20) });
        // Index 1 is GstarCAD; every other index is AutoCAD LT.
        cad.Items.AddRange([MaintenanceUi.CadName("AutoCADLT"), MaintenanceUi.CadName("GstarCAD")]); cad.SelectedIndex = configuration.Target == "GstarCAD" ? 1 : 0;
        autoLoad.Text = el ? "Αυτόματη φόρτωση του MinoZa όταν ανοίγει το CAD" : "Load MinoZa automatically when the CAD application starts"; autoLoad.Checked = configuration.AutoLoadEnabled;
        status.Text = el ? "Κλείσε όλα τα CAD πριν εφαρμόσεις μια αλλαγή." : "Close all CAD applications before you apply a change.";
        apply.Text = el ? "Εφαρμογή" : "Apply"; close.Text = el ? "Κλείσιμο" : "Close";
        close.Click += delegate { Close(); };
        apply.Click += async delegate
        {
            // Both values are read on the UI thread before Task.Run, so the worker never touches
            // the controls.
            string target = cad.SelectedIndex == 1 ? "GstarCAD" : "AutoCADLT"; bool enabled = autoLoad.Checked;
            busy = true; apply.Enabled = close.Enabled = cad.Enabled = autoLoad.Enabled = false;
            status.Text = el ? "Εφαρμογή των ρυθμίσεων…" : "Applying the settings…";
            try
            {
                await Task.Run(() => configuration.Apply(target, enabled));
                // The text reads Target and AutoLoadEnabled back from configuration rather than
                // the values that were passed in.
                status.Text = (el ? "Οι ρυθμίσεις εφαρμόστηκαν: " : "The settings were applied: ") + MaintenanceUi.CadName(configuration.Target) + ", " + (configuration.AutoLoadEnabled ? (el ? "με αυτόματη φόρτωση." : "loaded automatically.") : (el ? "χωρίς αυτόματη φόρτωση." : "not loaded automatically."));
            }
            catch (Exception error) when (MaintenanceUi.Expected(error)) { var message = MaintenanceUi.ShowFailure(this, error, language); status.Text = message.Summary + Environment.NewLine + message.NextStep; }
            finally { busy = false; apply.Enabled = close.Enabled = cad.Enabled = autoLoad.Enabled = true; }
        };
        Controls.AddRange([cad, autoLoad, status, apply, close]);
        // Closing is refused while the change is applied.
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
    }
}
