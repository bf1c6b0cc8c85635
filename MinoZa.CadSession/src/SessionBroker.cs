/*
 * Polls one folder for operation request files, validates each one and answers it with an ALLOW,
 * DENY or CLOSED response file. The session ends when a CLOSE request arrives, when the cached
 * authorization stops granting, or when the optional lifetime decides to close. SessionBroker
 * drives each tick and relies on SessionFiles to check paths, parse the fixed seven-line request
 * format and write responses through a pending file. The broker's state is the set of consumed
 * nonces, the timestamp of the last accepted request and at most one in-flight license refresh.
 * Close ends the client session and cancels that refresh, and DrainAsync waits for it.
 */
using System.IO;
using System.Text;
using MinoZa.DeviceTest;
using MinoZa.Licensing.Lab;

namespace MinoZa.CadSession;

/// <summary>
/// №60 CAD session broker. Answers operation requests only inside its own
/// folder, gives a license decision per operation, and closes on request,
/// on license loss or when its lifetime says so.
/// </summary>
internal sealed class SessionBroker
{
    /// <summary>
    /// Cap on the nonce set. Once 65536 nonces are recorded, every further valid request is denied
    /// and the set stops growing.
    /// </summary>
    internal const int MaximumNonces = 65536;
    /// <summary>
    /// Idle window after the last accepted request. Inside it, polling uses 10 ms and a refresh may
    /// start; past it, polling uses 100 ms.
    /// </summary>
    internal const int IdleSeconds = 240;

    private readonly string folder;
    private readonly string session;
    private readonly LicenseClient client;
    private readonly Action save;
    private readonly TimeProvider clock;
    private readonly Action<string, string, string, string, string, string> reply;
    private readonly CadLifetime? lifetime;
    /// <summary>
    /// Nonces (field 2) already accepted during this broker's life, compared ordinally. A repeated
    /// nonce is answered with DENY.
    /// </summary>
    private readonly HashSet<string> consumed = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource shutdown = new();
    private long lastActivity;
    /// <summary>
    /// Non-null while a refresh is in flight. TickAsync awaits it once it has completed, clears it
    /// and then calls save.
    /// </summary>
    private Task<LicenseState>? refresh;

    internal bool Closed { get; private set; }
    /// <summary>
    /// For example, 30 s since the last activity gives 10 ms, and 300 s gives 100 ms.
    /// </summary>
    internal int PollDelayMilliseconds =>
        clock.GetElapsedTime(lastActivity).TotalSeconds < IdleSeconds ? 10 : 100;

    internal SessionBroker(string folder, string session, LicenseClient client, Action save,
        TimeProvider? clock = null,
        Action<string, string, string, string, string, string>? reply = null,
        CadLifetime? lifetime = null)
    {
        if (!Protocol.IsToken(session)) throw new ArgumentException(nameof(session));
        // Normalized so that DiscardMalformed can compare a request's directory against it.
        this.folder = Path.GetFullPath(folder);
        this.session = session;
        this.client = client;
        this.save = save;
        this.clock = clock ?? TimeProvider.System;
        this.reply = reply ?? SessionFiles.Reply;
        this.lifetime = lifetime;
        // Construction counts as activity, so the first 240 s poll at the fast rate.
        lastActivity = this.clock.GetTimestamp();
    }

