/*
 * Wraps a persistent ECDSA P-256 signing key, named per package, in the Microsoft software key
 * storage provider, with no private-key export allowed. From the key's DER public key it derives a
 * base64 PublicKey and a Device id. Create makes a key only when none exists under the package's
 * name. Open reattaches to an existing key through a saved DeviceState and checks that the
 * recomputed values match it. State snapshots the identity for persistence, and Sign produces
 * signatures over raw bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using MinoZa.Licensing.Lab;
namespace MinoZa.DeviceTest;
internal sealed record DeviceState(int Schema, string PackageId, string KeyName, string PublicKey, string Device, ActivationSession? Session);
internal sealed class DeviceIdentity : IDisposable
{
    internal const string Prefix = "MinoZa.DuctDesign.PRODUCTION.Device.v1.";
    static readonly CngProvider Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
    readonly CngKey key;
    readonly ECDsaCng signer;
    private DeviceIdentity(CngKey key)
    {
        this.key = key;
        // Rejects keys from another provider, of another algorithm, or with any export policy,
        // before a signer is built.
        if (key.Provider != Provider || key.Algorithm != CngAlgorithm.ECDsaP256 || key.ExportPolicy != CngExportPolicies.None) throw new CryptographicException("unexpected_key_policy");
        signer = new ECDsaCng(key);
        var der = signer.ExportSubjectPublicKeyInfo();
        PublicKey = Convert.ToBase64String(der);
        // The Device id is the first 32 lowercase hex characters (16 bytes) of SHA-256 over the
        // DER public key, so it depends on the key alone.
        Device = Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant()[..32];
        // An unnamed key could not be found again by Open, so only named keys are accepted.
        KeyName = key.KeyName ?? throw new CryptographicException("persistent_key_required");
    }
    public string PublicKey { get; }
    public string Device { get; }
    public string KeyName { get; }
    public static string NameFor(string packageId)
    {
        // The package id must pass Protocol.IsToken before it becomes part of the key name.
        if (!Protocol.IsToken(packageId)) throw new InvalidDataException("package_id");
        return Prefix + packageId;
    }
    public static bool Exists(string packageId) => CngKey.Exists(NameFor(packageId), Provider);
    public static DeviceIdentity Create(string packageId)
    {
        var name = NameFor(packageId);
        // Creation never reuses a key: an existing one must be reopened with Open and its saved
        // state.
        if (CngKey.Exists(name, Provider)) throw new CryptographicException("existing_key_requires_state");
        var parameters = new CngKeyCreationParameters { Provider = Provider, ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing };
        var created = CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters);
        // If the constructor's checks fail, the just-created persistent key is deleted so it does
        // not linger.
        try { return new DeviceIdentity(created); } catch { created.Delete(); created.Dispose(); throw; }
    }
    public static DeviceIdentity Open(DeviceState state, string packageId)
    {
        // Only schema 1 state for this same package, naming its derived key, is accepted.
        if (state.Schema != 1 || state.PackageId != packageId || state.KeyName != NameFor(packageId)) throw new InvalidDataException("state_scope");
        var identity = new DeviceIdentity(CngKey.Open(state.KeyName, Provider));
        // A key whose public key or device id differs from the saved state is disposed and
        // rejected.
        if (identity.PublicKey != state.PublicKey || identity.Device != state.Device) { identity.Dispose(); throw new CryptographicException("state_key_mismatch"); }
        return identity;
    }
    public DeviceState State(string packageId, ActivationSession? session = null) => new(1, packageId, KeyName, PublicKey, Device, session);
    /// <summary>
    /// The P1363 format gives a fixed 64-byte r||s value for P-256, which is then passed to
    /// Protocol.Encode.
    /// </summary>
    public string Sign(byte[] bytes) => Protocol.Encode(signer.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    /// <summary>
    /// Returns true only when exporting the private blob throws CryptographicException; other
    /// exceptions propagate.
    /// </summary>
    public bool PrivateExportRejected()
    {
        try { key.Export(CngKeyBlobFormat.EccPrivateBlob); return false; }
        catch (CryptographicException) { return true; }
    }
    public void DeleteOwnedTestKey(string expectedName)
    {
        // Deletes only when the caller names this exact key and that name carries the Prefix.
        if (KeyName != expectedName || !expectedName.StartsWith(Prefix, StringComparison.Ordinal)) throw new InvalidOperationException();
        key.Delete();
    }
    public void Dispose() { signer.Dispose(); key.Dispose(); }
}
