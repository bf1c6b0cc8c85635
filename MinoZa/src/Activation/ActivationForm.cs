/*
 * Builds a fixed-size dialog that collects a code and, in setup mode, a CAD choice and an
 * auto-load option, then hands the work to Run from the action button, or to Run(true) from the
 * configure button. Setup mode comes from forceSetup or, failing that, from whether
 * Install-Code.ps1 sits beside the executable, and it changes the layout and the button labels.
 * All visible text is looked up by key in the current ActivationUiText. The status is held as a
 * function of that text, so a language switch can redraw it without losing it. Preview mode skips
 * the saved preferences, the registry probe and the install marker check.
 */
using System.Diagnostics;
using MinoZa.Desktop.Shared;
using MinoZa.Licensing.Lab;
namespace MinoZa.Activation;
sealed partial class ActivationForm : Form
{
    /// <summary>
    /// Masked by default; the show checkbox clears UseSystemPasswordChar while it is checked.
    /// </summary>
    readonly TextBox code = new() { UseSystemPasswordChar = true };
    readonly ComboBox cad = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly Label status = new() { AutoSize = false };
    readonly Button action = new(); readonly CheckBox autoLoad = new() { Checked = true, AutoSize = true };
    readonly Button configure = new();
    readonly Button folder = new() { Visible = false };
    readonly ComboBox languages = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly Label subtitle = new() { AutoSize = true, ForeColor = Color.LightBlue };
    readonly Label selectionLabel = new() { AutoSize = true };
    readonly Label codeLabel = new() { AutoSize = true };
    readonly CheckBox show = new() { AutoSize = true };
    readonly UiLanguagePreferences? preferences;
    ActivationUiText copy;
    /// <summary>
    /// Stored as a function rather than a string so RenderStatus can rebuild the message in
    /// whichever language is current.
    /// </summary>
    Func<ActivationUiText, string> statusMessage = t => t["Internet"];
    bool preferenceSaveFailed;
    readonly bool setup;
    /// <summary>
    /// While busy is true, FormClosing cancels any close; completed turns the action label into
    /// "Close".
    /// </summary>
    bool busy, completed;
    readonly Func<string, bool, bool, Task<string>>? reviewedSetup;
    internal ActivationForm(bool? forceSetup = null, string? language = null, bool preview = false,
        Func<string, bool, bool, Task<string>>? reviewedSetup = null)
    {
        // In preview, preferences stays null, so SaveLanguage does nothing and no saved language
        // is read.
        this.reviewedSetup = reviewedSetup; preferences = preview ? null : new(UiLanguagePreferences.DefaultDirectory);
        // Order of precedence: explicit language, then the saved preference, then the Windows
        // default; for example, a preview with no language argument falls straight to
        // WindowsDefault.
        copy = ActivationUiText.For(language ?? preferences?.Resolve() ?? UiLanguage.WindowsDefault());
        setup = forceSetup ?? File.Exists(Path.Combine(AppContext.BaseDirectory, "Install-Code.ps1"));
        Text = "MinoZa Duct Design";
        // Setup needs 140 extra pixels of height for the CAD list, the code label and the
        // auto-load box.
        ClientSize = new(650, setup ? 570 : 430); Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(246,248,251);
        AutoScaleMode = AutoScaleMode.Dpi;
        var header = new Panel{BackColor=Color.FromArgb(18,49,70),Bounds=new(0,0,650,100)};
        header.Controls.Add(new Label{Text="MinoZa Duct Design",ForeColor=Color.White,Font=new("Segoe UI",19F,FontStyle.Bold),AutoSize=true,Location=new(28,20)});
        subtitle.Location=new(30,63); header.Controls.Add(subtitle); Controls.Add(header);
        Controls.Add(new Label { Text = copy["Language"], AutoSize = true, Location = new(30, 122) });
        // The SelectedIndexChanged handler is attached only at the end of the constructor, so this
        // initial selection neither saves a preference nor re-renders.
        languages.Items.AddRange(["English", "Ελληνικά"]); languages.SelectedIndex = copy.Language == "el" ? 1 : 0;
        languages.Bounds = new(230, 115, 390, 32); Controls.Add(languages);
        selectionLabel.Location = new Point(30, 183);
        Controls.Add(selectionLabel);
        cad.Items.AddRange(["AutoCAD", "GstarCAD"]); cad.SelectedIndex = 0;
        // If this GstarCAD registry key exists, GstarCAD is preselected; access errors are ignored
        // and AutoCAD stays selected.
        if (!preview) try { using var gcad = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Gstarsoft\GstarCAD\R25"); if (gcad is not null) cad.SelectedIndex = 1; }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException) { }
        cad.Bounds = new(30, 209, 590, 32); cad.Visible = setup; Controls.Add(cad);
        // Without setup, the code box moves up under selectionLabel, which then reads "Code"
        // because codeLabel is hidden.
        int y = setup ? 257 : 187; codeLabel.Location = new Point(30, 255); codeLabel.Visible = setup; Controls.Add(codeLabel);
        code.Bounds = new(30, y + 28, 590, 34); Controls.Add(code);
        show.Location = new(30, y + 68); show.CheckedChanged += delegate { code.UseSystemPasswordChar = !show.Checked; }; Controls.Add(show);
        autoLoad.Location = new(30, 360); autoLoad.Visible = setup; Controls.Add(autoLoad);
        status.Bounds = new(30, setup ? 398 : 290, 590, setup ? 90 : 60); status.ForeColor = Color.FromArgb(72,91,106); Controls.Add(status);
        action.Bounds = new(300, setup ? 508 : 368, 320, 40); action.BackColor = Color.FromArgb(0,110,160); action.ForeColor = Color.White; action.FlatStyle = FlatStyle.Flat;
        // AcceptButton makes Enter run the same handler as a click.
        action.Click += async (_, _) => await Run(); Controls.Add(action); AcceptButton = action;
        // Reconfigure is offered only outside preview, in setup mode, when the install marker file
        // exists under local application data.
        bool installedBridge = !preview && setup && File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MinoZa", "DuctDesign", "Production", "MLDD-INSTALL.json"));
        configure.Bounds = new(30, 508, 255, 40); configure.Visible = installedBridge;
        configure.FlatStyle = FlatStyle.Flat; configure.Click += async (_, _) => await Run(true); Controls.Add(configure);
        if (installedBridge) statusMessage = t => t["Existing"];
        // Hidden at first; a click opens the directory stored in Tag through the shell, but only
        // if that directory exists.
        folder.Bounds = new(30, setup ? 508 : 368, 255, 40); folder.FlatStyle = FlatStyle.Flat; folder.ForeColor = Color.FromArgb(0, 110, 160);
        folder.Click += delegate
        {
            if (folder.Tag is string directory && Directory.Exists(directory))
                Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
        }; Controls.Add(folder);
        FormClosing += delegate(object? _, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        // The order matters: copy is swapped first, then saved, then rendered, so a failed save
        // already shows its note in the new language.
        languages.SelectedIndexChanged += delegate { copy = ActivationUiText.For(languages.SelectedIndex == 1 ? "el" : "en"); SaveLanguage(); RenderLanguage(); };
        RenderLanguage();
    }
    void RenderLanguage()
    {
        subtitle.Text = copy["Header"]; selectionLabel.Text = copy[setup ? "Cad" : "Code"]; codeLabel.Text = copy["Code"];
        code.PlaceholderText = copy["PasteCode"];
        show.Text = copy["ShowCode"]; autoLoad.Text = copy["AutoLoad"]; configure.Text = copy["Configure"]; folder.Text = copy["Folder"];
        // Completed takes priority over setup when choosing the button label.
        action.Text = copy[completed ? "Close" : setup ? "Install" : "Activate"];
        RenderStatus();
    }
    /// <summary>
    /// Only IO, access and argument errors are caught; any other exception propagates, and a
    /// successful save clears the earlier failure note.
    /// </summary>
    void SaveLanguage() { try { preferences?.Save(copy.Language); preferenceSaveFailed = false; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { preferenceSaveFailed = true; } }
    void RenderStatus() => status.Text = statusMessage(copy) + (preferenceSaveFailed ? Environment.NewLine + copy["PreferenceFailed"] : "");
    void SetStatus(Func<ActivationUiText, string> message) { statusMessage = message; RenderStatus(); }
    /// <summary>
    /// Snapshot for preview inspection; ManualLoad is always reported as false.
    /// </summary>
    internal object PreviewDetails() => new
    {
        copy.Language, setup, Title = subtitle.Text, Button = action.Text, Status = status.Text,
        Label = setup ? codeLabel.Text : selectionLabel.Text,
        Busy = busy, Completed = completed, Reconfigure = configure.Visible, Folder = folder.Visible, ManualLoad = false
    };
    internal void VerifyPreviewLanguageSwitch()
    {
        // Refuses to run on a non-preview form, so the language switches below never write a saved
        // preference.
        if (preferences is not null) throw new InvalidOperationException("preview_only");
        int selected = languages.SelectedIndex;
        code.Text = "SYNTHETIC-PREVIEW-ONLY"; cad.SelectedIndex = 1; autoLoad.Checked = false; show.Checked = true;
        languages.SelectedIndex = selected == 0 ? 1 : 0;
        // Switching language must leave the code, CAD choice, auto-load box and mask state exactly
        // as they were set just above.
        if (code.Text != "SYNTHETIC-PREVIEW-ONLY" || cad.SelectedIndex != 1 || autoLoad.Checked || code.UseSystemPasswordChar)
            throw new InvalidOperationException("language_switch_changed_inputs");
        // Restoring the index fires the handler again, which re-renders the original language
        // before the inputs are reset.
        languages.SelectedIndex = selected; code.Clear(); cad.SelectedIndex = 0; autoLoad.Checked = true; show.Checked = false;
    }
}