    /// <summary>
    /// One quiet tick. False means exit.
    /// </summary>
    internal async Task<bool> TickAsync()
    {
        if (Closed) return false;
        StateStore.RejectReparseAncestors(folder);
        if (refresh?.IsCompleted == true)
        {
            // Awaiting a faulted refresh rethrows its exception out of TickAsync before save runs.
            await refresh;
            refresh = null;
            save();
        }
        var attachmentOutstanding = false;
        // At most 32 request files are handled per tick; any others wait for later ticks.
        foreach (var input in Directory.EnumerateFiles(folder, "mlopx*.request").Take(32))
        {
            try
            {
                SessionFiles.CheckedPath(input, "mlopx");
                // Any unanswered request, even one that later proves malformed, marks an
                // attachment as outstanding for the lifetime check.
                if (!File.Exists(input + ".response"))
                    attachmentOutstanding = true;
                var fields = SessionFiles.Read(input);
                if (!SessionFiles.ValidOperation(fields, session))
                {
                    DiscardMalformed(input);
                    continue;
                }
                // Validation runs first, so a malformed request is discarded even if it already
                // has a response.
                if (File.Exists(input + ".response")) continue;
                // The count test comes first, so at the cap even a new nonce is denied without
                // being added; a duplicate nonce fails Add.
                if (consumed.Count >= MaximumNonces || !consumed.Add(fields[2]))
                {
                    reply(input, "DENY", fields[2], session, fields[4],
                        "PACKAGE_OR_STATE_ERROR");
                    continue;
                }
                // Only well-formed requests with a fresh nonce restart the idle window.
                lastActivity = clock.GetTimestamp();
                if (fields[1] == "CLOSE")
                {
                    reply(input, "CLOSED", fields[2], session, fields[4], "CLOSED");
                    Close();
                    return false;
                }
                // Each CHECK is decided by the cached authorization for "duct.design"; a missing
                // grant gives DENY with LICENSE_NOT_AUTHORIZED.
                var decision = client.AuthorizeCached("duct.design", Protocol.Token());
                reply(input, decision.Grant is null ? "DENY" : "ALLOW", fields[2], session,
                    fields[4], decision.Grant is null ? "LICENSE_NOT_AUTHORIZED" : "VERIFIED_BY_HELPER");
            }
            catch (Exception file) when (file is IOException or UnauthorizedAccessException
                                               or InvalidDataException or ArgumentException)
            {
                // If reply threw after the nonce was added, that nonce stays consumed and the
                // request is still deleted.
                DiscardMalformed(input);
            }
        }
        // This runs on every tick, even with no requests, so losing the grant closes the broker.
        if (client.AuthorizeCached("duct.design", Protocol.Token()).Grant is null)
        {
            Close();
            return false;
        }
        // The callback reports whether the folder still holds any pending file or any request
        // without a response.
        if (lifetime?.ShouldClose(attachmentOutstanding,
            () => Directory.EnumerateFiles(folder).Any(p =>
                p.EndsWith(".pending", StringComparison.OrdinalIgnoreCase) ||
                (p.EndsWith(".request", StringComparison.OrdinalIgnoreCase) &&
                 !File.Exists(p + ".response")))) == true)
        {
            Close();
            return false;
        }
        // A refresh starts only while recently active, with none already running, and when the
        // client reports one due. Close cancels it through shutdown.
        if (clock.GetElapsedTime(lastActivity).TotalSeconds < IdleSeconds &&
            refresh is null && client.IsRefreshDue)
        {
            refresh = client.RefreshAsync(shutdown.Token);
        }
        return true;
    }

    private void Close()
    {
        // Closed is set before the client session ends, so later ticks return false straight away.
        Closed = true;
        client.EndSession();
        shutdown.Cancel();
    }

    internal async Task DrainAsync()
    {
        Close();
        try
        {
            // Cancellation caused by Close is swallowed; any other fault propagates to the caller.
            if (refresh is not null) await refresh;
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
    }

    // A malformed request is deleted without an answer and consumes no nonce.
    private void DiscardMalformed(string input)
    {
        // Only files directly inside the broker folder are deleted, compared case-insensitively.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(input)),
            folder, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            SessionFiles.CheckedPath(input, "mlopx");
            File.Delete(input);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                            or InvalidDataException or ArgumentException) { }
    }
}

/// <summary>Versioned line files: reject control bytes, accept LF or CRLF, one trailing line break.</summary>
internal static class SessionFiles
{
    internal const string Header = "MLDD-SESSION-PILOT-1";
    internal static readonly string[] Scopes = ["command", "transaction", "write", "export"];

