namespace MinoZa.CadSession;

/// <summary>№60 project-wide semantic version and numeric release identity.</summary>
internal static class SessionBuild
{
    internal const string Version = "0.5.3";
    internal const int Release = 60;
    /// <summary>
    /// Must match Release. Requests must carry it and every response echoes it.
    /// </summary>
    internal const string ReleaseText = "60";
}
