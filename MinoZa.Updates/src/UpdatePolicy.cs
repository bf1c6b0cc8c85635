/*
 * Immutable record with value equality holding the installed versions, channel, host, feed and
 * package URIs, and string-keyed public key bytes.
 */
using System.Runtime.Versioning;

namespace MinoZa.Updates;
public sealed record UpdatePolicy(string Product, string Channel, string Host,
    Version InstalledVersion, long InstalledSequence, int InstalledLicensedRelease,
    Version HelperVersion, int Protocol, Version UpdaterVersion,
    Uri FeedUrl, Uri PackageBase, IReadOnlyDictionary<string, byte[]> PublicKeys)
{
    /// <summary>
    /// Init-only and nullable, so it stays null unless an object initializer sets it.
    /// </summary>
    public PackageContentPolicy? PackageContent { get; init; }
    /// <summary>
    /// Stays false unless set.
    /// </summary>
    public bool RequireStartupIntegrity { get; init; }
}
