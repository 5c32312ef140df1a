using CPanCleaner.Models;

namespace CPanCleaner.Services;

/// <summary>
/// The texts that the cleaning pages and the history show for a clean result.
/// </summary>
public static class CleanResultFormatter
{
    /// <summary>
    /// "跳过 N 项（原因）；失败 M 项（原因）", naming up to three distinct reasons for each kind;
    /// empty when nothing was skipped or failed.
    /// </summary>
    public static string BuildIssueSummary(CleanExecuteResult result)
    {
        var parts = new List<string>();
        if (result.SkippedFileCount > 0)
        {
            parts.Add($"跳过 {result.SkippedFileCount} 项{BuildReasons(result, CleanIssueKind.Skipped)}");
        }

        if (result.FailedFileCount > 0)
        {
            parts.Add($"失败 {result.FailedFileCount} 项{BuildReasons(result, CleanIssueKind.Failed)}");
        }

        return string.Join("；", parts);
    }

    /// <summary>
    /// One line for a page's status: what was freed and moved, then the issue summary.
    /// </summary>
    public static string BuildCompactStatus(CleanExecuteResult result)
    {
        var text = $"清理完成，释放 {DiskScannerService.FormatSize(result.ReleasedBytes)}";
        if (result.MovedFileCount > 0)
        {
            text += $"，转移 {result.MovedFileCount} 项（{DiskScannerService.FormatSize(result.MovedBytes)}）";
        }

        if (result.CDriveFreeSpaceChangeBytes is { } change)
        {
            text += $"，C 盘空间 {FormatSpaceChange(change)}";
        }

        var issues = BuildIssueSummary(result);
        return issues.Length > 0 ? $"{text}。{issues}" : text;
    }

    /// <summary>
    /// A signed size: "+1.5 GB" for space gained, "-20 MB" for space lost, "0 B" for no change.
    /// </summary>
    public static string FormatSpaceChange(long bytes) => bytes switch
    {
        > 0 => "+" + DiskScannerService.FormatSize(bytes),
        < 0 => "-" + DiskScannerService.FormatSize(bytes == long.MinValue ? long.MaxValue : -bytes),
        _ => DiskScannerService.FormatSize(0)
    };

    private static string BuildReasons(CleanExecuteResult result, CleanIssueKind kind)
    {
        var reasons = result.Issues
            .Where(issue => issue.Kind == kind && !string.IsNullOrWhiteSpace(issue.Reason))
            .Select(issue => issue.Reason)
            .Distinct()
            .Take(3)
            .ToList();
        return reasons.Count > 0 ? $"（{string.Join("、", reasons)}）" : string.Empty;
    }
}
