/*
 * Persists a DeviceState as JSON under two DPAPI layers, current-user inside local-machine, each
 * bound by entropy to the package id and layer name. Load removes the layers in reverse order.
 * Plaintext and intermediate buffers are zeroed after each step. Save writes to a uniquely named
 * pending file, flushes it, then moves it over the target.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MinoZa.Licensing.Lab;
namespace MinoZa.DeviceTest;
internal static class StateStore
{
    /// <summary>
    /// Entropy differs per layer and per package, so a blob saved for one package fails to
    /// unprotect for another.
    /// </summary>
    static byte[] Entropy(string packageId, string layer) => Encoding.UTF8.GetBytes("MLDD-PRODUCTION-DEVICE-STATE-v2\0" + layer + "\0" + packageId);
    public static void Save(string path, string packageId, DeviceState state)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(state);
        byte[] userCiphertext;
        try { userCiphertext = ProtectedData.Protect(plain, Entropy(packageId, "user"), DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        byte[] ciphertext;
        try { ciphertext = ProtectedData.Protect(userCiphertext, Entropy(packageId, "machine"), DataProtectionScope.LocalMachine); }
        finally { CryptographicOperations.ZeroMemory(userCiphertext); }
        // The random token keeps pending names distinct, and CreateNew fails rather than reuse an
        // existing file.
        var temp = path + ".pending-" + Protocol.Token();
        try
        {
            // Flush(true) pushes the bytes to disk before the move makes them the live state.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(ciphertext); stream.Flush(true); }
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static DeviceState Load(string path, string packageId)
    {
        byte[] ciphertext;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Accepts 1 to 32768 bytes, rejecting empty or oversized files before allocating.
            if (stream.Length is <= 0 or > 32768) throw new InvalidDataException("state_size");
            ciphertext = new byte[(int)stream.Length];
            stream.ReadExactly(ciphertext);
        }
        // The machine layer is outermost, so it is removed first, reversing Save.
        var userCiphertext = ProtectedData.Unprotect(ciphertext, Entropy(packageId, "machine"), DataProtectionScope.LocalMachine);
        byte[] plain;
        try { plain = ProtectedData.Unprotect(userCiphertext, Entropy(packageId, "user"), DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(userCiphertext); }
        // A JSON null literal deserializes to null and is reported as invalid state.
        try { return JsonSerializer.Deserialize<DeviceState>(plain) ?? throw new InvalidDataException("state"); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>
    /// Walks from the full path up to the root, throwing if any component is a reparse point; each
    /// component must exist for File.GetAttributes to succeed.
    /// </summary>
    public static void RejectReparseAncestors(string path)
    {
        var current = Path.GetFullPath(path);
        while (current != null)
        {
            if (((File.GetAttributes(current)) & FileAttributes.ReparsePoint) != 0) throw new IOException("reparse_path");
            // GetDirectoryName returns null at the root, which ends the loop.
            current = Path.GetDirectoryName(current);
        }
    }
}
