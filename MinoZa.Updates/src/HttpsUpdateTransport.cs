using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace MinoZa.Updates;

/// <summary>
/// Opens one HTTPS resource per call and presents the download ticket that its delegate obtains for
/// that exact URI. Redirects and cookies are off, and only a 200 answer is read, so a refused ticket
/// ends the download instead of being retried.
/// </summary>
public sealed class HttpsUpdateTransport : IUpdateTransport, IDisposable
{
    private readonly Func<Uri, CancellationToken, Task<string>> ticket;
    private readonly HttpClient client;

    public HttpsUpdateTransport(Func<Uri, CancellationToken, Task<string>> ticket)
    {
        this.ticket = ticket;
        // The timeout covers the request up to the response headers; callers bound the body.
        client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<Stream> Open(Uri uri, CancellationToken cancellation)
    {
        // Checked before the ticket is asked for, so no ticket is obtained or sent for another
        // scheme, port, user info, query or fragment.
        Uri resource = ManifestVerifier.RequireHttps(uri.AbsoluteUri);
        // A refused ticket throws from the delegate, and nothing is requested.
        string presented = await ticket(resource, cancellation);
        using var request = new HttpRequestMessage(HttpMethod.Get, resource);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", presented);
        HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        try
        {
            // With redirects off a 3xx arrives here unread and, like a refused ticket, is not 200.
            if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException("download_status", null, response.StatusCode);
            // Disposing the returned stream releases the response.
            return await response.Content.ReadAsStreamAsync(cancellation);
        }
        catch { response.Dispose(); throw; }
    }

    public void Dispose() => client.Dispose();
}
