/*
 * One update check result: release, status, download flag, optional package path and error.
 */
namespace MinoZa.Updates;

public sealed record UpdateSnapshot(ReleaseManifest Release, UpdateStatus Status, bool CanDownload, string? PackagePath = null, string? Error = null);
