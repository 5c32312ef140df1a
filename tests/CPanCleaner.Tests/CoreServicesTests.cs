/*
 * Checks three small services on their own: the crash report writer against a temp log folder, the
 * clean result formatter's summary strings, and the log service's file output.
 * CrashReportService.LogDirectory is static and so seen by every test in the process, which is why
 * the crash test puts the old value back in a finally block.
 */
using CPanCleaner.Models;
using CPanCleaner.Services;

namespace CPanCleaner.Tests;

public class CoreServicesTests
{
    [Fact]
    public void CrashReportWriteLeavesALogWithTheSourceAndException()
    {
        using var temp = new TempDirectory();
        // Kept so the finally block can restore the shared setting even when an assertion fails.
        var original = CrashReportService.LogDirectory;
        CrashReportService.LogDirectory = temp.Path;
        try
        {
            // Write returns the path of the report it made, and the checks below read that file
            // back.
            var path = CrashReportService.Write(new InvalidOperationException("boom"), "WPF Dispatcher");

            Assert.StartsWith(temp.Path, path);
            var text = File.ReadAllText(path);
            Assert.Contains("WPF Dispatcher", text);
            Assert.Contains("InvalidOperationException: boom", text);
        }
        finally
        {
            CrashReportService.LogDirectory = original;
        }
    }

    [Fact]
    public void CleanResultSummaryNamesSkippedAndFailedFilesWithTheirReasons()
    {
        // The counts 2 and 1 in the expected text match both the count fields and the number of
        // issues of each kind.
        var result = new CleanExecuteResult { ReleasedBytes = 2048, SkippedFileCount = 2, FailedFileCount = 1 };
        result.Issues.Add(new CleanIssueDetail { Kind = CleanIssueKind.Skipped, Reason = "最近修改" });
        result.Issues.Add(new CleanIssueDetail { Kind = CleanIssueKind.Skipped, Reason = "最近修改" });
        result.Issues.Add(new CleanIssueDetail { Kind = CleanIssueKind.Failed, Reason = "文件被占用" });

        // The two skipped issues share one reason and become a single part, and the failed one
        // follows after a semicolon.
        Assert.Equal("跳过 2 项（最近修改）；失败 1 项（文件被占用）", CleanResultFormatter.BuildIssueSummary(result));
        // 2048 released bytes appear as 2 KB, followed by the same issue summary.
        Assert.Equal("清理完成，释放 2 KB。跳过 2 项（最近修改）；失败 1 项（文件被占用）", CleanResultFormatter.BuildCompactStatus(result));
        // A new record with no issues shows a dash, and a change of -1024 bytes keeps its sign as
        // -1 KB.
        Assert.Equal("-", new CleanHistoryRecord().IssueSummaryText);
        Assert.Equal("-1 KB", new CleanHistoryRecord { CDriveFreeSpaceChangeBytes = -1024 }.SpaceChangeText);
    }

    [Fact]
    public void LogServiceWritesEachEntryToTheDiagnosticLog()
    {
        using var temp = new TempDirectory();
        var log = new LogService(temp.Path);

        // One warning must give exactly one in-memory entry and also reach the file at
        // LogFilePath.
        log.Warn("扫描失败");

        Assert.Single(log.Entries);
        Assert.Contains("扫描失败", File.ReadAllText(log.LogFilePath));
    }
}
