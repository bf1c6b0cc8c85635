/*
 * Activates a personal license on this computer and supplies the bilingual text for the activation
 * window. ActivationService.Activate normalizes the entered code, checks the installation manifest
 * and any saved personal configuration, then posts the code to the enrollment endpoint and
 * validates the reply. Under an exclusive lock in a private Data directory, it writes the
 * configuration and loads or creates the device identity and state. A LicenseClient then activates
 * or resumes a session, and the session is saved only after a cached authorization returns a
 * grant. ActivationUi builds the form, and ActivationUiText looks up English or Greek strings by
 * key.
 */
#pragma warning disable CA1416
using System.Runtime.InteropServices;
using MinoZa.Desktop.Shared;
using MinoZa.DeviceTest;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MinoZa.Licensing.Lab;
namespace MinoZa.Activation;

/// <summary>
/// Reply body of the enroll request, deserialized with the shared options; a null ExpiresAt means
/// the reply carries no expiry.
/// </summary>
internal sealed record Enrollment(int Schema, string Product, string Environment, int Release, string PackageId, string Organization, string Subject, string LicenseId, long? ExpiresAt, bool ActivationPending);

internal sealed class ActivationService
{
    /// <summary>
    /// Must match the installation manifest, the enroll reply and any saved configuration, and is
    /// also sent in the request and passed to LicenseClient.
    /// </summary>
    internal const int Release = 60;
    /// <summary>
    /// Base address for enrollment and the default lease transport; the constructor requires the
    /// trust record to name the same value.
    /// </summary>
    internal const string Endpoint = "https://duct-licensing-production.vendor.example";
    /// <summary>
    /// Shared by the request body, the enroll reply and the configuration file: camelCase on write,
    /// case-insensitive on read.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    private readonly string root;
    private readonly PublicTrust trust;
    private readonly HttpClient http;
    /// <summary>
    /// Builds the lease transport for a device identity; Activate disposes it afterwards if it is
    /// IDisposable.
    /// </summary>
    private readonly Func<DeviceIdentity, ILeaseTransport> transport;

    internal ActivationService(string root, PublicTrust trust, HttpClient http,
        Func<DeviceIdentity, ILeaseTransport>? factory = null)
    {
        // Stored as an absolute path so Plain can walk every ancestor of it.
        this.root = Path.GetFullPath(root);
        this.trust = trust;
        this.http = http;
        transport = factory ?? (identity => new DeviceTransport(Endpoint, identity, true));
        // Runs after the fields are set, so any trust record outside production or pointing
        // elsewhere makes construction fail.
        if (trust.Environment != "production" || trust.Endpoint != Endpoint) throw new InvalidDataException("trust");
    }

