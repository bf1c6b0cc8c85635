/*
 * Records cleanup candidates with byte sizes, plus removed and preserved names.
 */
using System.Linq;

namespace MinoZa.Updates;

public sealed record MaintenanceCleanupItem(string Kind, string Name, long Bytes);

public sealed record MaintenanceCleanupReport(MaintenanceCleanupItem[] Candidates, string[] Removed, string[] Preserved)
{
    /// <summary>
    /// Sums all candidate sizes; zero when there are no candidates.
    /// </summary>
    public long Bytes => Candidates.Sum(x => x.Bytes);
}
