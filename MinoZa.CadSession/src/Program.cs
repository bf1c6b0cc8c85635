/*
 * Validates a session request file and then either launches the CAD executable or runs as a broker
 * that licenses and serves one CAD session. Without "--broker", Main checks the installation and
 * the runtime lease, validates the five-field OPEN request and hands the original arguments to
 * BrokerStartup.Launch. With "--broker", RunBrokerAsync reads the package config and the embedded
 * trust document, and opens or creates the device identity under an exclusive lock file. It then
 * activates or resumes online, checks a cached "duct.design" authorization and writes an ALLOW or
 * DENY reply beside the request. After that it polls a SessionBroker until it stops, and session
 * updates go back to device.dat through SaveSession.
 */
using MinoZa.DeviceTest;
using MinoZa.Licensing.Lab;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MinoZa.CadSession
{
    static class Program
    {
        /// <summary>
        /// Must equal the first line of every request, both when it is first validated and when
        /// TryDeny checks it again before replying.
        /// </summary>
        const string Header = "MLDD-SESSION-PILOT-1";
        /// <summary>
        /// Shared by the config and trust deserialization, so JSON property names match regardless
        /// of case.
        /// </summary>
        static readonly System.Text.Json.JsonSerializerOptions Json = new()
        { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Exit codes: 0 for success, 2 for bad arguments, 3 for busy, denied or identity failures,
        /// and 4 for request, package or state errors.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 0 && args[0] == "--broker")
            {
                BrokerStartup.Request startup;
                // Arguments after "--broker" go to BrokerStartup.Parse, which also yields the
                // readiness endpoint; an ArgumentException there maps to exit code 2.
                try { startup = BrokerStartup.Parse(args[1..]); }
                catch (ArgumentException) { return 2; }
                return await RunBrokerAsync(startup.Arguments, startup.Readiness);
            }
            // Accepts either exactly one request path or "--signed" followed by a path; for
            // example ["--signed", "x.mlses"] gives requestPath "x.mlses", and any other shape
            // returns 2.
            bool signedCad = args.Length == 2 && args[0] == "--signed";
            if (args.Length != 1 && !signedCad) return 2;
            string requestPath = signedCad ? args[1] : args[0];
            try
            {
                // The installation check and the lease come before the request is read, and the
                // lease stays held through Launch until Main returns.
                InstallationStartGuard.Check(AppContext.BaseDirectory);
                using var lease = Updates.ProtectedProductRuntime.OpenRequired(
                    System.Reflection.Assembly.GetExecutingAssembly(),
                    AppContext.BaseDirectory, "helper");
                string request = CheckedPath(requestPath, "mlses");
                var req = Read(request);
                // A malformed request returns 4 without a reply, because only well-formed requests
                // carry a nonce to answer.
                if (req.Length != 5 || req[0] != Header || req[1] != "OPEN" ||
                    !Protocol.IsToken(req[2]) || req[3] != "60" || req[4] != "END")
                    return 4;
                string exe = Path.Combine(AppContext.BaseDirectory, "CalraVo.exe");
                // The executable path is checked for reparse points before launch, and the
                // unmodified args array is passed through to it.
                StateStore.RejectReparseAncestors(exe);
                await BrokerStartup.Launch(exe, args);
                return 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                InvalidDataException or ArgumentException or System.ComponentModel.Win32Exception or
                System.Security.Cryptography.CryptographicException or
                System.Text.Json.JsonException or FormatException)
            {
                // TryDeny validates the request again and writes a DENY only if it still parses.
                TryDeny(requestPath, "PACKAGE_OR_STATE_ERROR");
                return 4;
            }
        }

        /// <summary>
        /// Repeats the plain-mode argument and request checks, then performs the licensing work
        /// itself and serves the session; the finally block removes the session folder once it has
        /// been created.
        /// </summary>
        static async Task<int> RunBrokerAsync(string[] args, BrokerStartup.Endpoint readiness)
        {
            bool signedCad = args.Length == 2 && args[0] == "--signed";
            if (args.Length != 1 && !signedCad) return 2;
            string requestPath = signedCad ? args[1] : args[0];
            // Both stay null until set further down, so the catch blocks and finally can tell how
            // far startup got.
            string? folder = null;
            string? timingsData = null;
            var startup = new StartupTimings();
            try
            {
                InstallationStartGuard.Check(AppContext.BaseDirectory);
                using var productLease = Updates.ProtectedProductRuntime.OpenRequired(
                    System.Reflection.Assembly.GetExecutingAssembly(),
                    AppContext.BaseDirectory, "helper");
                string request = CheckedPath(requestPath, "mlses");
                var req = Read(request);
                if (req.Length != 5 || req[0] != Header || req[1] != "OPEN" ||
                    !Protocol.IsToken(req[2]) || req[3] != "60" || req[4] != "END")
                    return 4;
                startup.Mark("request_validation");
                // The readiness notification is sent only after the request has passed validation
                // while the product lease is held.
                await BrokerStartup.NotifyLeaseHeld(readiness);
                startup.Mark("launcher_handoff");

                string baseDir = AppContext.BaseDirectory;
                string data = Path.Combine(baseDir, "Data");
                string file = Path.Combine(data, "device.dat");
                StateStore.RejectReparseAncestors(baseDir);
                string configPath = Path.Combine(baseDir, "test-package.json");
                StateStore.RejectReparseAncestors(configPath);
                // The config file is capped at 16 KiB, so for example a 20 000-byte file returns 4
                // before any parsing.
                if (new FileInfo(configPath).Length > 16 * 1024) return 4;
                var config = System.Text.Json.JsonSerializer.Deserialize<Config>(
                    File.ReadAllText(configPath), Json) ?? throw new InvalidDataException();
                // Both values must be protocol tokens; otherwise it returns 4 with no reply.
                if (!Protocol.IsToken(config.PackageId) || !Protocol.IsToken(config.ActivationCode)) return 4;
                Stream trustStream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("MinoZa.ProductionTrust.json") ??
                    throw new InvalidDataException();
                // The using takes ownership of the manifest resource stream so it is disposed
                // after deserialization.
                using var trustDocument = trustStream;
                var trust = System.Text.Json.JsonSerializer.Deserialize<Trust>(trustStream, Json) ??
                    throw new InvalidDataException();
                startup.Mark("package_read");

                Directory.CreateDirectory(data);
                StateStore.RejectReparseAncestors(data);
                // Set only after Data exists and has passed the reparse check, so earlier failures
                // pass null to startup.Save.
                timingsData = data;
                DeviceState deviceState;
                DeviceIdentity openedIdentity;
                // The lock covers only opening or creating the identity; if another process holds
                // it, the caller gets DENY BUSY_RETRY and exit 3.
                using (var identityLock = TryLock(data))
                {
                    if (identityLock is null)
                    {
                        Reply(request, "DENY", req[2], "", "OPEN", "BUSY_RETRY");
                        startup.Save(data, "busy");
                        return 3;
                    }
                    if (File.Exists(file))
                    {
                        StateStore.RejectReparseAncestors(file);
                        deviceState = StateStore.Load(file, config.PackageId);
                        openedIdentity = DeviceIdentity.Open(deviceState, config.PackageId);
                    }
                    else
                    {
                        // A stored key without device.dat is treated as an identity conflict
                        // rather than creating a second identity, and leads to
                        // LOCAL_IDENTITY_LOCKED.
                        if (DeviceIdentity.Exists(config.PackageId)) throw new CryptographicException();
                        openedIdentity = DeviceIdentity.Create(config.PackageId);
                        deviceState = openedIdentity.State(config.PackageId, null);
                        // If the first save fails, the new identity is disposed here because the
                        // using below it has not been reached yet.
                        try { StateStore.Save(file, config.PackageId, deviceState); }
                        catch { openedIdentity.Dispose(); throw; }
                    }
                }
                startup.Mark("identity_open");
                using var identity = openedIdentity;
                using var transport = new DeviceTransport(trust.Endpoint, identity,
                    signedCad, signedCad);
                // The nonce and the numeric value passed last both depend on whether signed mode
                // is on.
                using var client = new LicenseClient(transport, Convert.FromBase64String(trust.PublicKey),
                    trust.KeyId, config.Organization, config.Subject, identity.Device, 60, null,
                    TrustEnvironment.Production, signedCad ? req[2] : null,
                    signedCad ? 43_200 : 1_200);
                // Captures the deviceState loaded at startup, so later saves are checked against
                // the device and public key opened here.
                void SaveSessionState() => SaveSession(data, file, config.PackageId, deviceState, client.ExportSession());
                // The identity must refuse private key export; otherwise the
                // CryptographicException path reports LOCAL_IDENTITY_LOCKED.
                if (!identity.PrivateExportRejected()) throw new CryptographicException();
                startup.Mark("key_check_and_client");
                // A stored session is resumed online, and the activation code is used only when
                // none is stored.
                if (deviceState.Session is not null)
                    await client.ResumeOnlineAsync(deviceState.Session);
                else await client.ActivateAsync(config.ActivationCode);
                startup.Mark("online_exchange");
                if (client.AuthorizeCached("duct.design", Protocol.Token()).Grant is null)
                {
                    Reply(request, "DENY", req[2], "", "OPEN", "LICENSE_NOT_AUTHORIZED");
                    startup.Save(data, "denied");
                    return 3;
                }
                // The session is persisted only after authorization succeeds.
                SaveSession(data, file, config.PackageId, deviceState, client.ExportSession());

                string session = Protocol.Token();
                // In signed mode an ALLOW reply carries the transport's latest CAD grant, payload
                // then signature, attached to the reply file; with no grant available it becomes
                // DENY LICENSE_NOT_AUTHORIZED.
                void ReplyWithGrant(string input, string result, string nonce,
                    string localSession, string scope, string reason)
                {
                    if (signedCad && result == "ALLOW")
                    {
                        var grant = transport.LatestCadGrant;
                        if (grant is null) Reply(input, "DENY", nonce, localSession, scope,
                            "LICENSE_NOT_AUTHORIZED");
                        else SessionFiles.ReplyAttached(input, result, nonce, localSession, scope,
                            reason, grant.Payload + grant.Signature + "\n");
                        return;
                    }
                    Reply(input, result, nonce, localSession, scope, reason);
                }
                string directory = Path.Combine(data, "CadSessions");
                Directory.CreateDirectory(directory);
                StateStore.RejectReparseAncestors(directory);
                folder = Path.Combine(directory, session);
                CreatePrivateDirectory(folder);
                startup.Mark("state_and_session_save");
                // If the request file has disappeared, the caller is treated as gone: no reply is
                // written, and finally removes the new folder.
                if (!File.Exists(request))
                {
                    startup.Save(data, "caller_gone");
                    return 4;
                }
                ReplyWithGrant(request, "ALLOW", req[2], session, "OPEN", "VERIFIED_BY_HELPER");
                startup.Mark("reply");
                startup.Save(data, "reply_written");

                await Serve(folder, session, client, SaveSessionState, ReplyWithGrant);
                return 0;
            }
            catch (CryptographicException)
            {
                TryDeny(requestPath, "LOCAL_IDENTITY_LOCKED");
                startup.Save(timingsData, "identity_locked");
                return 3;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                InvalidDataException or ArgumentException or
                System.Text.Json.JsonException or FormatException)
            {
                TryDeny(requestPath, "PACKAGE_OR_STATE_ERROR");
                startup.Save(timingsData, "package_error");
                return 4;
            }
            finally
            {
                // Runs on every exit after the folder path has been assigned, including errors.
                if (folder is not null) CleanupSession(folder);
            }
        }

        /// <summary>
        /// Ticks the broker until TickAsync returns false, waiting the broker's own poll delay
        /// between ticks and 150 ms at the end; DrainAsync runs even if a tick throws.
        /// </summary>
        static async Task Serve(string folder, string session, LicenseClient client,
            Action save, Action<string, string, string, string, string, string> reply)
        {
            var broker = new SessionBroker(folder, session, client, save, null, reply,
                new CadLifetime(CadLifetime.ObserveWindowsCad, null));
            try
            {
                while (await broker.TickAsync())
                    await Task.Delay(broker.PollDelayMilliseconds);
                await Task.Delay(150);
            }
            finally { await broker.DrainAsync(); }
        }

        sealed record Config(string PackageId, string Organization, string Subject, string ActivationCode);
        sealed record Trust(string Endpoint, string KeyId, string PublicKey);

        /// <summary>
        /// Writes back only a newer session: with null next or a busy lock it does nothing. A
        /// changed device or public key throws. A stored sequence of 5 is replaced by 7 but kept
        /// against another 5.
        /// </summary>
        static void SaveSession(string data, string file, string package, DeviceState known,
            ActivationSession? next)
        {
            if (next is null) return;
            using var stateLock = TryLock(data);
            if (stateLock is null) return;
            var now = StateStore.Load(file, package);
            if (now.Device != known.Device || now.PublicKey != known.PublicKey)
                throw new CryptographicException();
            if (now.Session is null || now.Session.Sequence < next.Sequence)
                StateStore.Save(file, package, now with { Session = next });
        }

        /// <summary>
        /// Exclusive open with FileShare.None acts as a cross-process lock; an IOException means
        /// another holder, so it returns null, and disposing the stream releases it.
        /// </summary>
        static FileStream? TryLock(string folder)
        {
            string path = Path.Combine(folder, "device.lock");
            if (File.Exists(path)) StateStore.RejectReparseAncestors(path);
            try { return new FileStream(path, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return null; }
        }

        static void CreatePrivateDirectory(string path)
        {
            var user = System.Security.Principal.WindowsIdentity.GetCurrent().User ??
                throw new CryptographicException();
            var security = new DirectorySecurity();
            // Turns off inherited permissions so that only the current user and LocalSystem get
            // full control, passed down to child folders and files.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(user);
            var system = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
            foreach (var identity in new[] { user, system })
                security.AddAccessRule(new FileSystemAccessRule(identity,
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit |
                    InheritanceFlags.ObjectInherit, PropagationFlags.None,
                    AccessControlType.Allow));
            // The directory is created with this ACL already applied, and then checked for reparse
            // points.
            security.CreateDirectory(path);
            StateStore.RejectReparseAncestors(path);
        }

        static string CheckedPath(string path, string prefix) =>
            SessionFiles.CheckedPath(path, prefix);
        static string[] Read(string path) => SessionFiles.Read(path);
        static void Reply(string input, string result, string nonce, string session,
            string scope, string reason) => SessionFiles.Reply(input, result, nonce, session, scope, reason);

        /// <summary>
        /// Swallows every exception, because it runs on error paths and only makes a best effort to
        /// answer a request that is still valid.
        /// </summary>
        static void TryDeny(string path, string reason)
        {
            try
            {
                string input = CheckedPath(path, "mlses");
                var req = Read(input);
                if (req.Length == 5 && req[0] == Header && req[1] == "OPEN" &&
                    Protocol.IsToken(req[2]) && req[3] == "60" && req[4] == "END")
                    Reply(input, "DENY", req[2], "", "OPEN", reason);
            }
            catch { }
        }

        static void CleanupSession(string folder)
        {
            string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "Data", "CadSessions"));
            // Deletes only a folder directly under Data/CadSessions whose name is a token, so a
            // mismatched path is left untouched.
            if (Path.GetDirectoryName(Path.GetFullPath(folder)) != root ||
                !Protocol.IsToken(Path.GetFileName(folder))) return;
            try
            {
                StateStore.RejectReparseAncestors(folder);
                foreach (string path in Directory.EnumerateFiles(folder))
                    if (Path.GetFileName(path).StartsWith("mlopx", StringComparison.OrdinalIgnoreCase)) File.Delete(path);
                Directory.Delete(folder, false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
