/*
 * Snapshot of cleanup progress: percent, counts, released bytes and the current path and message.
 */
namespace CPanCleaner.Models;

public sealed class CleanProgressInfo
{
    public int Percent { get; set; }
    public int DeletedCount { get; set; }
    public long ReleasedBytes { get; set; }
    public string CurrentPath { get; set; } = string.Empty;
    public string CurrentMessage { get; set; } = string.Empty;
}
