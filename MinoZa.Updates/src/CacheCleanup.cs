/*
 * Immutable records for a cache cleanup's candidates and outcome.
 */
using System.Text.Json;

namespace MinoZa.Updates;

public sealed record CacheCleanupItem(string Name, long Bytes);

/// <summary>
/// Removed and Preserved list names only; byte sizes live in Candidates.
/// </summary>
public sealed record CacheCleanupReport(
    bool Applied,
    string? Blocked,
    IReadOnlyList<CacheCleanupItem> Candidates,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Preserved);
