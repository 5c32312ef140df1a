/*
 * Stores one entry of the cleanup history and turns its counts into display text. It reuses
 * CleanResultFormatter by building a throwaway CleanExecuteResult from the stored skipped and
 * failed counts.
 */
using CPanCleaner.Services;

namespace CPanCleaner.Models;

public sealed class CleanHistoryRecord
{
    public DateTime Time { get; set; }

    public string CleanType { get; set; } = string.Empty;

    public long ReleasedBytes { get; set; }

    /// <summary>
    /// 系统 C 盘实际空闲变化；历史旧记录为空。不可用时历史页显示 “—”。
    /// </summary>
    public long? CDriveFreeSpaceChangeBytes { get; set; }

    public int ItemCount { get; set; }

    public int MovedCount { get; set; }

    public int SkippedCount { get; set; }

    public int FailedCount { get; set; }

    public string IssueSummary { get; set; } = string.Empty;

    public string Result { get; set; } = string.Empty;

    /// <summary>
    /// Includes seconds, unlike the minute-level times on file items.
    /// </summary>
    public string TimeText =>
        Time == default ? "-" : Time.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Only the skipped and failed counts are passed in; an empty summary becomes "-".
    /// </summary>
    public string IssueSummaryText =>
        CleanResultFormatter.BuildIssueSummary(new CleanExecuteResult
        {
            SkippedFileCount = SkippedCount,
            FailedFileCount = FailedCount
        }) is { Length: > 0 } summary
            ? summary
            : "-";

    /// <summary>
    /// A missing change, as in older records, shows a long dash, not the "-" used by the other
    /// texts.
    /// </summary>
    public string SpaceChangeText =>
        CDriveFreeSpaceChangeBytes is { } change
            ? CleanResultFormatter.FormatSpaceChange(change)
            : "—";
}