    internal static string CheckedPath(string path, string prefix)
    {
        // The path must be absolute, the file name must start with the prefix and the path must
        // end in .request, all case-insensitively. Otherwise InvalidDataException is thrown, which
        // callers catch.
        if (!Path.IsPathFullyQualified(path) ||
            !Path.GetFileName(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !path.EndsWith(".request", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException();
        path = Path.GetFullPath(path);
        StateStore.RejectReparseAncestors(path);
        return path;
    }

    /// <summary>
    /// Fields of a printable ASCII file of at most 512 bytes. CRLF counts as a
    /// line break; a lone CR is rejected.
    /// </summary>
    internal static string[] Read(string path)
    {
        StateStore.RejectReparseAncestors(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // One byte beyond the limit lets a file longer than 512 bytes be detected without reading
        // all of it.
        var content = new byte[513];
        var count = stream.ReadAtLeast(content, content.Length, throwOnEndOfStream: false);
        if (count > 512 || count == 0 ||
            content.Take(count).Any(b => b != 10 && b != 13 && (b < 32 || b > 126)))
            throw new InvalidDataException();
        var text = Encoding.ASCII.GetString(content, 0, count).Replace("\r\n", "\n", StringComparison.Ordinal);
        if (text.Contains('\r')) throw new InvalidDataException();
        var lines = text.Split('\n');
        // The content must end with a line break. "A\nB\n" splits into ["A","B",""] and returns
        // ["A","B"], while "A\nB" is rejected.
        if (lines[^1] != "") throw new InvalidDataException();
        return lines[..^1];
    }

    internal static void Reply(string input, string result, string nonce, string session,
        string scope, string reason) =>
        ReplyAttached(input, result, nonce, session, scope, reason, null);

    /// <summary>
    /// Writes the response through a pending file that is flushed to disk and
    /// moved into place without overwriting. LF inside the body; an optional
    /// attachment follows the final LF.
    /// </summary>
    internal static void ReplyAttached(string input, string result, string nonce, string session,
        string scope, string reason, string? attachment)
    {
        StateStore.RejectReparseAncestors(input);
        var output = input + ".response";
        var pending = output + ".pending";
        var pendingOwned = false;
        if (File.Exists(pending) || Directory.Exists(pending)) StateStore.RejectReparseAncestors(pending);
        if (File.Exists(output) || Directory.Exists(output)) StateStore.RejectReparseAncestors(output);
        try
        {
            // The attachment may hold at most 2048 characters, each printable ASCII or LF.
            if (attachment is not null &&
                (attachment.Length > 2048 ||
                 attachment.Any(c => c != '\n' && (c < 32 || c > 126))))
                throw new InvalidDataException();
            // The trailing empty element makes each of the nine body lines end with LF, so the
            // attachment starts after the final LF.
            var bytes = Encoding.ASCII.GetBytes(string.Join('\n', Header, result, nonce,
                session, scope, SessionBuild.ReleaseText, reason,
                "PILOT-NOT-TAMPER-PROOF", "END", "") + attachment);
            // CreateNew throws if a pending file already exists. pendingOwned is set only after
            // creation, so another writer's pending file is never deleted.
            using (var stream = new FileStream(pending, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                pendingOwned = true;
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // If the request vanished, pendingOwned is still true, so the finally block removes
            // the pending file.
            if (!File.Exists(input)) return;
            // Without overwrite, the move throws if a response already exists.
            File.Move(pending, output, overwrite: false);
            pendingOwned = false;
            // If the request disappeared during the move, the new response is removed.
            if (!File.Exists(input)) File.Delete(output);
        }
        finally
        {
            if (pendingOwned) File.Delete(pending);
        }
    }

    /// <summary>
    /// Requires exactly seven lines: header, CHECK or CLOSE, a token nonce, this session, a known
    /// scope, the release text and END.
    /// </summary>
    internal static bool ValidOperation(string[] f, string session) =>
        f.Length == 7 && f[0] == Header && f[1] is "CHECK" or "CLOSE" &&
        Protocol.IsToken(f[2]) && f[3] == session && Scopes.Contains(f[4], StringComparer.Ordinal) &&
        f[5] == SessionBuild.ReleaseText && f[6] == "END";
}
