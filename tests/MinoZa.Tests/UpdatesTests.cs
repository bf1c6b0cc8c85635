/*
 * Exercises MinoZa.Updates against packages and catalogs that UpdatePackageFixture signs at run
 * time in a temporary root, which each test disposes at its end. A test builds signed bytes, hands
 * them to the code under test and then compares the message of the InvalidDataException it throws,
 * so those error codes are what the assertions hold fixed. Transport serves only the URIs a test
 * puts in Resources, and Coverage answers allowed or not while counting its checks, so no network
 * or coverage service is reached.
 */
using System.Text;
using MinoZa.Updates;

namespace MinoZa.Tests;

public sealed class UpdatesTests
{
    [Fact]
    public async Task UpdateClientChecksDownloadsAndRefusesRollback()
    {
        using var fixture = new UpdatePackageFixture();
        // Installed defaults to version 2.4.0 at sequence 5, so the catalog for 2.5.0 at sequence
        // 6 counts as newer.
        var policy = fixture.Installed();
        var package = Encoding.UTF8.GetBytes("package 2.5.0"); var transport = new Transport();
        var newer = fixture.Catalog("2.5.0", 6, "r-2.5.0", package, localized: new() { ["el"] = new(["Νέο"], [], []) });
        // The package key must equal the URL that Catalog writes for version 2.5.0; any other URI
        // makes the Resources lookup in Transport throw.
        transport.Resources[policy.FeedUrl] = newer; transport.Resources[new("https://dist.vendor.example/releases/2.5.0/minoza.zip")] = package;
        var cache = Path.Combine(fixture.Root, "Updates");
        // Coverage(true) allows the release, and publishCadHint is why cad-update-hint.txt is
        // expected in the cache below.
        var client = new UpdateClient(cache, policy, transport, new Coverage(true), null, _ => long.MaxValue, publishCadHint: true);
        var checkedRelease = await client.Check(true);
        Assert.Equal((UpdateStatus.Available, "2.5.0"), (checkedRelease.Status, checkedRelease.Release.Version));
        var downloaded = await client.Download();
        Assert.Equal(package, File.ReadAllBytes(downloaded));
        Assert.Equal(UpdateStatus.Ready, client.Snapshot().Status);
        // The notes in the reader's language come with the release, as the release-notes window reads them.
        Assert.Equal(["Νέο"], client.History()[0].LocalizedNotes!["el"].Additions);
        Assert.StartsWith("MLDD-UPDATES-1\nready\n", File.ReadAllText(Path.Combine(cache, "cad-update-hint.txt")));
        client.Later();
        Assert.Equal(UpdateStatus.Snoozed, client.Snapshot().Status);
        // A lower sequence, or another catalog under the same sequence, leaves the head as it was.
        foreach (var replaced in new[] { fixture.Catalog("2.4.5", 5, "r-2.4.5", package), fixture.Catalog("2.5.0", 6, "r-2.5.0", package, ["changed"]) })
        {
            transport.Resources[policy.FeedUrl] = replaced;
            // The sequence 5 catalog is below the stored head's 6, and the second has sequence 6
            // with different notes, so its signed bytes differ from newer.
            Assert.Equal("check_failed", (await client.Check(true)).Error);
            Assert.Equal(newer, File.ReadAllBytes(Path.Combine(cache, "head.json")));
        }
        transport.Resources[policy.FeedUrl] = newer;
        // A separate cache folder and Coverage() with its default false give a client that has no
        // earlier head and is not covered.
        var denied = new UpdateClient(Path.Combine(fixture.Root, "Denied"), policy, transport, new Coverage(), null, _ => long.MaxValue);
        Assert.Equal(UpdateStatus.CoverageRequired, (await denied.Check(true)).Status);
        Assert.Equal("coverage", (await Assert.ThrowsAsync<InvalidDataException>(() => denied.Download())).Message);
    }

    [Fact]
    public void InstalledReleaseIsProvenFromItsArchive()
    {
        using var fixture = new UpdatePackageFixture();
        // Build signs the catalog over the zip's exact bytes, at sequence 5 for version 2.4.0.
        var (zip, catalog) = fixture.Build(); var policy = fixture.Policy;
        // Inspect proves the archive against the catalog and policy; its Manifest is used again in
        // the receipt check below.
        var proof = ReviewedInstalledPackage.Inspect(UpdatePackageFixture.Target, zip, catalog, policy);
        var installation = fixture.Install();
        // Read proves the archive as well and then checks the installed files and receipt; its
        // ManifestSha256 feeds the receipt check below.
        var installed = ReviewedInstalledPackage.Read(installation, UpdatePackageFixture.Target, zip, catalog, policy);
        // A target the policy is not for, and a receipt for another target, are refused.
        Assert.Equal("installed_target", Assert.Throws<InvalidDataException>(() => ReviewedInstalledPackage.Inspect("GstarCAD", zip, catalog, policy)).Message);
        // The receipt that Install wrote names AutoCADLT as its target, so GstarCAD does not match
        // it.
        Assert.Equal("installed_receipt", Assert.Throws<InvalidDataException>(() => InstalledReleaseMetadata.Read(installation, proof.Manifest, installed.ManifestSha256, "GstarCAD")).Message);
        // A changed managed file is the Repair case; a missing one is too.
        File.WriteAllText(Path.Combine(installation, "CalraVo.exe"), "changed");
        var changed = Assert.Throws<InvalidDataException>(() => ReviewedInstalledPackage.Read(installation, UpdatePackageFixture.Target, zip, catalog, policy));
        // Describe maps this error, in English, to the repair_required code.
        Assert.Equal(("managed_file_changed", "repair_required"), (changed.Message, MaintenanceMessages.Describe(changed, "en").Code));
        File.Delete(Path.Combine(installation, "CalraVo.exe"));
        Assert.Throws<FileNotFoundException>(() => ReviewedInstalledPackage.Read(installation, UpdatePackageFixture.Target, zip, catalog, policy));
        // An archive changed after signing is refused before any entry is read.
        File.AppendAllText(zip, " ");
        Assert.Equal("setup_archive_changed", Assert.Throws<InvalidDataException>(() => ReviewedInstalledPackage.Inspect(UpdatePackageFixture.Target, zip, catalog, policy)).Message);
    }

