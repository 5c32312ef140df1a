/*
 * Output of one module scan: totals, grouped files, timing, success flag, warnings and an error
 * message for failures.
 */
namespace CPanCleaner.Models;

public sealed class CleanScanResult
{
    public string ModuleName { get; set; } = string.Empty;

    public long TotalSizeBytes { get; set; }

    public int TotalItemCount { get; set; }

    public List<CleanFileGroup> Groups { get; set; } = [];

    public DateTime ScanStartedAt { get; set; }

    public DateTime ScanFinishedAt { get; set; }

    public bool Success { get; set; }

    public List<string> Warnings { get; set; } = [];

    public string ErrorMessage { get; set; } = string.Empty;
}
