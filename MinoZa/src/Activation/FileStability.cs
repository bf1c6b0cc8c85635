using System.Security.Cryptography;

namespace MinoZa.Activation;
/// <summary>
/// What one path held when it was captured: a missing file is recorded as such, so a file that
/// appears later also counts as a change.
/// </summary>
internal sealed record FileState(string Path, bool Exists, long Length, DateTime LastWriteUtc, string Sha256);
internal static class FileStability
{
    internal static FileState Capture(string path)
    {
        string full = Path.GetFullPath(path); var info = new FileInfo(full);
        if (!info.Exists) return new(full, false, 0, default, "");
        // FileShare.Read keeps writers out while the content is hashed.
        using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new(full, true, stream.Length, info.LastWriteTimeUtc, Convert.ToHexString(SHA256.HashData(stream)));
    }
    /// <summary>Captures every path again; any difference in presence, size, time or content throws.</summary>
    internal static void Verify(params FileState[] states)
    {
        foreach (var state in states) if (Capture(state.Path) != state) throw new InvalidDataException("installation_changed");
    }
}
/// <summary>The installation receipt that the setup script writes, MLDD-INSTALL.json in the installation root.</summary>
internal static class Receipt
{
    internal static string PathFor(string installation) => Path.Combine(Path.GetFullPath(installation), "MLDD-INSTALL.json");
}
