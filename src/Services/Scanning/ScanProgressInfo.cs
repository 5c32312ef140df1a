/*
 * Holds one scan progress snapshot: percent done, current path and message, files scanned and
 * items found.
 */
namespace CPanCleaner.Services.Scanning;

public sealed class ScanProgressInfo
{
    public double Percent { get; set; }

    public string CurrentPath { get; set; } = string.Empty;

    public string CurrentMessage { get; set; } = string.Empty;

    public long ScannedFiles { get; set; }

    public int FoundItems { get; set; }
}
