/*
 * Tests the activation helpers and the checks around them. They cover how an activation code is
 * normalized, how the setup result line is found in setup output and turned into a message, and
 * how a signed update-download ticket is checked against its key, signature and location. They
 * also cover how update coverage is read for the installed release and how a UI language choice is
 * saved and resolved. Each refusal is recognized by the exception's Message, a short code such as
 * "code_format" or "download_key".
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MinoZa.Activation;
using MinoZa.Desktop.Shared;
using MinoZa.Licensing.Lab;

namespace MinoZa.Tests;

public sealed class ActivationTests
{
    /// <summary>
    /// Builds one setup result line: InstallOutcome.Prefix followed by a JSON object with schema 1,
    /// a fixed target, configureOnly false and an autoLoad block. For example, Result("disabled",
    /// "None") gives the prefix plus
    /// {"schema":1,...,"autoLoad":{"requested":true,"state":"disabled","kind":"None","reason":""}};
    /// requested defaults to true, so only the contradictory case has to pass it.
    /// </summary>
    static string Result(string state, string kind, bool requested = true) =>
        InstallOutcome.Prefix + JsonSerializer.Serialize(new { schema = 1, target = "AutoCADLT", configureOnly = false, autoLoad = new { requested, state, kind, reason = "" } });

    [Fact]
    public void RunChecksTheCodeThenShowsTheSetupOutcome()
    {
        // Surrounding spaces, the case of the letters, the leading "mldd-" and the hyphens all go:
        // " mldd-AB12-cd34 " comes back as "ab12cd34".
        Assert.Equal("ab12cd34", ActivationService.Normalize(" mldd-AB12-cd34 "));
        // A code with only four characters after its prefix is refused with "code_format" rather
        // than being padded or cut.
        Assert.Equal("code_format", Assert.Throws<InvalidDataException>(() => ActivationService.Normalize("MLDD-ab12")).Message);
        var en = ActivationUiText.For("en"); var el = ActivationUiText.For("el");
        // Each tuple pairs a setup state and auto-load kind with the UI text key whose message it
        // must produce.
        foreach (var (state, kind, key) in new[] { ("registered", "AutoCADLTBundle", "Registered"), ("registered", "AutoCADLTUserStartup", "LtStartup"),
                     ("disabled", "None", "Disabled"), ("cad-not-found", "None", "CadNotFound"), ("conflict", "GstarUserStartup", "Conflict") })
        {
            // The result line sits between other log lines, indented and with CRLF line ends, so
            // Parse has to pick it out of surrounding setup output.
            var outcome = InstallOutcome.Parse("setup log\r\n  " + Result(state, kind) + "\r\ndone");
            // After an activation the English message is the Activated text followed by the
            // outcome's own text; without one, only the outcome text is shown, here checked in
            // Greek.
            Assert.Equal(en["Activated"] + en[key], outcome.Message(true, "en"));
            Assert.Equal(el[key], outcome.Message(false, "el"));
        }
    }

    [Fact]
    public void SetupResultIsRefusedWhenAmbiguousOrContradictory()
    {
        // One valid line given twice is ambiguous, and registered with requested false contradicts
        // itself; both are refused with "installation_result".
        string line = Result("disabled", "None");
        foreach (var text in new[] { line + "\n" + line, Result("registered", "AutoCADLTBundle", requested: false) })
            Assert.Equal("installation_result", Assert.Throws<InvalidDataException>(() => InstallOutcome.Parse(text)).Message);
    }

    /// <summary>
    /// Builds a ticket bound to the request's device, session, nonce, activation and release, valid
    /// for 60 seconds from now, for a GET of exactly uri; the three digest fields are fixed filler.
    /// </summary>
    static byte[] Ticket(ECDsa signer, string keyId, LeaseRequest request, Uri uri, long now)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 1, product = "minoza-duct-design", environment = "production", kind = "update-download", device = request.Device, session = request.Session,
            nonce = request.Nonce, activation = request.Activation, release = request.Release, issuedAt = now, expiresAt = now + 60, method = "GET", url = uri.AbsoluteUri,
            catalogSHA256 = new string('a', 64), packageSHA256 = new string('b', 64), ticket = new string('c', 64)
        });
        // What is signed is the prefix line followed by the payload, not the payload alone, in
        // fixed-field r‖s form (64 bytes on P-256); a verifier must prepend the same line to
        // match.
        var signature = signer.SignData([.. Encoding.UTF8.GetBytes("MinoZa.UpdateDownload.v1\n"), .. payload], HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The envelope carries the key id beside the encoded payload and signature, so the key id
        // can be checked separately from the signature.
        return JsonSerializer.SerializeToUtf8Bytes(new { algorithm = "ES256", keyId, payload = Protocol.Encode(payload), signature = Protocol.Encode(signature) });
    }

    [Fact]
    public void DownloadTicketIsRefusedForAnotherKeySignatureHostOrPath()
    {
        using var trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Only the trusted key's public key is registered, under the id "test-key"; the other key
        // is never trusted.
        var trust = new PublicTrust("production", ActivationService.Endpoint, "test-key", Convert.ToBase64String(trusted.ExportSubjectPublicKeyInfo()));
        var request = new LeaseRequest { Schema = 1, Product = "minoza-duct-design", Environment = "production", Organization = "org", Subject = "subject", Device = "device-0001",
            Session = Protocol.Token(), Nonce = Protocol.Token(), Release = 60, Activation = Protocol.Token(), Credential = Protocol.Token() };
        var uri = new Uri("https://dist.vendor.example/releases/1.2.3/minoza.zip");
        var now = DateTimeOffset.UtcNow;
        // Verify runs at the very instant the ticket was issued, so expiry cannot be the cause of
        // a refusal and only the case under test can fail.
        string Refusal(byte[] ticket, Uri at) => Assert.Throws<InvalidDataException>(() => UpdateDownloadClient.Verify(ticket, request, trust, at, now)).Message;

        // Signed by the trusted key but naming another key id: refused as "download_key" before
        // the signature matters.
        Assert.Equal("download_key", Refusal(Ticket(trusted, "other-key", request, uri, now.ToUnixTimeSeconds()), uri));
        // The right key id with a signature from another key is refused as "download_signature".
        Assert.Equal("download_signature", Refusal(Ticket(other, "test-key", request, uri, now.ToUnixTimeSeconds()), uri));
        // One location on another host and one on the same host under another path.
        foreach (var at in new[] { "https://updates.minoza.example/releases/1.2.3/minoza.zip", "https://dist.vendor.example/other/1.2.3/minoza.zip" })
        {
            var elsewhere = new Uri(at);
            // The ticket names the very URL it is checked at, so "download_resource" comes from
            // the location itself and not from a mismatch between ticket and request.
            Assert.Equal("download_resource", Refusal(Ticket(trusted, "test-key", request, elsewhere, now.ToUnixTimeSeconds()), elsewhere));
        }
    }

    [Fact]
    public async Task UpdateCoverageGoesOnForTheInstalledLicensedReleaseAndRefusesAnOlderOne()
    {
        // A fresh temporary directory, deleted with its contents in the finally block.
        string root = Directory.CreateTempSubdirectory("minoza-coverage-").FullName;
        try
        {
            // The configuration as ActivationService writes it for release 60.
            File.WriteAllBytes(Path.Combine(root, "test-package.json"), JsonSerializer.SerializeToUtf8Bytes(new PersonalConfig(Protocol.Token(), "org", "subject", "ab12cd34", 60, "production", ActivationService.Endpoint), ActivationService.Json));
            // The configuration is for release 60, so a running release of 59 is refused as
            // "installed_build_not_newer".
            Assert.Equal("installed_build_not_newer", (await Assert.ThrowsAsync<InvalidDataException>(() => UpdateLicenseCoverage.ReadAsync(root, 59))).Message);
            // Release 60 gets past that check to the built-in production trust, which this build does not embed.
            Assert.Equal("production_trust_unconfigured", (await Assert.ThrowsAsync<InvalidDataException>(() => UpdateLicenseCoverage.ReadAsync(root, 60))).Message);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void LanguagePreferenceIsSavedResolvedAndRefused()
    {
        // A unique path that is not created here; the finally block deletes it only if Save made
        // it.
        string directory = Path.Combine(Path.GetTempPath(), "minoza-language-" + Guid.NewGuid().ToString("N"));
        try
        {
            var preferences = new UiLanguagePreferences(directory);
            // With nothing saved, the system culture "el-GR" resolves to "el".
            Assert.Equal("el", preferences.Resolve("el-GR"));
            preferences.Save("el");
            // A saved choice wins over the system culture.
            Assert.Equal("el", preferences.Resolve("en-US"));
            // An unsupported language throws and leaves the earlier saved choice in place, as the
            // next line checks.
            Assert.Throws<ArgumentException>(() => preferences.Save("fr"));
            Assert.Equal("el", preferences.Resolve("en-US"));
            // A file that Save did not write counts as no saved choice.
            File.WriteAllText(preferences.FilePath, "{\"schema\":1,\"language\":\"el\",\"extra\":true}");
            // The unexpected "extra" property makes the file count as unsaved, so resolution falls
            // back to the system culture, "en".
            Assert.Equal("en", preferences.Resolve("en-US"));
            // Saving at the root of a drive is refused with the IOException code
            // "preference_root".
            Assert.Equal("preference_root", Assert.Throws<IOException>(() => new UiLanguagePreferences(Path.GetPathRoot(directory)!).Save("en")).Message);
        }
        finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
    }
}
