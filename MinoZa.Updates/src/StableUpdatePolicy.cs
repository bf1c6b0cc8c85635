/*
 * Builds the stable-channel update policy for an installed release. Every bound on host, sequence,
 * release and protocol is checked, and each public signing key is validated as an ECDSA
 * SubjectPublicKeyInfo on one fixed curve. FromInstallation accepts only production installations
 * and forwards their metadata to Create. Create returns the policy with the validated pins copied
 * into a read-only map.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MinoZa.Updates;

public static class StableUpdatePolicy
{
    // The product, channel, and production metadata URLs are compiled first-party policy.
    // The installed client never selects host, appcast URL, or asset URL by release content.
    public static UpdatePolicy FromInstallation(VerifiedInstalledRelease installation,
        IReadOnlyDictionary<string, byte[]> publicPins)
    {
        var metadata = installation.Metadata;
        if (metadata.Environment != "production") throw new InvalidDataException("installation_environment");
        return Create(installation.Host, metadata.Version, metadata.InitialSequence, metadata.Release,
            metadata.HelperVersion, metadata.Protocol, metadata.UpdaterVersion, publicPins);
    }

    public static UpdatePolicy Create(string host, string installedVersion, long installedSequence,
        int licensedRelease, string helperVersion, int protocol, string updaterVersion,
        IReadOnlyDictionary<string, byte[]> publicPins)
    {
        // Each numeric input has an inclusive range, and between one and four pins must be
        // supplied; anything else throws installation_policy.
        if (host is not ("AutoCADLT2027" or "GstarCAD2025") ||
            installedSequence is < 0 or > 9_007_199_254_740_991 ||
            licensedRelease is < 1 or > 1_000_000 ||
            protocol is < 1 or > 100 || publicPins is null || publicPins.Count is < 1 or > 4)
            throw new InvalidDataException("installation_policy");
        var pins = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (keyId, pin) in publicPins)
        {
            // A key id is 1 to 80 characters long and starts with a letter or digit. Pins are
            // capped at 1,024 bytes before parsing.
            if (!Regex.IsMatch(keyId, "^[A-Za-z0-9][A-Za-z0-9._-]{0,79}$") || pin is null || pin.Length > 1_024)
                throw new InvalidDataException("public_pin");
            try
            {
                using var key = ECDsa.Create();
                int read;
                // read must equal the pin length, so a valid key followed by trailing bytes is
                // still rejected.
                key.ImportSubjectPublicKeyInfo(pin, out read);
                if (read != pin.Length || key.ExportParameters(false).Curve.Oid.Value
                        != "1.2.840.10045.3.1.7") throw new InvalidDataException("public_pin");
            }
            catch (CryptographicException)
            {
                // Parse failures from the crypto library are reported with the same public_pin
                // error as the explicit checks.
                throw new InvalidDataException("public_pin");
            }
            // ToArray stores a copy, so later changes to the caller's array do not alter the
            // policy. A duplicate key id cannot occur, because the input is itself a dictionary
            // with ordinal keys.
            pins.Add(keyId, pin.ToArray());
        }
        return new("minoza-duct-design", "stable", host,
            ManifestVerifier.ParseVersion(installedVersion), installedSequence, licensedRelease,
            ManifestVerifier.ParseVersion(helperVersion), protocol,
            ManifestVerifier.ParseVersion(updaterVersion),
            new("https://dist.vendor.example/stable.json"), new("https://dist.vendor.example/releases/"),
            new ReadOnlyDictionary<string, byte[]>(pins));
    }
}