    [Fact]
    public void StartupLeaseVerifiesOnlyItsGroup()
    {
        using var fixture = new UpdatePackageFixture();
        // Install writes MLDD-INTEGRITY.json, which is signed over the same bytes it lays down.
        var installation = fixture.Install(); var runtime = fixture.Runtime;
        // CalraVo.exe is only in the helper group, so the desktop lease below still opens.
        File.WriteAllText(Path.Combine(installation, "CalraVo.exe"), "helpex");
        using (runtime.Open(installation, "desktop")) { }
        Assert.Equal("integrity_file_changed", Assert.Throws<InvalidDataException>(() => runtime.Open(installation, "helper")).Message);
        // Metadata that the signed record does not cover is refused before any group file is read.
        File.WriteAllText(Path.Combine(installation, "MLDD-RELEASE.json"), File.ReadAllText(Path.Combine(installation, "MLDD-RELEASE.json")) + " ");
        Assert.Equal("integrity_metadata_hash", Assert.Throws<InvalidDataException>(() => runtime.Open(installation, "desktop")).Message);
    }

    [Fact]
    public void PruneCacheRemovesOnlyProvenUnneededPackages()
    {
        using var fixture = new UpdatePackageFixture();
        var installation = fixture.Install(); var cache = Path.Combine(fixture.Root, "Updates"); Directory.CreateDirectory(cache);
        string Keep(string version, long sequence, byte[] package)
        {
            // Version 2.4.0 keeps the fixture's ReleaseId so its catalog matches the installed
            // release.
            var catalog = fixture.Catalog(version, sequence, version == UpdatePackageFixture.Version ? UpdatePackageFixture.ReleaseId : "r-" + version, package);
            File.WriteAllBytes(Path.Combine(cache, "release-" + ManifestVerifier.Digest(catalog) + ".json"), catalog);
            File.WriteAllBytes(Path.Combine(cache, "package-" + ManifestVerifier.Digest(package) + ".zip"), package);
            return "package-" + ManifestVerifier.Digest(package) + ".zip";
        }
        // Installed matches Installed() at 2.4.0 and sequence 5, current matches head.json, old is
        // 2.3.0 and unknown has no catalog at all.
        string installed = Keep("2.4.0", 5, [1]), old = Keep("2.3.0", 4, [2]), current = Keep("2.5.0", 6, [3]), unknown = "package-" + ManifestVerifier.Digest([4]) + ".zip";
        File.WriteAllBytes(Path.Combine(cache, "head.json"), fixture.Catalog("2.5.0", 6, "r-2.5.0", [3]));
        File.WriteAllBytes(Path.Combine(cache, unknown), [4]);
        var client = new UpdateClient(cache, fixture.Installed(), new Transport(), new Coverage());
        var preview = client.PruneCache(installation);
        // Only old is offered: installed is in use, current is the head and unknown has no catalog
        // showing what it is.
        Assert.Equal([old], preview.Candidates.Select(x => x.Name));
        Assert.Equal(new[] { current, installed, unknown }.Order(), preview.Preserved.Order());
        // An empty approval set removes nothing, even with a candidate present.
        Assert.Empty(client.PruneApprovedCache(installation, new HashSet<string>()).Removed);
        // Approving installed as well still removes only old, because the approval does not
        // outweigh a preserved package.
        Assert.Equal([old], client.PruneApprovedCache(installation, new HashSet<string> { old, installed }).Removed);
        Assert.Equal(new[] { current, installed, unknown }.Order(), Directory.EnumerateFiles(cache, "package-*.zip").Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task HttpsTransportRefusesPlainHttpAndARefusedTicket()
    {
        var asked = new List<Uri>();
        // Each call of the ticket callback records its URI and then fails with
        // download_authorization_denied.
        using var transport = new HttpsUpdateTransport((uri, _) => { asked.Add(uri); return Task.FromException<string>(new InvalidDataException("download_authorization_denied")); });
        // No ticket is asked for a plain-HTTP resource, and a refused ticket ends the download before anything is sent.
        Assert.Equal("https_url", (await Assert.ThrowsAsync<InvalidDataException>(() => transport.Open(new("http://dist.vendor.example/releases/2.5.0/minoza.zip"), default))).Message);
        Assert.Empty(asked);
        Assert.Equal("download_authorization_denied", (await Assert.ThrowsAsync<InvalidDataException>(() => transport.Open(new("https://dist.vendor.example/releases/2.5.0/minoza.zip"), default))).Message);
        // The HTTPS open asked for exactly one ticket and stopped on the refusal.
        Assert.Single(asked);
    }
}