    /// <summary>
    /// Example: " MLDD-ab12-CD34 " is trimmed, loses the prefix in any letter case, then dashes and
    /// spaces, and is lowercased to "ab12cd34". That result must still pass Protocol.IsToken, or
    /// code_format is thrown.
    /// </summary>
    internal static string Normalize(string input)
    {
        string t = input.Trim(); if (t.StartsWith("MLDD-", StringComparison.OrdinalIgnoreCase)) t = t[5..];
        t = t.Replace("-", "").Replace(" ", "").ToLowerInvariant(); if (!Protocol.IsToken(t)) throw new InvalidDataException("code_format"); return t;
    }
    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null at the
    /// root. Any existing component that is a reparse point throws linked_path. Missing components
    /// are skipped, so it can run before a file exists.
    /// </summary>
    internal static void Plain(string path)
    {
        for (string current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current)!)
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("linked_path");
    }
    /// <summary>
    /// Creates a directory with an ACL that drops inherited rules, makes the current user the owner
    /// and grants full control only to that user and LocalSystem. The grants are inherited by
    /// subfolders and files.
    /// </summary>
    internal static void PrivateDirectory(string path)
    {
        Plain(path);
        // A token with no user SID cannot be given ownership, so activation stops here.
        var user = System.Security.Principal.WindowsIdentity.GetCurrent().User ?? throw new CryptographicException();
        var security = new System.Security.AccessControl.DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(user);
        foreach (var identity in new[] { user, new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(identity, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        security.CreateDirectory(path);
        // Checked again after creation so a path that became a link in between is still rejected.
        Plain(path);
    }

    internal async Task<Enrollment> Activate(string input)
    {
        string code = Normalize(input); Plain(root);
        using (var install = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "MLDD-INSTALL.json"))))
        {
            // The manifest must name this product, production and Release. A missing file or
            // property throws before any network call.
            var v = install.RootElement; if (v.GetProperty("product").GetString() != "minoza-duct-design" || v.GetProperty("environment").GetString() != "production" || v.GetProperty("release").GetInt32() != Release) throw new InvalidDataException("installation_scope");
        }
        string cfgPath = Path.Combine(root, "test-package.json"); Plain(cfgPath);
        PersonalConfig? existing = File.Exists(cfgPath) ? JsonSerializer.Deserialize<PersonalConfig>(File.ReadAllText(cfgPath), Json) : null;
        // A saved configuration for another code, release, environment or endpoint blocks
        // activation before contacting the server.
        if (existing != null && (existing.ActivationCode != code || existing.Release != Release || existing.Environment != "production" || existing.Endpoint != Endpoint)) throw new InvalidDataException("existing_personal_license");
        string device = "";
        string devicePath = Path.Combine(root, "Data", "device.dat"); Plain(devicePath);
        // The known device is reported only when both a saved configuration and its state file
        // exist; otherwise an empty value is sent.
        if (existing != null && File.Exists(devicePath)) device = StateStore.Load(devicePath, existing.PackageId).Device;
        using var message = new HttpRequestMessage(HttpMethod.Post, Endpoint + "/v4/enroll")
        { Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(new { Code = code, Release, Device = device }, Json)) };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // One 20-second token covers sending, the headers and the body read. ResponseHeadersRead
        // lets Wire.ReadBoundedAsync cap how much of the body is read.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20)); using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (!response.IsSuccessStatusCode) throw new InvalidDataException("code_not_accepted");
        if (response.Content.Headers.ContentType?.MediaType != "application/json") throw new InvalidDataException("response");
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        byte[] raw = await Wire.ReadBoundedAsync(stream, deadline.Token);
        var enrollment = JsonSerializer.Deserialize<Enrollment>(raw, Json) ?? throw new InvalidDataException("response");
        // Comparing a null ExpiresAt with the current time is false, so a missing expiry passes; a
        // present one must be later than now.
        if (enrollment.Schema != 1 || enrollment.Product != "minoza-duct-design" || enrollment.Environment != "production" || enrollment.Release != Release || !enrollment.ActivationPending || !Protocol.IsToken(enrollment.PackageId) || !Protocol.IsToken(enrollment.LicenseId) || !ValidId(enrollment.Organization) || !ValidId(enrollment.Subject) || enrollment.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            throw new InvalidDataException("response");
        PersonalConfig config = new(enrollment.PackageId, enrollment.Organization, enrollment.Subject, code, Release, "production", Endpoint);
        // Record equality compares all seven fields, so a saved configuration for the same code
        // but another package, organization or subject is refused.
        if (existing != null && existing != config) throw new InvalidDataException("existing_personal_license");
        string dataDirectory = Path.Combine(root, "Data"); PrivateDirectory(dataDirectory);
        string lockPath = Path.Combine(dataDirectory, "device.lock"); Plain(lockPath);
        // FileShare.None makes this an exclusive lock held until Activate returns. It covers the
        // configuration write, the state file and the license calls, and a second concurrent run
        // fails to open it.
        using var heldLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Read again under the lock because another process may have written the file after the
        // first read.
        if (File.Exists(cfgPath) && JsonSerializer.Deserialize<PersonalConfig>(File.ReadAllText(cfgPath), Json) != config) throw new InvalidDataException("existing_personal_license");
        if (!File.Exists(cfgPath))
        {
            // Written to a fresh temporary file and flushed to disk before the move. File.Move
            // with overwrite false fails if the configuration appeared meanwhile.
            string temporary = Path.Combine(dataDirectory, "configuration-" + Protocol.Token() + ".tmp");
            using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var bytes = JsonSerializer.SerializeToUtf8Bytes(config, Json); destination.Write(bytes); destination.Flush(true); }
            File.Move(temporary, cfgPath, false);
        }
        string stateFile = Path.Combine(dataDirectory, "device.dat"); Plain(stateFile);
        DeviceState state; DeviceIdentity identity;
        if (File.Exists(stateFile))
        {
            // An existing state file is reused and its key is opened for this package.
            state = StateStore.Load(stateFile, config.PackageId); identity = DeviceIdentity.Open(state, config.PackageId);
        }
        else
        {
            // A key without a state file is refused rather than replaced. A new key's state is
            // saved at once; if saving fails, the key is deleted so the Exists check does not
            // block the next attempt.
            if (DeviceIdentity.Exists(config.PackageId)) throw new CryptographicException("existing_key_requires_state"); identity = DeviceIdentity.Create(config.PackageId); state = identity.State(config.PackageId);
            try { StateStore.Save(stateFile, config.PackageId, state); }
            catch { identity.DeleteOwnedTestKey(DeviceIdentity.NameFor(config.PackageId)); identity.Dispose(); throw; }
        }
        using (identity)
        {
            var wire = transport(identity);
            try
            {
                // The trust public key is decoded from Base64, so a malformed value throws here
                // before any lease traffic.
                using var client = new LicenseClient(wire, Convert.FromBase64String(trust.PublicKey), trust.KeyId,
                    config.Organization, config.Subject, identity.Device, Release);
                // A first run with no saved session activates with the code, and later runs resume
                // the stored session online.
                if (state.Session == null) await client.ActivateAsync(code); else await client.ResumeOnlineAsync(state.Session);
                // A fresh token is used for each check. Without a grant nothing is saved, so the
                // stored state keeps its previous session.
                if (client.AuthorizeCached("duct.design", Protocol.Token()).Grant == null) throw new InvalidDataException("license_not_authorized");
                var session = client.ExportSession() ?? throw new InvalidDataException("session");
                // The with expression keeps the other state fields and replaces only Session,
                // which the next run resumes.
                StateStore.Save(stateFile, config.PackageId, state with { Session = session });
            }
            finally { (wire as IDisposable)?.Dispose(); }
        }
        // The caller receives the server's enrollment details, not the saved configuration.
        return enrollment;
    }

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits, '-', '.' or '_'; null or empty fails. Example:
    /// "team_01" passes, "team 01" fails.
    /// </summary>
    private static bool ValidId(string? v) => v is { Length: > 0 and <= 64 } && v.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
}


