using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using MinoZa.Updates;

namespace MinoZa.Tests;

/// <summary>
/// Test packages for MinoZa.Updates, made at run time: a signing key, a ProtectedProductRuntime whose pin holds
/// it, signed catalogs and a package zip laid out as VerifiedFileSetupPackage requires (installer
/// manifest, scripts, payload with MLDD-RELEASE.json and a signed MLDD-INTEGRITY.json).
/// </summary>
internal sealed class UpdatePackageFixture : IDisposable
{
    public const string Product = "minoza-duct-design", Host = "AutoCADLT2027", Target = "AutoCADLT", KeyId = "test-key", Version = "2.4.0", ReleaseId = "r-2.4.0", BuildId = "build-1";
    public const int Release = 7, Protocol = 3;
    public readonly string Root = Directory.CreateTempSubdirectory("mldd-test-").FullName;
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>The release this fixture builds: Version, ReleaseId and catalog sequence 5 unless Later made it.</summary>
    readonly string version = Version, releaseId = ReleaseId; readonly long sequence = 5, initialSequence = 1;
    public UpdatePackageFixture() { }
    UpdatePackageFixture(ECDsa key, string version, string releaseId, long sequence) { Key.Dispose(); Key = ECDsa.Create(key.ExportParameters(true)); (this.version, this.releaseId, this.sequence, initialSequence) = (version, releaseId, sequence, sequence); }
    /// <summary>A later release signed with the same key, whose InitialSequence is its catalog sequence.</summary>
    public UpdatePackageFixture Later(string version, string releaseId, long sequence) => new(Key, version, releaseId, sequence);
    public readonly DateTimeOffset Published = new(DateTimeOffset.UtcNow.AddDays(-1).Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, TimeSpan.Zero);
    /// <summary>Payload files by installed name; MLDD-RELEASE.json and MLDD-INTEGRITY.json are added by Build.</summary>
    public readonly Dictionary<string, byte[]> Payload = new(StringComparer.Ordinal)
    {
        ["MinoZa.vlx"] = Encoding.UTF8.GetBytes("runtime"), ["CalraVo.exe"] = Encoding.UTF8.GetBytes("helper"), ["MinoZaActivation.exe"] = Encoding.UTF8.GetBytes("desktop"),
    };
    static readonly Dictionary<string, string[]> Groups = new() { ["MLDD-RELEASE.json"] = ["bootstrap"], ["MinoZa.vlx"] = ["cad"], ["CalraVo.exe"] = ["helper"], ["MinoZaActivation.exe"] = ["desktop"] };
    public ProtectedProductRuntime Runtime => new(new ProtectedProductProfile(1, Product, "production", Release, version, BuildId, "1.2.0", "1.0.0", Protocol, [Host],
        new() { [KeyId] = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()) }, [.. Groups.Select(g => new ProtectedFileLayout(g.Key, g.Value))]));
    public UpdatePolicy Policy => Runtime.Authority(Host);
    public UpdatePolicy Installed(string version = Version, long sequence = 5) => StableUpdatePolicy.Create(Host, version, sequence, Release, "1.2.0", Protocol, "1.0.0", new Dictionary<string, byte[]> { [KeyId] = Key.ExportSubjectPublicKeyInfo() });

    public byte[] Metadata => UpdateWire.Write(new ReleaseMetadata(2, Product, "production", Release, version, releaseId, initialSequence, Published, version, BuildId, new string('a', 40), new string('b', 64), "MinoZa.vlx", "1.2.0", "CalraVo.exe", Protocol, "1.0.0", "MinoZaActivation.exe", [Host]));

    Dictionary<string, byte[]>? files;
    /// <summary>Every payload file, the metadata and the signed integrity record, by installed name; made once, as signatures differ per signing.</summary>
    public Dictionary<string, byte[]> Files()
    {
        if (this.files is { } made) return made;
        var files = new Dictionary<string, byte[]>(Payload, StringComparer.Ordinal) { ["MLDD-RELEASE.json"] = Metadata };
        var declaration = new StartupIntegrityDeclaration(1, Product, "production", Release, releaseId, version, BuildId, Protocol, [Host],
            [.. files.Select(f => new StartupIntegrityFile(f.Key, f.Value.Length, ManifestVerifier.Digest(f.Value), Groups[f.Key]))]);
        files["MLDD-INTEGRITY.json"] = Sign(StartupIntegrityVerifier.SigningBytes, UpdateWire.Write(declaration));
        return this.files = files;
    }

    public byte[] InnerManifest(Dictionary<string, byte[]> files) => UpdateWire.Write(new
    {
        schema = 1, product = Product, environment = "production", release = Release, helper = "1.2.0", pilot = "pilot-1",
        files = files.ToDictionary(f => f.Key, f => ManifestVerifier.Digest(f.Value)), predecessors = Array.Empty<object>(),
    });

    /// <summary>Writes the package zip and returns its path with the catalog that signs it.</summary>
    public (string Zip, byte[] Catalog) Build(string name = "package.zip")
    {
        var files = Files(); string zip = Path.Combine(Root, name);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            void Add(string entry, byte[] bytes) { using var stream = archive.CreateEntry(entry).Open(); stream.Write(bytes); }
            Add("Installer/INSTALL-MANIFEST.json", InnerManifest(files));
            Add("Installer/INSTALL-LICENSED.ps1", Encoding.UTF8.GetBytes("# file setup"));
            Add("Installer/Install-Core.ps1", Encoding.UTF8.GetBytes("# core"));
            Add("Install-Code.ps1", Encoding.UTF8.GetBytes("# common setup"));
            foreach (var file in files) Add("Installer/Payload/" + file.Key, file.Value);
        }
        return (zip, Catalog(version, sequence, releaseId, File.ReadAllBytes(zip)));
    }

    /// <summary>A signed catalog for a package of these bytes.</summary>
    public byte[] Catalog(string version, long sequence, string releaseId, byte[] package, string[]? notes = null, DateTimeOffset? expires = null, Dictionary<string, ReleaseNotes>? localized = null) => Sign(ManifestVerifier.SigningBytes, UpdateWire.Write(
        new ReleaseManifest(1, Product, "stable", releaseId, Release, sequence, version, Published, Published, expires ?? Published.AddDays(30), [Host], "1.2.0", Protocol, "1.0.0",
            new ReleasePackage($"https://dist.vendor.example/releases/{version}/minoza.zip", package.Length, ManifestVerifier.Digest(package)), new ReleaseNotes(notes ?? [], [], []), localized)));

    /// <summary>Lays an installation of the built package, with its receipt for the target.</summary>
    public string Install(string target = Target)
    {
        string installation = Path.Combine(Root, "Production"); Directory.CreateDirectory(installation);
        var files = Files();
        foreach (var file in files) File.WriteAllBytes(Path.Combine(installation, file.Key), file.Value);
        File.WriteAllBytes(Path.Combine(installation, "MLDD-INSTALL.json"), UpdateWire.Write(new
        {
            schema = 1, product = Product, environment = "production", release = Release, pilot = "pilot-1", helper = "1.2.0", target,
            manifestSHA256 = ManifestVerifier.Digest(InnerManifest(files)), transactionId = new string('c', 32), distributionReady = true, cadRegistration = "registered",
        }));
        return installation;
    }

    public ProductSetupSession Session() => new(Runtime, Path.Combine(Root, "Production"), Path.Combine(Root, "Updates"), Path.Combine(Root, "AutoloadState"));

    /// <summary>The built package installed through OpenArchive and Install, with the setup script played by ScriptRunner.</summary>
    public async Task<(ProductSetupSession Session, ScriptRunner Runner)> InstalledSession(string archive = "package.zip")
    {
        var (zip, catalog) = Build(archive); var session = Session(); var runner = new ScriptRunner(session.Installation, session.Choice);
        await session.Install(await session.OpenArchive(catalog, zip, Target, DesktopHostMode.Install), Target, true, runner, _ => long.MaxValue);
        return (session, runner);
    }

    byte[] Sign(Func<byte[], byte[]> prefix, byte[] payload) => UpdateWire.Write(new SignedManifest("ES256", KeyId, Convert.ToBase64String(payload),
        Convert.ToBase64String(Key.SignData(prefix(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))));

    public void Dispose() { Key.Dispose(); Directory.Delete(Root, true); }
}

/// <summary>Release coverage at the IReleaseCoverage seam: allowed or not for 30 days, counting the checks.</summary>
internal sealed class Coverage(bool allowed = false) : IReleaseCoverage
{
    public bool Allowed = allowed; public int Asked;
    public Task<ReleaseCoverage> Check(ReleaseManifest release, CancellationToken cancellation) { Asked++; return Task.FromResult(new ReleaseCoverage(Allowed, DateTimeOffset.UtcNow.AddDays(30))); }
}

/// <summary>The package host at the IUpdateTransport seam: serves only the resources it holds.</summary>
internal sealed class Transport : IUpdateTransport
{
    public readonly Dictionary<Uri, byte[]> Resources = [];
    public Task<Stream> Open(Uri uri, CancellationToken cancellation) => Task.FromResult<Stream>(new MemoryStream(Resources[uri]));
}
