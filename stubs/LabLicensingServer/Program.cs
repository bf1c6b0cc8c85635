// Stand-in lab licensing server. It stands where the lab licensing server that LoopbackTransport
// talks to would be (http://127.0.0.1:port/, v1/activate, v1/refresh, v1/deactivate), and it refuses
// every request: each one is answered 403 Forbidden with no body. It issues no lease, holds no key
// and never grants a licence.
// Usage: LabLicensingServer <port>
using System.Net;

if (args.Length != 1 || !int.TryParse(args[0], out int port) || port is < 1 or > 65535)
{
    Console.Error.WriteLine("usage: LabLicensingServer <port>");
    return 2;
}
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };
Console.WriteLine($"Stand-in lab licensing server on http://127.0.0.1:{port}/: every request is refused (403).");
try
{
    while (true)
    {
        var context = await listener.GetContextAsync();
        context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
        context.Response.ContentLength64 = 0;
        context.Response.Close();
    }
}
catch (Exception stopped) when (stopped is HttpListenerException or ObjectDisposedException) { return 0; }
