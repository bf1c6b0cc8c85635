using System.Diagnostics;
using System.Text.Json;
using MinoZa.DeviceTest;

namespace MinoZa.CadSession;

/// <summary>
/// Phased startup timing. The entry time is the interval since process start;
/// phases and lifetime are stopwatch elapsed so a wall-clock correction can
/// never swing the measurement. The file is local and only written here.
/// </summary>
internal sealed class StartupTimings
{
    private readonly Stopwatch timer = Stopwatch.StartNew();
    private readonly Dictionary<string, long> phases = new(StringComparer.Ordinal);
    private readonly long? entryMs;
    private long previous;

    internal StartupTimings()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // Clamped at zero if the start time lies ahead of now. Stays null when the start time
            // cannot be read.
            entryMs = (long)Math.Max(0, (DateTime.UtcNow - process.StartTime.ToUniversalTime()).TotalMilliseconds);
        }
        catch (Exception)
        {
            entryMs = null;
        }
    }

    internal void Mark(string phase)
    {
        var now = timer.ElapsedMilliseconds;
        // Time since the previous mark, with the first counted from construction. A repeated phase
        // name keeps only its latest value.
        phases[phase] = Math.Max(0, now - previous);
        previous = now;
    }

    internal void Save(string? dataDirectory, string outcome)
    {
        string? temporary = null;
        try
        {
            if (dataDirectory is null || !Directory.Exists(dataDirectory)) return;
            StateStore.RejectReparseAncestors(dataDirectory);
            var final = Path.Combine(dataDirectory, "startup-timing.json");
            if (File.Exists(final)) StateStore.RejectReparseAncestors(final);
            // A fresh random name with CreateNew never reuses or joins another file. The move then
            // replaces the final file in one step.
            temporary = Path.Combine(dataDirectory, $".startup-timing-{Guid.NewGuid():N}.tmp");
            var record = new
            {
                schema = 1,
                productVersion = SessionBuild.Version,
                outcome,
                entryMs,
                lifetimeMs = timer.ElapsedMilliseconds,
                phases
            };
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                JsonSerializer.Serialize(stream, record, new JsonSerializerOptions { WriteIndented = true });
            File.Move(temporary, final, overwrite: true);
            // Cleared after the move so finally does not delete the published file.
            temporary = null;
        }
        catch (Exception)
        {
            // Diagnostics may never affect the license, CAD, or exit.
        }
        finally
        {
            if (temporary is not null) try { File.Delete(temporary); } catch (Exception) { }
        }
    }
}
