using System.Globalization;
using MinoZa.Updates;

namespace MinoZa.Updates.Desktop;

/// <summary>
/// The "What's new" window over an update client: the saved release notes, the status of the newest
/// release, a manual check, the download with its progress and Later. Once a download is Ready the
/// window calls handoff on the UI thread (it shows the maintenance dialog) and closes with
/// HandoffAccepted when that returns true; a demo client never hands off. The host opens this window
/// on the user's request, so checkOnOpen runs that manual check as soon as it is shown.
/// </summary>
sealed class ReleaseNotesForm : Form
{
    readonly UpdateClient client;
    readonly bool demo;
    readonly string language;
    readonly UpdateUiText text;
    readonly Func<CancellationToken, Task<bool>> handoff;
    readonly CancellationTokenSource closing = new();
    readonly Label status = new() { AutoSize = false, Bounds = new(24, 16, 552, 48) };
    readonly TextBox notes = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Bounds = new(24, 72, 552, 260) };
    readonly Label progressLabel = new() { AutoSize = true, Location = new(24, 344), Visible = false };
    readonly ProgressBar progress = new() { Bounds = new(120, 344, 456, 20), Visible = false };
    readonly Button check = new() { Bounds = new(24, 380, 200, 36) };
    readonly Button later = new() { Bounds = new(236, 380, 130, 36) };
    readonly Button download = new() { Bounds = new(376, 380, 200, 36) };
    UpdateSnapshot current;
    bool busy;
    public bool HandoffAccepted { get; private set; }

    internal ReleaseNotesForm(UpdateClient client, bool demo, string language, Func<CancellationToken, Task<bool>> handoff, bool checkOnOpen)
    {
        this.client = client; this.demo = demo; this.language = language; this.handoff = handoff; text = UpdateUiText.For(language);
        MaintenanceUi.Frame(this, text.Title + (demo ? text.DemoSuffix : ""), 600, 432);
        check.Text = text.Check; later.Text = text.Later; download.Text = text.Download; progressLabel.Text = text.DownloadProgress;
        check.Click += async delegate { await Busy(Check); };
        download.Click += async delegate { await Busy(Download); };
        later.Click += delegate
        {
            try { client.Later(); Close(); }
            catch (Exception error) when (MaintenanceUi.Expected(error)) { MaintenanceUi.ShowFailure(this, error, language); }
        };
        Controls.AddRange([status, notes, progressLabel, progress, check, later, download]);
        Render(current = client.Snapshot());
        // Closing while a check or download runs cancels it; the window closes when it has ended.
        FormClosing += (_, e) => { if (busy) { e.Cancel = true; closing.Cancel(); } };
        if (checkOnOpen) Shown += async delegate { await Busy(Check); };
    }

    async Task Busy(Func<Task> work)
    {
        busy = true; check.Enabled = later.Enabled = download.Enabled = false;
        try { await work(); }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        finally { busy = false; }
        if (closing.IsCancellationRequested || HandoffAccepted) Close();
        else { check.Enabled = true; later.Enabled = download.Enabled = current.CanDownload; }
    }

    async Task Check() => Render(current = await Task.Run(() => client.Check(true, closing.Token)));

    async Task Download()
    {
        long size = current.Release?.Package.SizeBytes ?? 0;
        progress.Value = 0; progress.Visible = progressLabel.Visible = true;
        var report = new Progress<long>(bytes => progress.Value = size > 0 ? (int)Math.Min(100, bytes * 100 / size) : 0);
        try { await Task.Run(() => client.Download(closing.Token, report)); }
        catch (Exception error) when (MaintenanceUi.Expected(error) && !closing.IsCancellationRequested)
        {
            // A refused coverage keeps its own status; every other failure reads as a failed download.
            Render(current = client.Snapshot());
            if (current.Status != UpdateStatus.CoverageRequired) status.Text = text.DownloadFailed;
            return;
        }
        finally { progress.Visible = progressLabel.Visible = false; }
        Render(current = client.Snapshot());
        if (demo || current.Status != UpdateStatus.Ready) return;
        try { HandoffAccepted = await handoff(closing.Token); }
        catch (Exception error) when (MaintenanceUi.Expected(error) && !closing.IsCancellationRequested) { MaintenanceUi.ShowFailure(this, error, language); }
    }

    void Render(UpdateSnapshot snapshot)
    {
        status.Text = snapshot.Error is not null || snapshot.Status == UpdateStatus.Unavailable ? text.CheckFailed : snapshot.Status switch
        {
            UpdateStatus.Ready => demo ? text.DemoReady : text.Ready,
            UpdateStatus.CoverageRequired => text.CoverageRequired,
            UpdateStatus.Incompatible => text.Incompatible,
            UpdateStatus.Expired => text.Expired,
            UpdateStatus.Current => text.Current,
            _ => demo ? text.DemoIdle : text.Idle
        };
        later.Enabled = download.Enabled = !busy && snapshot.CanDownload;
        IReadOnlyList<ReleaseManifest> history;
        try { history = client.History(); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { history = []; }
        if (history.Count == 0) { notes.Text = text.NoHistory; return; }
        var culture = CultureInfo.GetCultureInfo(text.Language == "el" ? "el-GR" : "en-US");
        var lines = new List<string>();
        if (demo) lines.AddRange([text.DemoContent, ""]);
        foreach (var release in history)
        {
            // A catalog may carry the notes in the reader's language beside its own.
            var written = release.LocalizedNotes?.GetValueOrDefault(text.Language) ?? release.Notes;
            lines.Add(release.Version + " · " + text.Published + " " + release.PublishedUtc.ToLocalTime().ToString("d", culture));
            foreach (var (heading, items) in new[] { (text.Additions, written.Additions), (text.Improvements, written.Improvements), (text.Fixes, written.Fixes) })
                if (items.Length > 0) { lines.Add(heading); lines.AddRange(items.Select(item => "  • " + item)); }
            lines.Add("");
        }
        notes.Text = string.Join(Environment.NewLine, lines);
    }

    protected override void Dispose(bool disposing) { if (disposing) closing.Dispose(); base.Dispose(disposing); }
}
