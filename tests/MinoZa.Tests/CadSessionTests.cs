/*
 * Tests the session broker that answers CAD request files. Also tested are the strict line-file
 * reader and the reply writer, the rule that closes a session once the CAD program is gone, and
 * the helper's command-line entry point. Broker builds a broker over a licence activated against
 * the in-process LabServer with a settable Clock. Tests drop ".request" files into a temporary
 * folder, call TickAsync and compare each ".response" file with the exact text Answer builds.
 * Moving the clock past the lease's refresh or expiry times drives the refresh and expiry paths.
 * Every folder made by Folder is deleted in Dispose.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using MinoZa.CadSession;
using MinoZa.Licensing.Lab;
using static MinoZa.Tests.LicensingTests;

namespace MinoZa.Tests;

public sealed class CadSessionTests : IDisposable
{
    /// <summary>
    /// First line of every request and reply in these tests.
    /// </summary>
    const string Header = "MLDD-SESSION-PILOT-1";
    /// <summary>
    /// Filled by Folder so that Dispose can remove each folder a test created.
    /// </summary>
    readonly List<string> folders = [];

    public void Dispose() { foreach (var folder in folders) Directory.Delete(folder, true); }

    /// <summary>
    /// A folder named with a random token under the temp path, recorded for removal.
    /// </summary>
    string Folder() { var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Protocol.Token())).FullName; folders.Add(folder); return folder; }

    /// <summary>
    /// The file name is the prefix, a random token and ".request"; the text is written as ASCII
    /// bytes, so the tests can build bad files exactly.
    /// </summary>
    static string Write(string folder, string prefix, string text) { var path = Path.Combine(folder, prefix + Protocol.Token() + ".request"); File.WriteAllBytes(path, Encoding.ASCII.GetBytes(text)); return path; }

    /// <summary>
    /// Request lines in order: header, kind, nonce, session, the scope "command", release 60 and
    /// END.
    /// </summary>
    static string Operation(string folder, string kind, string nonce, string session) => Write(folder, "mlopx", $"{Header}\n{kind}\n{nonce}\n{session}\ncommand\n60\nEND\n");

    /// <summary>
    /// The exact reply text a response file must hold: header, result, the echoed nonce, session
    /// and scope, release 60, the reason, a fixed marker line and END.
    /// </summary>
    static string Answer(string result, string nonce, string session, string scope, string reason) =>
        $"{Header}\n{result}\n{nonce}\n{session}\n{scope}\n60\n{reason}\nPILOT-NOT-TAMPER-PROOF\nEND\n";

    /// <summary>The broker as Program.Serve builds it, over a licence activated with the lab peer.</summary>
    static async Task<(SessionBroker Broker, LicenseClient Client, LabServer Server, Clock Clock, string Session, Func<int> Saves)> Broker(ECDsa key, string folder)
    {
        // The clock starts at real time, and the lab server signs with the test's key on that same
        // clock.
        var clock = new Clock(DateTimeOffset.UtcNow);
        var server = new LabServer(key, clock);
        var client = Client(server, key, clock);
        // Activation with the code the lab server accepts must succeed, or every broker test would
        // start without a lease.
        Assert.Equal(LicenseState.Online, await client.ActivateAsync("ab12cd34"));
        string session = Protocol.Token();
        // Counts calls of the broker's save callback; it is returned as a Func so that a test
        // reads the count after ticking.
        int saves = 0;
        var broker = new SessionBroker(folder, session, client, () => saves++, null, SessionFiles.Reply,
            new CadLifetime(CadLifetime.ObserveWindowsCad, null));
        return (broker, client, server, clock, session, () => saves);
    }

    [Fact]
    public async Task BrokerAllowsChecksRefusesReplaysDropsMalformedAndClosesOnClose()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string folder = Folder(), nonce = Protocol.Token();
        var (broker, client, _, _, session, _) = await Broker(key, folder);
        using var _client = client;
        var check = Operation(folder, "CHECK", nonce, session);
        // The first tick answers the CHECK with ALLOW and returns true, so the broker keeps
        // running.
        Assert.True(await broker.TickAsync());
        Assert.Equal(Answer("ALLOW", nonce, session, "command", "VERIFIED_BY_HELPER"), File.ReadAllText(check + ".response"));
        // The same nonce sent again is denied, while a request with an unknown session is dropped,
        // as the assertion below shows.
        var replay = Operation(folder, "CHECK", nonce, session);
        var stranger = Operation(folder, "CHECK", Protocol.Token(), Protocol.Token());
        Assert.True(await broker.TickAsync());
        Assert.Equal(Answer("DENY", nonce, session, "command", "PACKAGE_OR_STATE_ERROR"), File.ReadAllText(replay + ".response"));
        // The stranger's request is deleted and gets no reply at all.
        Assert.False(File.Exists(stranger) || File.Exists(stranger + ".response"));
        string closeNonce = Protocol.Token();
        var close = Operation(folder, "CLOSE", closeNonce, session);
        // A CLOSE makes TickAsync return false and is answered CLOSED.
        Assert.False(await broker.TickAsync());
        Assert.Equal(Answer("CLOSED", closeNonce, session, "command", "CLOSED"), File.ReadAllText(close + ".response"));
        Assert.True(broker.Closed);
        // After the close the client's cached lease no longer grants anything.
        Assert.Null(client.AuthorizeCached("duct.design", Protocol.Token()).Grant);
        await broker.DrainAsync();
    }

    [Fact]
    public async Task BrokerClosesWhenARefreshLosesTheGrant()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (broker, client, server, clock, _, saves) = await Broker(key, Folder());
        using var _client = client;
        // From now on the server denies, and 600 s is the lab server's RefreshAfter offset, so a
        // refresh is due.
        server.Kind = "denial";
        clock.Now += TimeSpan.FromSeconds(600);
        // The first tick starts the due refresh; the next one takes its denial, saves and closes.
        Assert.True(await broker.TickAsync());
        Assert.False(await broker.TickAsync());
        Assert.True(broker.Closed);
        // The denial is saved exactly once before the broker closes.
        Assert.Equal(1, saves());
        await broker.DrainAsync();
    }

    [Fact]
    public async Task BrokerDeniesACheckOnceTheLeaseExpiredUnrenewed()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string folder = Folder(), nonce = Protocol.Token();
        var (broker, client, server, clock, session, _) = await Broker(key, folder);
        using var _client = client;
        server.Kind = "denial";
        // 1300 s is past the lease's 1200 s expiry, and the denying server cannot renew it.
        clock.Now += TimeSpan.FromSeconds(1300);
        var check = Operation(folder, "CHECK", nonce, session);
        // The check is answered DENY with "LICENSE_NOT_AUTHORIZED", and the tick returns false.
        Assert.False(await broker.TickAsync());
        Assert.Equal(Answer("DENY", nonce, session, "command", "LICENSE_NOT_AUTHORIZED"), File.ReadAllText(check + ".response"));
        await broker.DrainAsync();
    }

    [Fact]
    public void SessionFilesReadOnlyStrictLineFilesAndReplyThroughAPendingFile()
    {
        string folder = Folder();
        // Both LF and CRLF end a line.
        Assert.Equal(["a", "b"], SessionFiles.Read(Write(folder, "mlopx", "a\r\nb\n")));
        // 511 characters on a line are accepted; the next case shows that 512 are refused.
        Assert.Single(SessionFiles.Read(Write(folder, "mlopx", new string('x', 511) + "\n")));
        // Refused: an over-long line, an empty file, a tab, a DEL character, a lone CR inside a
        // line, and a last line with no newline.
        foreach (var bad in new[] { new string('x', 512) + "\n", "", "a\tb\n", "a\u007f\n", "a\rb\n", "a\nb" })
            Assert.Throws<InvalidDataException>(() => SessionFiles.Read(Write(folder, "mlopx", bad)));
        // A relative path is refused, and so is a full path whose prefix is not the one asked for.
        Assert.Throws<InvalidDataException>(() => SessionFiles.CheckedPath("mlopx12345678.request", "mlopx"));
        Assert.Throws<InvalidDataException>(() => SessionFiles.CheckedPath(Path.Combine(folder, "mlses12345678.request"), "mlopx"));
        // The reply is moved into place from a pending file and never replaces an existing one.
        var input = Write(folder, "mlopx", "x\n");
        SessionFiles.Reply(input, "ALLOW", "nonce-123", "session-1", "write", "VERIFIED_BY_HELPER");
        // A second reply to the same request throws and leaves the first reply untouched.
        Assert.Throws<IOException>(() => SessionFiles.Reply(input, "DENY", "nonce-123", "session-1", "write", "LICENSE_NOT_AUTHORIZED"));
        Assert.Equal(Answer("ALLOW", "nonce-123", "session-1", "write", "VERIFIED_BY_HELPER"), File.ReadAllText(input + ".response"));
        Assert.False(File.Exists(input + ".response.pending"));
        // Another writer's pending file is left in place and no response is written.
        var other = Write(folder, "mlopx", "x\n");
        File.WriteAllText(other + ".response.pending", "theirs");
        Assert.Throws<IOException>(() => SessionFiles.Reply(other, "ALLOW", "nonce-123", "session-1", "write", "VERIFIED_BY_HELPER"));
        Assert.Equal("theirs", File.ReadAllText(other + ".response.pending"));
        Assert.False(File.Exists(other + ".response"));
    }

    [Fact]
    public void CadLifetimeClosesAfterTwoSecondsOfAbsenceSampledOncePerSecond()
    {
        // The clock starts at the Unix epoch; cad false means the CAD program is absent; samples
        // counts calls of the presence probe.
        var time = new Clock(DateTimeOffset.UnixEpoch);
        bool? cad = false;
        int samples = 0;
        var lifetime = new CadLifetime(() => { samples++; return cad; }, time);
        // Sets the clock to ms after the epoch and asks whether the session should close.
        bool At(long ms, bool activity = false, bool pending = false) { time.Now = DateTimeOffset.UnixEpoch.AddMilliseconds(ms); return lifetime.ShouldClose(activity, () => pending); }
        // Absence seen from 0 ms closes only at 2000 ms; the calls at 500 ms and 2500 ms return
        // false.
        Assert.Equal([false, false, false, true, false], new[] { At(0), At(500), At(1000), At(2000), At(2500) });
        // Five calls but three samples: at 0, 1000 and 2000 ms; the calls at 500 and 2500 ms fall
        // within a second of a sample and do not probe.
        Assert.Equal(3, samples);
        // Activity, pending work and an unknown CAD state each restart the two seconds.
        Assert.Equal([false, false, false, false], new[] { At(3000, activity: true), At(4000), At(5000, pending: true), At(6000) });
        cad = null;
        // An unknown state does not close the session.
        Assert.False(At(7000));
        cad = false;
        // The two seconds count from the first absent sample after it, 8000 ms, so only 10000 ms
        // closes.
        Assert.Equal([false, false, true], new[] { At(8000), At(9000), At(10000) });
    }

    [Fact]
    public async Task MalformedArgumentsExitWithTwo()
    {
        // No arguments, too many arguments, a broker flag with no request, and non-numeric or zero
        // handles: each exits with 2.
        foreach (var args in new string[][] { [], ["a", "b"], ["--broker", "7"], ["--broker", "pipe", "x"], ["--broker", "0", "x"], ["--broker", "7", "a", "b"] })
            Assert.Equal(2, await MinoZa.CadSession.Program.Main(args));
        // The handle after the broker position becomes Readiness.Handle, and the rest pass through
        // unchanged as Arguments.
        var request = BrokerStartup.Parse(["7", "--signed", "p"]);
        Assert.Equal(["--signed", "p"], request.Arguments);
        Assert.Equal("7", request.Readiness.Handle);
    }

    [Fact]
    public async Task HelperProcessDeniesARequestItsInstallationRefusesAndIgnoresAMalformedOne()
    {
        string folder = Folder(), nonce = Protocol.Token();
        // A valid OPEN request, and one that differs only in its release line, 61 instead of 60.
        var valid = Write(folder, "mlses", $"{Header}\nOPEN\n{nonce}\n60\nEND\n");
        var malformed = Write(folder, "mlses", $"{Header}\nOPEN\n{nonce}\n61\nEND\n");
        // Both runs exit with 4, but only the valid request gets a DENY reply; the other gets no
        // response file.
        Assert.Equal(4, await Helper(valid));
        Assert.Equal(Answer("DENY", nonce, "", "OPEN", "PACKAGE_OR_STATE_ERROR"), File.ReadAllText(valid + ".response"));
        Assert.Equal(4, await Helper(malformed));
        Assert.False(File.Exists(malformed + ".response"));
    }

    [Fact]
    public async Task LaunchStartsTheBrokerAndFailsWhenItExitsWithoutTheLease()
    {
        string folder = Folder(), nonce = Protocol.Token();
        var request = Write(folder, "mlses", $"{Header}\nOPEN\n{nonce}\n60\nEND\n");
        // The broker executable that sits beside the test assembly, with ".exe" on Windows.
        var broker = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "CalraVo.exe" : "CalraVo");
        // Launch reports "broker_exited" when the broker ends without handing over the lease.
        Assert.Equal("broker_exited", (await Assert.ThrowsAsync<IOException>(() => BrokerStartup.Launch(broker, [request]))).Message);
        // The reply is the broker's own: this process wrote none.
        Assert.Equal(Answer("DENY", nonce, "", "OPEN", "PACKAGE_OR_STATE_ERROR"), File.ReadAllText(request + ".response"));
    }

    /// <summary>
    /// Runs the helper assembly through the dotnet host, using DOTNET_HOST_PATH when set and
    /// "dotnet" otherwise, with the request path as its only argument, and returns the exit code.
    /// </summary>
    static async Task<int> Helper(string request)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CalraVo.dll"));
        start.ArgumentList.Add(request);
        using var process = Process.Start(start)!;
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
}
