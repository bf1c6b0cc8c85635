/*
 * PackageContentPolicy is built from a reviewed recipe that lists every release file with its
 * size, digest and kind. The constructor refuses recipes with source, diagnostic or misplaced
 * loader files, or that lack the control files. Verify then requires a ZIP to match that list
 * exactly, by name, length and streamed SHA-256, and requires the installer manifest's payload
 * list to equal the recipe's payload files. VerifyCandidate applies the recipe when one is given
 * and otherwise runs lighter structural checks. PackagedStartupIntegrity checks that the files
 * named in the signed integrity declaration appear in the inner manifest with the same digests and
 * have matching ZIP entry sizes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MinoZa.Updates;

/// <summary>Exact, digest-verified file set carried by one authority-bound recipe.</summary><remarks>This contract adds no ambient installer input. It is consumed only when verifier policy names it, and it verifies ZIP names/bytes before staging.</remarks>
public sealed class PackageContentPolicy
{
    /// <summary>
    /// Keyed by exact path with ordinal comparison, so Verify matches ZIP names case-sensitively.
    /// </summary>
    private readonly Dictionary<string, ProductionPackageFile> files;
    /// <summary>
    /// These identity values are compared against the outer manifest and the release metadata in
    /// Verify.
    /// </summary>
    private readonly string product, environment, version;
    private readonly int release;
    private PackageContentPolicy(ProductionPackageRecipe recipe)
    {
        // The recipe must hold 4 to 4096 files. Four is also the number of required control paths.
        if (recipe.Schema != 1 || recipe.Product != "minoza-duct-design" ||
            recipe.Environment != "production" || recipe.Release is < 1 or > 1_000_000 ||
            recipe.Files is null || recipe.Files.Length is < 4 or > 4096)
            throw new InvalidDataException("production_recipe");
        // The parsed value is discarded here; Verify parses the version again to compare it.
        ManifestVerifier.ParseVersion(recipe.Version);
        product = recipe.Product; environment = recipe.Environment; version = recipe.Version; release = recipe.Release;
        files = new(StringComparer.Ordinal);
        // The folded set catches paths that differ only in case, which the ordinal dictionary
        // would accept as distinct.
        HashSet<string> folded = new(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (ProductionPackageFile file in recipe.Files)
        {
            if (file is null || file.Path is null) throw new InvalidDataException("production_recipe_file");
            PackageStager.ValidateName(file.Path);
            // The 512 MiB total uses the same overflow-free subtraction as Preflight. Kind must be
            // one of the four listed strings.
            if (file.Path.EndsWith('/') || !folded.Add(file.Path) || !ReleaseMetadataContract.Digest(file.Sha256) ||
                file.SizeBytes < 0 || file.SizeBytes > 512L * 1024 * 1024 - total ||
                file.Kind is not ("code" or "control" or "resource" or "public-loader"))
                throw new InvalidDataException("production_recipe_file");
            total += file.SizeBytes;
            string extension = Path.GetExtension(file.Path);
            if (new[] { ".fas", ".pdb", ".py", ".cs", ".prv", ".scr", ".csproj", ".sln" }.Contains(extension, StringComparer.OrdinalIgnoreCase) || file.Path.Contains("-Diagnostic", StringComparison.OrdinalIgnoreCase) || file.Path.Contains("-Private-Test", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("production_source_or_diagnostic");
            bool publicLoader = file.Path is "Installer/Payload/MLDD-STARTUP.lsp" or "Installer/Payload/MLDD-BOOTSTRAP.lsp";
            // A .lsp file is allowed only as one of the two named loaders with kind
            // "public-loader", that kind is allowed only for those paths, and a .dcl file must be
            // a resource.
            if ((extension.Equals(".lsp", StringComparison.OrdinalIgnoreCase) && !(publicLoader && file.Kind == "public-loader")) ||
                (file.Kind == "public-loader" && !publicLoader) ||
                (extension.Equals(".dcl", StringComparison.OrdinalIgnoreCase) && file.Kind != "resource"))
                throw new InvalidDataException("production_source_or_diagnostic");
            // The with-expression stores a separate record instance, not the one held by the
            // recipe.
            files.Add(file.Path, file with { });
        }
        // All four control paths must appear with their exact case.
        if (RequiredControls.Any(p => !files.ContainsKey(p))) throw new InvalidDataException("production_recipe_controls");
        foreach (string path in files.Keys)
        {
            int slash = path.IndexOf('/');
            // This uses the folded set, so "a/B" as a file also blocks "a/b/x".
            while (slash >= 0) { if (folded.Contains(path[..slash])) throw new InvalidDataException("production_recipe_parent_file"); slash = path.IndexOf('/', slash + 1); }
        }
    }

    /// <summary>Creates the exact file listing reviewed for one release.</summary>
    public static PackageContentPolicy FromReviewedRecipe(ProductionPackageRecipe recipe) => new(recipe);

    /// <summary>Parses the committed reviewed file set without trusting a ZIP, WSL text, PATH, or current directory.</summary>
    public static PackageContentPolicy ReadReviewedRecipe(byte[] bytes) => new(UpdateWire.Read<ProductionPackageRecipe>(bytes, 64 * 1024));

    /// <summary>Requires an exact reviewed ZIP inventory; package content outside the policy cannot replay or restore.</summary>
    public void Verify(ZipArchive archive, ReleaseManifest outer)
    {
        // Preflight runs again so this method applies the same structural checks when
        // VerifyCandidate calls it without the stager.
        PackageStager.Preflight(archive);
        // Versions are compared as parsed values, not as text.
        if (outer.Product != product || outer.LicensedRelease != release || ManifestVerifier.ParseVersion(outer.Version) != ManifestVerifier.ParseVersion(version))
            throw new InvalidDataException("production_recipe_identity");
        ZipArchiveEntry[] actual = archive.Entries.Where(e => !e.FullName.EndsWith('/')).ToArray();
        // Preflight has rejected duplicates, so an equal count plus every name being known means
        // the file set is exactly the recipe.
        if (actual.Length != files.Count || actual.Any(e => !files.ContainsKey(e.FullName)))
            throw new InvalidDataException("production_inventory");
        foreach (ZipArchiveEntry entry in archive.Entries)
            if (entry.FullName.EndsWith('/'))
            {
                // A folder entry is allowed only if some recipe path starts with it; for example
                // "Installer/" passes because "Installer/Install-Core.ps1" is listed.
                if (!files.Keys.Any(p => p.StartsWith(entry.FullName, StringComparison.Ordinal)))
                    throw new InvalidDataException("production_directory");
            }
            else
            {
                ProductionPackageFile expected = files[entry.FullName];
                // DigestEntry also enforces the entry's declared length while hashing.
                if (entry.Length != expected.SizeBytes || DigestEntry(entry) != expected.Sha256)
                    throw new InvalidDataException("production_file_binding");
            }
        byte[] manifestBytes = VerifiedFileSetupPackage.ReadEntry(archive, "Installer/INSTALL-MANIFEST.json"), metadataBytes = VerifiedFileSetupPackage.ReadEntry(archive, "Installer/Payload/MLDD-RELEASE.json");
        VerifiedFileSetupPackage.ValidateDeclaration(archive, manifestBytes, metadataBytes, outer);
        ReleaseMetadata metadata = ReleaseMetadataContract.Read(metadataBytes);
        if (metadata.Environment != environment)
            throw new InvalidDataException("production_recipe_identity");
        JsonElement root = UpdateWire.Read<JsonElement>(manifestBytes, 64 * 1024);
        // Manifest file names are relative to the payload folder, so they are prefixed here to
        // compare with recipe paths.
        HashSet<string> declared = root.GetProperty("files").EnumerateObject().Select(p => "Installer/Payload/" + p.Name).ToHashSet(StringComparer.Ordinal);
        // With setupExecutableSource, the desktop file travels as top-level MinoZa-Setup.exe
        // instead of under Payload. Its recipe digest must equal the manifest's digest for that
        // file.
        if (root.TryGetProperty("setupExecutableSource", out _))
        {
            declared.Remove("Installer/Payload/" + metadata.DesktopFile);
            // In the alias form, the recipe must list MinoZa-Setup.exe with the digest the
            // manifest gives for the desktop file.
            if (!files.TryGetValue("MinoZa-Setup.exe", out ProductionPackageFile? alias) || alias.Sha256 != root.GetProperty("files").GetProperty(metadata.DesktopFile).GetString())
                throw new InvalidDataException("production_alias");
        }
        HashSet<string> actualPayload = files.Keys.Where(p => p.StartsWith("Installer/Payload/", StringComparison.Ordinal)).ToHashSet(StringComparer.Ordinal);
        // Set equality means every recipe payload file is declared and every declared file is in
        // the recipe.
        if (!declared.SetEquals(actualPayload))
            throw new InvalidDataException("production_payload_inventory");
        // A manifest with payloadSources is never accepted by this policy.
        if (root.TryGetProperty("payloadSources", out _)) throw new InvalidDataException("production_alias");
    }

    /// <summary>Applies the same exact recipe when supplied; otherwise verifies a generated candidate's internal declaration.</summary>
    public static void VerifyCandidate(ZipArchive archive, ReleaseManifest outer, PackageContentPolicy? production)
    {
        if (production is not null) { production.Verify(archive, outer); return; }
        // Without a recipe, the archive must still pass Preflight and contain the installer
        // manifest.
        if (!PackageStager.Preflight(archive).Names.Contains("Installer/INSTALL-MANIFEST.json")) throw new InvalidDataException("installer_manifest_missing");
        // Hashes are discarded here; each call only proves that the entry decompresses to exactly
        // its declared length.
        foreach (ZipArchiveEntry entry in archive.Entries.Where(e => !e.FullName.EndsWith('/'))) DigestEntry(entry);
        ZipArchiveEntry? metadataEntry = archive.GetEntry("Installer/Payload/MLDD-RELEASE.json");
        // A candidate without release metadata passes after the checks above.
        if (metadataEntry is null) return;
        byte[] metadata = VerifiedFileSetupPackage.ReadEntry(archive, metadataEntry.FullName);
        JsonElement probe = UpdateWire.Read<JsonElement>(metadata, 64 * 1024);
        // Only schema 2 metadata gets a full declaration check.
        if (probe.TryGetProperty("schema", out JsonElement schema) && schema.GetInt32() == 2)
            VerifiedFileSetupPackage.ValidateDeclaration(archive, VerifiedFileSetupPackage.ReadEntry(archive, "Installer/INSTALL-MANIFEST.json"), metadata, outer);
    }

    /// <summary>
    /// Streams one entry through SHA-256 and throws if the bytes read exceed or fall short of the
    /// entry's declared length. Returns lowercase hex.
    /// </summary>
    private static string DigestEntry(ZipArchiveEntry entry)
    {
        using Stream input = entry.Open();
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[64 * 1024];
        long total = 0; int read;
        while ((read = input.Read(buffer)) != 0)
        {
            // The bound is tested before adding, so the total never passes the declared length.
            if (read > entry.Length - total) throw new InvalidDataException("zip_expansion");
            total += read;
            hash.AppendData(buffer, 0, read);
        }
        if (total != entry.Length) throw new InvalidDataException("zip_length");
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Paths every recipe must list: the installer manifest, two installer scripts and the release
    /// metadata.
    /// </summary>
    private static readonly string[] RequiredControls = new[]
    {
        "Installer/INSTALL-MANIFEST.json", "Installer/INSTALL-LICENSED.ps1",
        "Installer/Install-Core.ps1", "Installer/Payload/MLDD-RELEASE.json"
    };
}

/// <summary>Verifies startup bytes proven by the outer manifest and, when applicable, the already-authenticated inner manifest.</summary>
internal static class PackagedStartupIntegrity
{
    internal static void Verify(ZipArchive archive, byte[] inner, byte[] metadata, ReleaseManifest outer, UpdatePolicy shipped)
    {
        // Only a policy that requires startup integrity binds the exact local startup files.
        if (!shipped.RequireStartupIntegrity) return;
        byte[] signed = VerifiedFileSetupPackage.ReadEntry(archive, "Installer/Payload/MLDD-INTEGRITY.json");
        // The embedded declaration is read from the unverified payload only to build the policy.
        // The checks that follow use the declaration returned by the verifier.
        StartupIntegrityDeclaration embedded = UpdateWire.Read<StartupIntegrityDeclaration>(Convert.FromBase64String(UpdateWire.Read<SignedManifest>(signed, 64 * 1024).Payload), 64 * 1024);
        StartupIntegrityDeclaration proven = StartupIntegrityVerifier.Verify(signed, new StartupIntegrityPolicy(shipped, embedded), "cad", metadata).Declaration;
        // The proven declaration must name the same release and version as the outer manifest.
        if (proven.ReleaseId != outer.ReleaseId || proven.Version != outer.Version) throw new InvalidDataException("packaged_integrity_identity");
        JsonElement root = UpdateWire.Read<JsonElement>(inner, 64 * 1024);
        Dictionary<string, string> declared = root.GetProperty("files").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal);
        // The inner manifest lists each proven file plus MLDD-INTEGRITY.json itself, hence the
        // count plus one.
        if (declared.Count != proven.Files.Length + 1 || !declared.ContainsKey("MLDD-INTEGRITY.json")) throw new InvalidDataException("packaged_integrity_inventory");
        ReleaseMetadata release = ReleaseMetadataContract.Read(metadata);
        bool singleAlias = root.TryGetProperty("setupExecutableSource", out _);
        foreach (StartupIntegrityFile file in proven.Files)
        {
            // In the alias form, the desktop file is looked up under its top-level name instead of
            // under the payload folder.
            string entryName = singleAlias && file.Path == release.DesktopFile ? "MinoZa-Setup.exe" : "Installer/Payload/" + file.Path;
            ZipArchiveEntry entry = archive.GetEntry(entryName) ?? throw new InvalidDataException("packaged_integrity_file");
            // Each file needs an inner-manifest digest equal to the proven digest and a ZIP entry
            // whose declared length equals the proven size.
            if (!declared.TryGetValue(file.Path, out string? digest) || digest != file.Sha256 || entry.Length != file.SizeBytes)
                throw new InvalidDataException("packaged_integrity_file");
        }
    }
}
