/*
 * Turns command-line arguments into one desktop host action and returns a process exit code. A
 * staged run (exactly two arguments with a --staged-* flag) accepts a handoff from a staged
 * directory and shows the maintenance window. Otherwise the request is parsed, the embedded
 * runtime profile is read, a per-user setup session is built and the mode is resolved, possibly by
 * asking the user. Silent modes touch the update client and exit; the others take a named mutex
 * and run one main form. Exit codes are 0 for done or cancelled, 2 for bad arguments, 3 for an
 * open window, 4 for failure or no runtime, and 71 when a form reports an accepted handoff.
 */
using System.Text.Json;
using MinoZa.Activation;
using MinoZa.Updates;
using MinoZa.Desktop.Shared;
using MinoZa.Updates.Desktop;

namespace MinoZa.Desktop.Host;

static class Program {
    [STAThread]
    static int Main(string[] args) {
        // Exactly two arguments are required; a --staged-* flag with any other count falls through
        // to DesktopHostRequest.Parse.
        if (args.Length == 2 && (args[0] is "--staged-update" or "--staged-uninstall" or "--staged-repair")) {
            ApplicationConfiguration.Initialize();
            ProtectedProductRuntime? staged = null;
            try {
                // A missing embedded profile throws InvalidDataException, which Expected accepts,
                // so the user sees a failure message and the process returns 4.
                staged = ProtectedProductRuntime.ReadEmbedded(typeof(Program).Assembly)
                    ?? throw new InvalidDataException("protected_profile_unconfigured");
                // For example "--staged-uninstall" maps to Uninstall; the only flag left after
                // Repair and Uninstall is "--staged-update", which maps to Update.
                var stagedMode = args[0] == "--staged-repair" ? DesktopHostMode.Repair : args[0] == "--staged-uninstall" ? DesktopHostMode.Uninstall : DesktopHostMode.Update;
                var stageDirectory = args[1];
                var session = ProductSetupSession.ForCurrentUser(staged);
                // Blocks synchronously on the handoff; the accepted request stays alive until the
                // window closes and supplies the window's language and flow.
                using var requested = ProductUpdateHandoff.Accept(stageDirectory, session, mode: stagedMode).GetAwaiter().GetResult();
                using var window = new MaintenanceForm(stagedMode, requested.Language, requested.Flow, true);
                Application.Run(window);
                return 0;
            } catch (Exception fault) when (Expected(fault)) {
                // No request language exists on this path, so failures here are always shown with
                // "en".
                ShowFailure(fault, "en");
                return 4;
            }
        }
        DesktopHostRequest request;
        // A parse failure returns 2 before ApplicationConfiguration.Initialize, so no window or
        // message box appears.
        try { request = DesktopHostRequest.Parse(args); }
        catch (InvalidDataException) { return 2; }
        ApplicationConfiguration.Initialize();
        // An explicit language from the request wins; otherwise the saved preference is resolved
        // from the default directory.
        string language = request.UiLanguage ?? new UiLanguagePreferences(UiLanguagePreferences.DefaultDirectory).Resolve(null);
        // Silent modes never show UI: a missing runtime returns 4 at once, and the catch below
        // skips ShowFailure for them.
        bool silent = request.Mode is DesktopHostMode.SnoozeUpdates or DesktopHostMode.CheckUpdates;
        // Declared outside the try so the finally block disposes whichever lease is current,
        // however Main exits.
        StartupIntegrityLease? startup = null;
        try {
            ProductSetupSession? session = null;
            ProtectedProductRuntime? runtime = ProtectedProductRuntime.ReadEmbedded(typeof(Program).Assembly);
            if (runtime is null) {
                if (silent) return 4;
                // Without a runtime, Update and Recover still open a maintenance window whose flow
                // holds two nulls; every other mode gets a message and returns 4.
                if (request.Mode is DesktopHostMode.Update or DesktopHostMode.Recover) {
                    using var unavailable = new MaintenanceForm(request.Mode, language, new DesktopMaintenanceFlow(null, null), false);
                    Application.Run(unavailable);
                    return 0;
                }
                ShowUnavailable(language);
                return 4;
            }
            session = ProductSetupSession.ForCurrentUser(runtime);
            // Each call builds a new transport that the caller disposes; downloads get their
            // ticket through UpdateDownloadClient using the installation path and the licensed
            // release.
            HttpsUpdateTransport Transport() => new HttpsUpdateTransport(async (uri, cancellation) =>
                (await UpdateDownloadClient.ReadAsync(session.Installation, runtime.Profile.LicensedRelease, uri, cancellation)).Ticket);
            var uninstall = Path.Combine(session.Installation, "MLDD-UNINSTALL.json");
            // The uninstall marker counts as interrupted only when its "state" differs from
            // "complete"; a marker without "state" makes GetProperty throw KeyNotFoundException,
            // which ends in the catch with code 4.
            bool interruptedUninstall = File.Exists(uninstall)
                && UpdateWire.Read<JsonElement>(ProductSetupSession.ReadBounded(uninstall), 65536).GetProperty("state").GetString() != "complete";
            // Automatic mode asks the user for an action when any install, integrity, repair or
            // interrupted-uninstall trace exists; closing the dialog without a choice returns 0.
            if (request.Mode == DesktopHostMode.Automatic
                && (File.Exists(Path.Combine(session.Installation, "MLDD-INSTALL.json"))
                    || File.Exists(Path.Combine(session.Installation, "MLDD-INTEGRITY.json"))
                    || Directory.Exists(session.Installation + ".mldd-repair") || interruptedUninstall)) {
                using var choices = new InstalledActionsForm(language);
                choices.ShowDialog();
                if (choices.Selection is null) return 0;
                // The with-expression replaces only Mode, so other request fields such as
                // UiLanguage are kept.
                request = request with { Mode = choices.Selection.Value };
            }
            // Mode is still Automatic only when the dialog was not shown; ProductDelivery then
            // picks it from the base directory and the installation.
            var mode = request.Mode == DesktopHostMode.Automatic
                ? ProductDelivery.AutomaticMode(AppContext.BaseDirectory, session.Installation) : request.Mode;
            // For every mode outside this list, installed state is read and a "desktop" startup
            // lease is opened before anything else; errors from either go to the catch below.
            if (mode is not (DesktopHostMode.Install or DesktopHostMode.Configure
                or DesktopHostMode.Recover or DesktopHostMode.Uninstall
                or DesktopHostMode.Repair or DesktopHostMode.Cleanup))
            {
                session.ReadInstalled();
                startup = runtime.Open(session.Installation, "desktop");
            }
            // Silent runs return before the single-window mutex, so they can run while a window is
            // open. Both silent modes write the CAD hint. Only CheckUpdates checks the feed
            // now; the other calls Later.
            if (silent) {
                var observed = session.ReadInstalled();
                using var feedTransport = Transport();
                var coverage = new ProductReleaseCoverage(session.Installation, observed.Installed.Metadata.Release, observed.Policy);
                var client = new UpdateClient(session.Cache, observed.Policy, feedTransport, coverage, publishCadHint: true, feed: coverage);
                // Check(false) is waited on synchronously, because the method returns right after
                // writing the hint.
                if (mode == DesktopHostMode.CheckUpdates) client.Check(false).GetAwaiter().GetResult();
                else client.Later();
                client.WriteCadHint();
                return 0;
            }
            // The mutex lives in the Local namespace, and the using keeps it held until Main
            // returns, so a second window in the same session returns 3.
            using var single = new Mutex(true, @"Local\MinoZaCodeActivation", out var firstWindow);
            if (!firstWindow) {
                MessageBox.Show(language == "el" ? "Υπάρχει ήδη ανοικτό παράθυρο MinoZa." : "A MinoZa window is already open.", "MinoZa");
                return 3;
            }
            if (mode is DesktopHostMode.Uninstall or DesktopHostMode.Repair) {
                using var transport = Transport();
                var delivery = new ProductDelivery(runtime, session, transport);
                // RunMedia runs the prepare step with progress UI; the callback given to Prepare
                // fetches the package for a target through delivery, using this process's path.
                var selectionResult = DeliveryProgress.RunMedia(language, (select, selectCatalog, choose, token) => mode == DesktopHostMode.Repair
                    ? ProductRepair.Prepare(session, token, (target, ct) => delivery.Open(Environment.ProcessPath!, target, mode, select, ct, selectCatalog, choose))
                    : ProductUninstall.Prepare(session, token, (target, ct) => delivery.Open(Environment.ProcessPath!, target, mode, select, ct, selectCatalog, choose)));
                // A selection on the installed host is handed to the parent executor; otherwise
                // the executor matches the mode, Repair or Uninstall.
                var maintenanceExecutor = ProductUninstall.IsInstalledHost(selectionResult)
                    ? ProductUpdateHandoff.ParentExecutor(selectionResult, language)
                    : mode == DesktopHostMode.Repair
                    ? ProductRepair.ExternalExecutor(selectionResult)
                    : ProductUninstall.ExternalExecutor(selectionResult);
                using var form = new MaintenanceForm(mode, language, new DesktopMaintenanceFlow(MaintenanceSettings.FromInstallation(selectionResult.State.Installed, false), maintenanceExecutor), false);
                Application.Run(form);
                // 71 tells the caller that a handoff was accepted; closing without one returns 0.
                return form.HandoffAccepted ? 71 : 0;
            }
            if (mode is DesktopHostMode.Update or DesktopHostMode.Updates) {
                var observed = session.ReadInstalled();
                var coverage = new ProductReleaseCoverage(session.Installation, observed.Installed.Metadata.Release, observed.Policy);
                using var transport = Transport();
                // The callback runs when the user proceeds: Prepare runs on the thread pool, and
                // ConfigureAwait(true) resumes on the UI thread so the maintenance dialog is
                // created there.
                using var form = new ReleaseNotesForm(new UpdateClient(session.Cache, observed.Policy, transport, coverage, feed: coverage), false, language, async cancellation => {
                    var selection = await Task.Run(() => ProductUpdateHandoff.Prepare(session, coverage, cancellation), cancellation).ConfigureAwait(true);
                    // Checked after the await so a cancelled request never opens the dialog, even
                    // when Prepare finished.
                    cancellation.ThrowIfCancellationRequested();
                    // No handoff selection means there is nothing to apply, and the release notes
                    // form gets false.
                    if (selection is null) return false;
                    using var maintenance = new MaintenanceForm(DesktopHostMode.Update, language,
                        new DesktopMaintenanceFlow(MaintenanceSettings.FromInstallation(selection.State.Installed, selection.State.AutoLoadEnabled),
                            ProductUpdateHandoff.ParentExecutor(selection, language)), false);
                    maintenance.ShowDialog();
                    return maintenance.HandoffAccepted;
                }, true);
                Application.Run(form);
                return form.HandoffAccepted ? 71 : 0;
            }
            if (mode == DesktopHostMode.Recover) {
                using var transport = Transport();
                var delivery = new ProductDelivery(runtime, session, transport);
                var recovery = DeliveryProgress.RunMedia(language, (select, selectCatalog, choose, token) =>
                    session.OpenRecovery((target, ct) => delivery.Open(Environment.ProcessPath!, target, DesktopHostMode.Recover, select, ct, selectCatalog, choose), token));
                using var form = new MaintenanceForm(mode, language, recovery, false);
                Application.Run(form);
                return form.HandoffAccepted ? 71 : 0;
            }
            if (mode == DesktopHostMode.Configure) {
                using var transport = Transport();
                var delivery = new ProductDelivery(runtime, session, transport);
                var configuration = DeliveryProgress.RunMedia(language, (select, selectCatalog, choose, token) =>
                    ProductConfiguration.Prepare(session, (target, ct) => delivery.Open(Environment.ProcessPath!, target, DesktopHostMode.Configure, select, ct, selectCatalog, choose), cancellation: token));
                using var form = new ConfigurationForm(language, configuration);
                Application.Run(form);
                return 0;
            }
            if (mode == DesktopHostMode.Cleanup) {
                using var form = new CleanupForm(language, new ProductCleanup(session));
                Application.Run(form);
                return 0;
            }
            // Every mode not handled above reaches the activation UI; its first argument is true
            // only for Install.
            using var application = ActivationUi.Create(mode == DesktopHostMode.Install,
                language, false, async (target, enabled, configure) => {
                    using var deliveryTransport = Transport();
                    var delivery = new ProductDelivery(runtime, session, deliveryTransport);
                    // With configure set, the configuration is prepared through delivery and
                    // applied to the target instead of installing an archive.
                    if (configure) {
                        return await DeliveryProgress.RunMedia(language,
                            (select, selectCatalog, choose, token) => ProductConfiguration.Prepare(session,
                                (selected, ct) => delivery.Open(Environment.ProcessPath!, selected, DesktopHostMode.Configure, select, ct, selectCatalog, choose), cancellation: token)).Apply(target, enabled);
                    }
                    var archive = DeliveryProgress.RunMedia(language, (select, selectCatalog, choose, token) => delivery.Open(Environment.ProcessPath!, target, DesktopHostMode.Install, select, token, selectCatalog, choose));
                    // The archive is fetched first with progress UI, then installed;
                    // ConfigureAwait(true) keeps the lease swap below on the UI thread.
                    var message = await session.Install(archive, target, enabled).ConfigureAwait(true);
                    // The old lease is disposed before a new one is opened on the freshly
                    // installed files; the finally block disposes the newest.
                    startup?.Dispose();
                    startup = runtime.Open(session.Installation, "desktop");
                    return message;
                });
            Application.Run(application);
            return 0;
        } catch (OperationCanceledException) {
            return 0;
        } catch (Exception fault) when (Expected(fault)) {
            if (!silent) ShowFailure(fault, language);
            return 4;
        } finally {
            startup?.Dispose();
        }
    }
    /// <summary>
    /// Only these exception types are reported as failures with code 4; any other exception leaves
    /// Main unhandled.
    /// </summary>
    static bool Expected(Exception e) => e is InvalidDataException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or FormatException or OperationCanceledException or KeyNotFoundException or InvalidOperationException or ArgumentException or HttpRequestException;
    static void ShowUnavailable(string language) => MessageBox.Show(language == "el" ? "Δεν υπάρχει διαθέσιμο επαληθευμένο πακέτο για αυτή την ενέργεια." : "No verified package is available for this action.", "MinoZa");
    static void ShowFailure(Exception error, string language) {
        var message = MaintenanceMessages.Describe(error, language);
        // Summary, next step and code are separated by blank lines; only the label before the code
        // switches for "el".
        MessageBox.Show(message.Summary + Environment.NewLine + Environment.NewLine + message.NextStep + Environment.NewLine + Environment.NewLine + (language == "el" ? "Κωδικός: " : "Code: ") + message.Code, "MinoZa", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
