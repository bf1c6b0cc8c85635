using System.Security.Cryptography;
using MinoZa.Activation;
using MinoZa.Licensing.Lab;
namespace MinoZa.Tests;
public sealed class ScratchActivationProbeTests
{
    [Fact]
    public void Probe()
    {
        using var trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var trust = new PublicTrust("production", ActivationService.Endpoint, "test-key", Convert.ToBase64String(trusted.ExportSubjectPublicKeyInfo()));
        var request = new LeaseRequest { Schema = 1, Product = "minoza-duct-design", Environment = "production", Organization = "org", Subject = "subject", Device = "device-0001",
            Session = Protocol.Token(), Nonce = Protocol.Token(), Release = 60, Activation = Protocol.Token(), Credential = Protocol.Token() };
        var uri = new Uri("https://dist.vendor.example/releases/1.2.3/minoza.zip");
        var now = DateTimeOffset.UtcNow;
        var m = typeof(ActivationTests).GetMethod("Ticket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var t = UpdateDownloadClient.Verify((byte[])m.Invoke(null, [trusted, "test-key", request, uri, now.ToUnixTimeSeconds()])!, request, trust, uri, now);
        Assert.Equal(new string('c', 64), t.Ticket);
    }
}
