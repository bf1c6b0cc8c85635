/*
 * Records for a release's notes and its downloadable package.
 */
namespace MinoZa.Updates;

public sealed record ReleaseNotes(string[] Additions, string[] Improvements, string[] Fixes);
public sealed record ReleasePackage(string Url, long SizeBytes, string Sha256);