/// <summary>
/// Public entry point that hides the activation form type from callers.
/// </summary>
public static class ActivationUi
{
    /// <summary>
    /// Builds a new form on each call, passing every argument through unchanged.
    /// </summary>
    public static Form Create(bool? setup = null, string? language = null, bool preview = false, Func<string, bool, bool, Task<string>>? reviewedSetup = null) => new ActivationForm(setup, language,
        preview, reviewedSetup);
}

/// <summary>
/// Looks up window text by key in the normalized language.
/// </summary>
internal sealed class ActivationUiText
{
    /// <summary>
    /// Defines the full key set, which is also what Keys returns.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        ["AlreadyOpen"]="The activation window is already open.",
        ["Header"]="1.0.0 · Personal license activation", ["Language"]="Language / Γλώσσα", ["Cad"]="Select CAD",
        ["Code"]="Personal activation code", ["PasteCode"]="Paste the code you were given", ["ShowCode"]="Show code",
        ["AutoLoad"]="Load MinoZa automatically in CAD", ["Configure"]="Configure loading", ["Folder"]="Open application folder",
        ["Internet"]="Internet is required. The license is linked to this computer.", ["Install"]="Install and activate", ["Activate"]="Activate", ["Close"]="Close",
        ["Existing"]="For an existing installation, choose Configure loading without a code. To install and activate, enter your personal code.",
        ["Configuring"]="Configuring automatic loading…", ["Installing"]="Checking and installing files…", ["Activating"]="Verifying the code and linking the license…",
        ["Activated"]="The license was activated. ", ["ManualLt"]="The license was activated. The previous AER was preserved. In AutoCAD, APPLOAD MinoZa-P60-Production.vlx from the Production folder.",
        ["GstarFirst"]="The license was activated. Add MLDD-STARTUP.lsp from the application folder to GstarCAD Startup Suite once.",
        ["Ready"]="The license was activated. Open CAD and use the AER command.",
        ["ConfigureFailed"]="Loading configuration did not finish. Close CAD and try again. Your personal license and Data were preserved.",
        ["CodeFormat"]="The code format is invalid. Copy the entire code you were given.",
        ["OtherLicense"]="Another personal license already exists. It was preserved.",
        ["InstallFailed"]="Close all CAD applications and check that you extracted the complete package. The existing installation was preserved.",
        ["ActivationFailed"]="Activation did not finish. Check Internet, the code and your entitlement for this release. You can try again.",
        ["PreferenceFailed"]="The language changed for this window, but could not be saved for the next launch.",
        ["LtStartup"]="Automatic loading is configured. Reopen AutoCAD and enter AER. CAD may ask you to approve acadltdoc.lsp and MLDD-STARTUP.lsp.",
        ["Registered"]="Automatic loading is configured. Reopen CAD and enter AER.", ["Disabled"]="Automatic loading is disabled. For manual use, APPLOAD the production VLX.",
        ["CadNotFound"]="No ready profile was found for the selected CAD. Open it once, close it and choose Configure loading.",
        ["Conflict"]="Automatic loading needs review: an earlier registration or a changed file was found. Existing settings were preserved."
    };

    /// <summary>
    /// Must contain every English key, or the indexer throws KeyNotFoundException when Greek is
    /// selected.
    /// </summary>
    private static readonly Dictionary<string, string> Greek = new()
    {
        ["AlreadyOpen"]="Το παράθυρο ενεργοποίησης είναι ήδη ανοικτό.",
        ["Header"]="1.0.0 · Ενεργοποίηση προσωπικής άδειας", ["Language"]="Language / Γλώσσα", ["Cad"]="Επιλογή CAD",
        ["Code"]="Προσωπικός κωδικός ενεργοποίησης", ["PasteCode"]="Επικόλλησε τον κωδικό που σου δόθηκε", ["ShowCode"]="Εμφάνιση κωδικού",
        ["AutoLoad"]="Αυτόματη φόρτωση του MinoZa στο CAD", ["Configure"]="Ρύθμιση φόρτωσης", ["Folder"]="Άνοιγμα φακέλου εφαρμογής",
        ["Internet"]="Χρειάζεται Internet. Η άδεια συνδέεται με αυτόν τον υπολογιστή.", ["Install"]="Εγκατάσταση και ενεργοποίηση", ["Activate"]="Ενεργοποίηση", ["Close"]="Κλείσιμο",
        ["Existing"]="Για το ήδη εγκατεστημένο MinoZa, πάτησε «Ρύθμιση φόρτωσης» χωρίς κωδικό. Για εγκατάσταση και ενεργοποίηση συμπλήρωσε τον προσωπικό κωδικό.",
        ["Configuring"]="Ρύθμιση αυτόματης φόρτωσης…", ["Installing"]="Έλεγχος και εγκατάσταση αρχείων…", ["Activating"]="Επαλήθευση κωδικού και σύνδεση άδειας…",
        ["Activated"]="Η άδεια ενεργοποιήθηκε. ", ["ManualLt"]="Η άδεια ενεργοποιήθηκε. Το παλιό AER διατηρήθηκε. Στο AutoCAD φόρτωσε με APPLOAD το MinoZa-P60-Production.vlx από τον φάκελο Production.",
        ["GstarFirst"]="Η άδεια ενεργοποιήθηκε. Την πρώτη φορά πρόσθεσε το MLDD-STARTUP.lsp από τον φάκελο εφαρμογής στο Startup Suite του GstarCAD.",
        ["Ready"]="Η άδεια ενεργοποιήθηκε. Άνοιξε το CAD και χρησιμοποίησε την εντολή AER.",
        ["ConfigureFailed"]="Η ρύθμιση φόρτωσης δεν ολοκληρώθηκε. Κλείσε το CAD και ξαναδοκίμασε. Η προσωπική άδεια και τα Data διατηρήθηκαν.",
        ["CodeFormat"]="Ο κωδικός δεν έχει σωστή μορφή. Κάνε αντιγραφή ολόκληρου του κωδικού που σου δόθηκε.",
        ["OtherLicense"]="Υπάρχει ήδη άλλη προσωπική άδεια. Διατηρήθηκε χωρίς αλλαγή.",
        ["InstallFailed"]="Κλείσε όλα τα CAD και έλεγξε ότι έχεις εξαγάγει ολόκληρο το πακέτο. Η υπάρχουσα εγκατάσταση διατηρήθηκε.",
        ["ActivationFailed"]="Η ενεργοποίηση δεν ολοκληρώθηκε. Έλεγξε Internet, κωδικό και δικαίωμα χρήσης αυτής της έκδοσης. Μπορείς να ξαναδοκιμάσεις.",
        ["PreferenceFailed"]="Η γλώσσα άλλαξε για αυτό το παράθυρο, αλλά δεν αποθηκεύτηκε για την επόμενη εκκίνηση.",
        ["LtStartup"]="Η αυτόματη φόρτωση ρυθμίστηκε. Άνοιξε ξανά το AutoCAD και γράψε AER. Το CAD μπορεί να ζητήσει έγκριση για τα acadltdoc.lsp και MLDD-STARTUP.lsp.",
        ["Registered"]="Η αυτόματη φόρτωση ρυθμίστηκε. Άνοιξε ξανά το CAD και γράψε AER.", ["Disabled"]="Η αυτόματη φόρτωση είναι απενεργοποιημένη. Για χειροκίνητη χρήση φόρτωσε το production VLX με APPLOAD.",
        ["CadNotFound"]="Δεν εντοπίστηκε έτοιμο προφίλ του επιλεγμένου CAD. Άνοιξέ το μία φορά, κλείσ' το και πάτησε «Ρύθμιση φόρτωσης».",
        ["Conflict"]="Η αυτόματη φόρτωση χρειάζεται έλεγχο: υπάρχει προηγούμενη καταχώριση ή αλλαγμένο αρχείο. Οι υπάρχουσες ρυθμίσεις διατηρήθηκαν."
    };

    internal string Language { get; }
    /// <summary>
    /// Normalizing once here means the indexer only has to compare with "el".
    /// </summary>
    public ActivationUiText(string language) => Language = UiLanguage.Normalize(language);

    internal static ActivationUiText For(string language) => new(language);

    /// <summary>
    /// Only the English keys are listed, so callers that iterate them rely on Greek having the same
    /// set.
    /// </summary>
    internal static IEnumerable<string> Keys => English.Keys;

    /// <summary>
    /// "el" selects the Greek table and any other normalized value falls back to English; an
    /// unknown key throws.
    /// </summary>
    internal string this[string key] => (Language == "el" ? Greek : English)[key];

}
