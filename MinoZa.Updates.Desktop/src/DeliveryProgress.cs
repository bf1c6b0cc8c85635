using MinoZa.Updates;

namespace MinoZa.Updates.Desktop;

/// <summary>
/// Runs delivery work off the UI thread under a modal progress window with Cancel and returns its
/// result synchronously. The work gets callbacks that ask the user, on the window's thread, for the
/// original package ZIP, its signed catalog and how to obtain the original. A cancel by the user
/// ends in OperationCanceledException; any other failure of the work is rethrown as it is.
/// </summary>
static class DeliveryProgress
{
    internal static T RunMedia<T>(string language, Func<Func<string>, Func<string?>, Func<OriginalArchiveAction>, CancellationToken, Task<T>> work) =>
        Show(language, (window, token) => work(() => SelectArchive(window, language), () => SelectCatalog(window, language), () => Choose(window, language), token));

    static T Show<T>(string language, Func<Form, CancellationToken, Task<T>> work)
    {
        bool el = language == "el";
        using var cancel = new CancellationTokenSource();
        using var window = new Form { ShowInTaskbar = true };
        MaintenanceUi.Frame(window, "MinoZa", 420, 130);
        window.Controls.Add(new Label { Text = el ? "Επαλήθευση και προετοιμασία του πακέτου…" : "Verifying and preparing the package…", Bounds = new(20, 16, 380, 24) });
        window.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Bounds = new(20, 46, 380, 20) });
        var stop = new Button { Text = el ? "Άκυρο" : "Cancel", Bounds = new(290, 82, 110, 32) };
        stop.Click += delegate { stop.Enabled = false; cancel.Cancel(); };
        window.Controls.Add(stop); window.CancelButton = stop;
        Task<T>? running = null;
        // Closing the window while the work runs cancels it; the window closes once the work ends.
        window.FormClosing += (_, e) => { if (running is { IsCompleted: false }) { e.Cancel = true; stop.Enabled = false; cancel.Cancel(); } };
        window.Shown += async delegate { running = Task.Run(() => work(window, cancel.Token)); try { await running; } catch { } window.Close(); };
        window.ShowDialog();
        // A cancel wins over a result that arrived after it, so nothing the user cancelled goes on.
        cancel.Token.ThrowIfCancellationRequested();
        return (running ?? throw new OperationCanceledException()).GetAwaiter().GetResult();
    }

    static string SelectArchive(Form owner, string language) => owner.Invoke(() =>
    {
        using var dialog = new OpenFileDialog { Title = language == "el" ? "Επιλογή του αρχικού πακέτου ZIP" : "Select the original package ZIP", Filter = "ZIP (*.zip)|*.zip", CheckFileExists = true };
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : throw new OperationCanceledException();
    });

    /// <summary>Null when the user picks no catalog file: the caller then reads the release's catalog from the package host.</summary>
    static string? SelectCatalog(Form owner, string language) => owner.Invoke(() =>
    {
        using var dialog = new OpenFileDialog { Title = language == "el" ? "Επιλογή του υπογεγραμμένου καταλόγου (signed.json)" : "Select the signed catalog (signed.json)", Filter = "JSON (*.json)|*.json", CheckFileExists = true };
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
    });

    static OriginalArchiveAction Choose(Form owner, string language) => owner.Invoke(() =>
    {
        bool el = language == "el";
        var download = new TaskDialogButton(el ? "Λήψη" : "Download"); var file = new TaskDialogButton(el ? "Επιλογή αρχείου…" : "Select file…");
        var page = new TaskDialogPage
        {
            Caption = "MinoZa", Heading = el ? "Χρειάζεται το αρχικό επαληθευμένο πακέτο." : "The verified original package is needed.",
            Text = el ? "Κάνε λήψη του ή επίλεξε το αρχικό ZIP που έχεις αποθηκεύσει." : "Download it, or select the original ZIP that you saved.",
            Buttons = { download, file, TaskDialogButton.Cancel }
        };
        var chosen = TaskDialog.ShowDialog(owner, page);
        return chosen == download ? OriginalArchiveAction.Download : chosen == file ? OriginalArchiveAction.SelectFile : OriginalArchiveAction.Cancel;
    });
}
