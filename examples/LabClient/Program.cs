// Example of the licensing lab library: a LicenseClient over LoopbackTransport to a lab licensing
// server on 127.0.0.1, trusting the lab key given here (key id and base64 SubjectPublicKeyInfo of a
// P-256 public key). It activates with the code given, asks for a cached grant of "duct.design",
// and prints the licence state and whether a grant was given.
// Usage: LabClient <port> <key id> <base64 public key> <activation code>
using MinoZa.Licensing.Lab;

if (args.Length != 4 || !int.TryParse(args[0], out int port) || port is < 1 or > 65535)
{
    Console.Error.WriteLine("usage: LabClient <port> <key id> <base64 public key> <activation code>");
    return 2;
}
using var transport = new LoopbackTransport(new Uri($"http://127.0.0.1:{port}/"));
using var client = new LicenseClient(transport, Convert.FromBase64String(args[2]), args[1],
    "lab-organization", "lab-subject", "lab-device", 60, null, TrustEnvironment.LocalLab);
LicenseState state = await client.ActivateAsync(args[3]);
var grant = client.AuthorizeCached("duct.design", Protocol.Token()).Grant;
Console.WriteLine(state == LicenseState.Denied
    ? "Licence state: Denied (the licensing server refused the licence)"
    : $"Licence state: {state}");
Console.WriteLine(grant is null
    ? "Grant for duct.design: none given"
    : $"Grant for duct.design: given until {DateTimeOffset.FromUnixTimeSeconds(grant.ExpiresAt):u}");
return grant is null ? 1 : 0;
