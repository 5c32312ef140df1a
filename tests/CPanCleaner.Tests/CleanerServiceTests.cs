/*
 * Runs CleanerService.CleanAsync on real files in a temporary directory and checks which files
 * survive, the counts in the result and the reasons given for skipped items. Each test builds
 * items and a CleanExecuteContext, or for the whole-drive overload CleanItem entries and a deep
 * flag. Reports records progress and can act on each report, which the cancellation test uses. The
 * service also logs into the temporary directory, so Dispose removes everything a test leaves
 * behind.
 */
using CPanCleaner.Models;
using CPanCleaner.Services;

namespace CPanCleaner.Tests;

public sealed class CleanerServiceTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    private readonly CleanerService _cleaner;

    /// <summary>
    /// The log directory sits inside the temporary directory, so the diagnostic log goes away with
    /// it.
    /// </summary>
    public CleanerServiceTests() => _cleaner = new CleanerService(new LogService(Path.Combine(_temp.Path, "logs")));

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task DeletesFilesAndFolderContentsAndFillsTheResult()
    {
        // The sizes, 100 and 50 bytes, add up to the 150 released bytes asserted below.
        var file = _temp.File("c/cache.tmp", 100);
        var nested = _temp.File("c/dir/sub/data.bin", 50);
        var reports = new Reports();

        // The "dir" item allows directory contents, so its files and subfolders go while the
        // folder itself stays, as the three assertions that follow check.
        var result = await _cleaner.CleanAsync(
            [Item(file), new CleanFileItem { Name = "dir", FullPath = Path.Combine(_temp.Path, "c", "dir"), CanAutoClean = true, AllowDirectoryContents = true }],
            new CleanExecuteContext { ModuleName = "SystemClean", SkipRecentModifiedHours = 24, MoveToRecycleBinForUserFiles = true },
            reports, CancellationToken.None);

        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(Path.GetDirectoryName(nested)));
        Assert.True(Directory.Exists(Path.Combine(_temp.Path, "c", "dir")));
        Assert.True(result.Success);
        // Two files deleted, 100 + 50 = 150 bytes released, nothing skipped or failed.
        Assert.Equal((2, 150L, 0, 0), (result.DeletedFileCount, result.ReleasedBytes, result.SkippedFileCount, result.FailedFileCount));
        // The last progress report must read 100 percent with both deletions counted.
        Assert.Equal((100, 2), (reports.All[^1].Percent, reports.All[^1].DeletedCount));
    }

    [Fact]
    public async Task KeepsRecentAndProtectedFilesWithTheirReasons()
    {
        // Written now, so it falls inside the 24-hour recent window.
        var recent = _temp.File("recent.log", lastWrite: DateTime.Now);
        var browserFile = _temp.File("profile/Preferences");
        var marked = _temp.File("pagefile.bin");

        // Four items, each kept for its own reason: a recent file, a browser profile file, an item
        // marked system protected, and a directory item without AllowDirectoryContents.
        var result = await _cleaner.CleanAsync(
            [Item(recent), Item(browserFile), new CleanFileItem { FullPath = marked, CanAutoClean = true, IsSystemProtected = true },
             new CleanFileItem { FullPath = Path.Combine(_temp.Path, "profile"), CanAutoClean = true }],
            new CleanExecuteContext { ModuleName = "SystemClean", SkipRecentModifiedHours = 24 },
            new Reports(), CancellationToken.None);

        Assert.All([recent, browserFile, marked], path => Assert.True(File.Exists(path)));
        // The reasons are expected in the same order as the items.
        Assert.Equal(["最近 24 小时内修改过", "受保护的路径", "系统保护项目", "目录需选择具体文件处理"], result.Issues.Select(issue => issue.Reason));
        Assert.Equal(4, result.SkippedFileCount);
    }

    [Fact]
    public async Task ChatFilesGoOnlyWhenApproved()
    {
        // Both files use the chat image key and cannot auto-clean; only the first is in
        // ApprovedChatTargets.
        var approved = _temp.File("WeChat Files/wxid/FileStorage/Image/a.dat");
        var unapproved = _temp.File("WeChat Files/wxid/FileStorage/Image/b.dat");

        var result = await _cleaner.CleanAsync(
            [Item(approved, false, "WeChatChatImages"), Item(unapproved, false, "WeChatChatImages")],
            new CleanExecuteContext
            {
                ModuleName = "WeChatClean",
                MoveToRecycleBinForUserFiles = false,
                ApprovedChatTargets = new HashSet<string>([approved], StringComparer.OrdinalIgnoreCase)
            },
            new Reports(), CancellationToken.None);

        Assert.False(File.Exists(approved));
        Assert.True(File.Exists(unapproved));
        Assert.Equal("聊天文件未经确认", Assert.Single(result.Issues).Reason);
    }

    [Fact]
    public async Task UserFilesMoveToTheTransferFolderAndTempDownloadsAreDeleted()
    {
        // The package cannot auto-clean, so it counts as a user file; the partial download can.
        var package = _temp.File("Downloads/tool-1.2.3.zip", 300);
        var partial = _temp.File("Downloads/video.crdownload", 20);
        var transferRoot = Path.Combine(_temp.Path, "transfer");

        var result = await _cleaner.CleanAsync(
            [Item(package, false), Item(partial)],
            new CleanExecuteContext
            {
                ModuleName = "DownloadsClean",
                MoveToRecycleBinForUserFiles = true,
                MoveToTransferFolderForUserFiles = true,
                TransferRootPath = transferRoot
            },
            new Reports(), CancellationToken.None);

        Assert.False(File.Exists(package));
        Assert.False(File.Exists(partial));
        Assert.Single(Directory.GetFiles(transferRoot, "tool-1.2.3.zip", SearchOption.AllDirectories));
        // The 300-byte zip is moved and counted as moved, while the 20-byte .crdownload is deleted
        // and counted as released.
        Assert.Equal((1, 300L, 1, 20L), (result.MovedFileCount, result.MovedBytes, result.DeletedFileCount, result.ReleasedBytes));
    }

    [Fact]
    public async Task DuplicatesFailingApprovalOrTheSecondCheckAreKept()
    {
        var changed = _temp.File("dup/copy (1).jpg");
        var notApproved = _temp.File("dup/copy (2).jpg");
        var asked = new List<string>();

        // One file is approved but fails the second check; the other is not approved. Only the
        // approved file reaches VerifyDuplicateTarget, and both are kept.
        var result = await _cleaner.CleanAsync(
            [Item(changed, false), Item(notApproved, false)],
            new CleanExecuteContext
            {
                ModuleName = "DuplicateFiles",
                SkipRecentModifiedHours = 0,
                MoveToRecycleBinForUserFiles = true,
                ApprovedDuplicateTargets = new HashSet<string>([changed], StringComparer.OrdinalIgnoreCase),
                VerifyDuplicateTarget = path => { asked.Add(path); return false; }
            },
            new Reports(), CancellationToken.None);

        Assert.True(File.Exists(changed) && File.Exists(notApproved));
        Assert.Equal([changed], asked);
        Assert.Equal(2, result.SkippedFileCount);
    }

    [Fact]
    public async Task CancellationStopsBeforeTheNextFile()
    {
        var first = _temp.File("x/1.tmp");
        var second = _temp.File("x/2.tmp");
        using var cancellation = new CancellationTokenSource();

        // The first progress report cancels the token, so the clean throws after the first file
        // and before the second.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _cleaner.CleanAsync(
            [Item(first), Item(second)], new CleanExecuteContext(), new Reports(_ => cancellation.Cancel()), cancellation.Token));

        Assert.False(File.Exists(first));
        Assert.True(File.Exists(second));
    }

    [Fact]
    public async Task WholeDriveCleanTakesHighRiskCategoriesOnlyWhenDeep()
    {
        var file = _temp.File("old/setup.log", 64);
        var unselected = _temp.File("temp/a.tmp");
        CleanItem[] items =
        [
            new() { Key = "OldWindows", Name = "旧系统回退文件", RiskLevel = "高风险", PrimaryPath = Path.GetDirectoryName(file)!, IsSelected = true },
            new() { Key = "WindowsTemp", Name = "系统临时文件", RiskLevel = "安全", PrimaryPath = Path.GetDirectoryName(unselected)! }
        ];

        // Without deep mode the selected high-risk item is skipped with its reason; the safe item
        // is never touched because it is not selected.
        var safe = await _cleaner.CleanAsync(items, false, new Progress<int>(), CancellationToken.None);
        Assert.True(File.Exists(file));
        Assert.Equal("高风险项目仅在深度清理中处理", Assert.Single(safe.Issues).Reason);

        var deep = await _cleaner.CleanAsync(items, true, new Progress<int>(), CancellationToken.None);
        Assert.False(File.Exists(file));
        // Deep mode deletes the high-risk item's 64-byte file, but the unselected item stays even
        // here.
        Assert.True(File.Exists(unselected));
        Assert.Equal((1, 64L), (deep.DeletedFileCount, deep.ReleasedBytes));
    }

    /// <summary>
    /// Builds an item that can auto-clean by default and has no CleanItemKey.
    /// </summary>
    private static CleanFileItem Item(string path, bool canAutoClean = true, string key = "")
        => new() { Name = Path.GetFileName(path), FullPath = path, CanAutoClean = canAutoClean, CleanItemKey = key };

    /// <summary>
    /// Report records each value and runs the callback inline on the calling thread, so the
    /// cancellation test can cancel at the moment a report is made.
    /// </summary>
    private sealed class Reports(Action<CleanProgressInfo>? onReport = null) : IProgress<CleanProgressInfo>
    {
        public List<CleanProgressInfo> All { get; } = [];

        public void Report(CleanProgressInfo value)
        {
            All.Add(value);
            onReport?.Invoke(value);
        }
    }
}
