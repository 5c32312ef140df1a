/*
 * Cleans scan results, either as already resolved file items or as profile categories that
 * ResolveTargets first turns into concrete file and folder targets. Both paths run Clean on a
 * thread-pool task. Clean measures the C drive's free space before and after the run, and calls
 * CleanOne for each target, reporting progress after each one. CleanOne sends the recycle bin and
 * DISM items to Windows and skips protected, linked or busy paths. It hands files to CleanFile,
 * which applies exclusions, approvals, age and protection checks before moving, recycling or
 * deleting. Every outcome is collected in one CleanExecuteResult for the whole run.
 */
using System.Diagnostics;
using CPanCleaner.Models;
using CPanCleaner.Services.Cleaning;
using Microsoft.VisualBasic.FileIO;

namespace CPanCleaner.Services;

/// <summary>
/// Deletes, recycles or moves what a scan found, by the rules of the CleanExecuteContext. Cleaning
/// is cancelled by throwing OperationCanceledException between files.
/// </summary>
public sealed class CleanerService : ICleanerService
{
    private const string RecycleBinKey = "RecycleBin";
    private const string WindowsUpdateCleanupKey = "WindowsUpdateCleanup";
    /// <summary>
    /// Added to Messages at most once per run, however many items are skipped for this reason.
    /// </summary>
    private const string WindowsUpdateRunningMessage = "Windows Update 服务正在运行，已跳过更新下载缓存。";

    private readonly LogService _log;

    public CleanerService(LogService log) => _log = log;

    /// <summary>
    /// Items naming the same target are cleaned once. User files (items that are not auto-cleanable)
    /// are moved to the transfer folder or the recycle bin when the context asks for it.
    /// </summary>
    public Task<CleanExecuteResult> CleanAsync(
        IEnumerable<CleanFileItem> selectedItems,
        CleanExecuteContext context,
        IProgress<CleanProgressInfo> progress,
        CancellationToken cancellationToken)
    {
        // DistinctBy keeps the first item for each TargetIdentity, ignoring case, and ToList reads
        // the caller's sequence before the task starts.
        var items = selectedItems.DistinctBy(item => item.TargetIdentity, StringComparer.OrdinalIgnoreCase).ToList();
        // If the token is already cancelled, Task.Run does not start the work and the task ends
        // cancelled.
        return Task.Run(() => Clean(items, context, progress.Report, new CleanExecuteResult(), cancellationToken), cancellationToken);
    }

    /// <summary>
    /// The whole-drive clean of the selected, allowed profile categories. A safe clean skips the
    /// high-risk ones; chat attachments count as approved, since MainViewModel confirmed them.
    /// Files within the saved clean exclusion paths are left where they are.
    /// </summary>
    public Task<CleanExecuteResult> CleanAsync(IEnumerable<CleanItem> items, bool deep, IProgress<int> progress, CancellationToken cancellationToken)
    {
        // Filtering is done here, on the caller's thread, before the task starts.
        var selected = items.Where(item => item.IsSelected && item.IsAllowed).ToList();
        return Task.Run(() =>
        {
            var result = new CleanExecuteResult();
            var targets = new List<CleanFileItem>();
            foreach (var item in selected)
            {
                // The risk level is matched against the literal text, so only an exact "高风险" is
                // held back from a safe clean.
                if (!deep && item.RiskLevel == "高风险")
                {
                    // A held-back category counts as one skipped issue, named by its PrimaryPath
                    // rather than by its files.
                    AddIssue(result, CleanIssueKind.Skipped, item.Name, item.PrimaryPath, "高风险项目仅在深度清理中处理");
                    continue;
                }

                targets.AddRange(ResolveTargets(item));
            }

            // The exclusion settings are loaded fresh on each call, and the WeChat and QQ
            // approvals are merged into one case-insensitive set.
            var context = new CleanExecuteContext
            {
                ModuleName = deep ? "DeepClean" : "SafeClean",
                ApprovedChatTargets = TencentCleanPathHelper.GetApprovedChatTargets(targets, "WeChatClean")
                    .Concat(TencentCleanPathHelper.GetApprovedChatTargets(targets, "QQClean"))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase),
                ExcludedPaths = new CleanExclusionSettingsService(_log).Load().ExcludedPaths
            };
            // Deduplication is repeated after resolution, so a target produced by more than one
            // category is cleaned once.
            var unique = targets.DistinctBy(item => item.TargetIdentity, StringComparer.OrdinalIgnoreCase).ToList();
            // Only the percent reaches the int progress, while the skips recorded above stay in
            // result and count in the final totals.
            return Clean(unique, context, info => progress.Report(info.Percent), result, cancellationToken);
        }, cancellationToken);
    }

    private CleanExecuteResult Clean(
        IReadOnlyList<CleanFileItem> items,
        CleanExecuteContext context,
        Action<CleanProgressInfo> report,
        CleanExecuteResult result,
        CancellationToken cancellationToken)
    {
        _log.Info($"{context.ModuleName} 开始清理 {items.Count} 项");
        var freeBefore = GetCDriveFreeSpace();
        for (var index = 0; index < items.Count; index++)
        {
            // Cancellation is checked before each item, and the exception leaves Clean without
            // logging a summary or returning a result.
            cancellationToken.ThrowIfCancellationRequested();
            var item = items[index];
            CleanOne(item, context, result, cancellationToken);
            // The percent uses integer division, so three items report 33, 66 and 100; with no
            // items the loop never runs and nothing divides by zero.
            report(new CleanProgressInfo
            {
                Percent = (index + 1) * 100 / items.Count,
                DeletedCount = result.DeletedFileCount,
                ReleasedBytes = result.ReleasedBytes,
                CurrentPath = item.FullPath,
                CurrentMessage = $"正在清理 {index + 1}/{items.Count}：{item.Name}"
            });
        }

        // Null when either reading fails, so an unmeasured change is not shown as zero.
        result.CDriveFreeSpaceChangeBytes = GetCDriveFreeSpace() - freeBefore;
        // Skipped items never make a run unsuccessful; only Failed issues do.
        result.Success = result.FailedFileCount == 0;
        var summary = $"删除 {result.DeletedFileCount} 项，转移 {result.MovedFileCount} 项，跳过 {result.SkippedFileCount} 项，失败 {result.FailedFileCount} 项";
        result.Messages.Add(summary);
        _log.Info($"{context.ModuleName} 清理结束：{summary}");
        return result;
    }

    private void CleanOne(CleanFileItem item, CleanExecuteContext context, CleanExecuteResult result, CancellationToken cancellationToken)
    {
        // This check runs first, and the two special keys are handled next, so the recycle bin and
        // DISM items never reach the path checks below.
        if (item.IsSystemProtected)
        {
            AddIssue(result, CleanIssueKind.Skipped, item.Name, item.FullPath, "系统保护项目");
            return;
        }

        if (item.CleanItemKey == RecycleBinKey)
        {
            Run(item, result, "清空回收站失败", () =>
            {
                // The count returned for the recycle bin is cast to int when it is added to
                // DeletedFileCount.
                var (bytes, count) = RecycleBinService.Empty();
                result.ReleasedBytes += bytes;
                result.DeletedFileCount += (int)count;
                result.Messages.Add("已清空回收站。");
            });
            return;
        }

        if (item.CleanItemKey == WindowsUpdateCleanupKey)
        {
            Run(item, result, "DISM 清理失败", () => RunDism(item, result));
            return;
        }

        // Files in the update download cache are cleaned normally when the service is not running.
        if (FileSafetyHelper.IsWithin(item.FullPath, WindowsUpdateCache.DownloadPath) && WindowsUpdateCache.IsServiceRunning())
        {
            AddIssue(result, CleanIssueKind.Skipped, item.Name, item.FullPath, "Windows Update 服务正在运行");
            if (!result.Messages.Contains(WindowsUpdateRunningMessage))
            {
                result.Messages.Add(WindowsUpdateRunningMessage);
            }

            return;
        }

        // A link or mount point anywhere along the path skips the whole item, including every file
        // it would have held.
        if (FileSafetyHelper.HasReparsePointInPath(item.FullPath))
        {
            AddIssue(result, CleanIssueKind.Skipped, item.Name, item.FullPath, "路径包含链接或挂载点");
            return;
        }

        // Any path that is not a directory goes to CleanFile as a file, and a missing path is then
        // recorded there as "文件已不存在".
        if (!Directory.Exists(item.FullPath))
        {
            CleanFile(item.FullPath, item, context, result);
            return;
        }

        // ResolveTargets sets AllowDirectoryContents only on directory targets.
        if (!item.AllowDirectoryContents)
        {
            AddIssue(result, CleanIssueKind.Skipped, item.Name, item.FullPath, "目录需选择具体文件处理");
            return;
        }

        // Each file is checked by CleanFile under the same item's rules, and cancellation is
        // checked again between files.
        foreach (var file in FileSafetyHelper.EnumerateFilesSafe(item.FullPath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            CleanFile(file, item, context, result);
        }

        // Deepest first, so folders emptied above go too; the item's own folder stays.
        foreach (var directory in FileSafetyHelper.EnumerateDirectoriesSafe(item.FullPath))
        {
            // Only directories found empty are removed, one at a time and never recursively; a
            // failure here is neither counted nor logged.
            try
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 空目录删除失败不影响文件清理结果。
            }
        }
    }

    private void CleanFile(string path, CleanFileItem item, CleanExecuteContext context, CleanExecuteResult result)
    {
        // Issues for single files are named by the file's own name rather than by the item's name.
        var name = Path.GetFileName(path);
        if (!File.Exists(path))
        {
            AddIssue(result, CleanIssueKind.Skipped, name, path, "文件已不存在");
            return;
        }

        if (context.ExcludedPaths.Any(excluded => FileSafetyHelper.IsWithin(path, excluded)))
        {
            AddIssue(result, CleanIssueKind.Skipped, name, path, "位于清理排除路径");
            return;
        }

        // A chat attachment must be approved, either by the path as given or by its normalized
        // form.
        if (TencentCleanPathHelper.IsChatAttachmentRule(item.CleanItemKey) && !IsApproved(context.ApprovedChatTargets, path))
        {
            AddIssue(result, CleanIssueKind.Skipped, name, path, "聊天文件未经确认");
            return;
        }

        var file = new FileInfo(path);
        // A value of 0 or less turns this check off. With 24 hours set, a file last written 3
        // hours ago is skipped; both times are local.
        if (context.SkipRecentModifiedHours > 0 && DateTime.Now - file.LastWriteTime < TimeSpan.FromHours(context.SkipRecentModifiedHours))
        {
            AddIssue(result, CleanIssueKind.Skipped, name, path, $"最近 {context.SkipRecentModifiedHours} 小时内修改过");
            return;
        }

        // Only a move or a recycle of a user file lifts the soft protection of the user folders.
        var isUserFile = !item.CanAutoClean;
        // Moving takes precedence over recycling, and files that can be cleaned automatically are
        // always deleted directly.
        var moveToTransfer = isUserFile && context.MoveToTransferFolderForUserFiles;
        var recycle = isUserFile && !moveToTransfer && context.MoveToRecycleBinForUserFiles;
        if (FileSafetyHelper.IsDeletionProtected(path, moveToTransfer || recycle ? [path] : null))
        {
            AddIssue(result, CleanIssueKind.Skipped, name, path, "受保护的路径");
            return;
        }

        // Asked last, just before the file goes, as the duplicate page requires.
        var isDuplicateClean = context.ApprovedDuplicateTargets.Count > 0 || context.VerifyDuplicateTarget is not null;
        // A context with neither an approved set nor a verifier is not a duplicate clean. A null
        // verifier gives null rather than false, so only an explicit false rejects the file.
        if (isDuplicateClean && (!IsApproved(context.ApprovedDuplicateTargets, path) || context.VerifyDuplicateTarget?.Invoke(path) == false))
        {
            AddIssue(result, CleanIssueKind.Skipped, name, path, "重复文件未通过二次核对");
            return;
        }

        try
        {
            // The size is read before the file goes so that it can be counted. A file that
            // vanished just before this throws FileNotFoundException, which is caught below as a
            // failure.
            var size = file.Length;
            if (moveToTransfer)
            {
                var target = BuildTransferPath(context.TransferRootPath, path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(path, target);
                // Moved files are counted apart from deletions and do not add to ReleasedBytes.
                result.MovedFileCount++;
                result.MovedBytes += size;
                return;
            }

            if (recycle)
            {
                // A recycled file is counted below in DeletedFileCount and ReleasedBytes, the same
                // as a direct delete.
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            else
            {
                File.Delete(path);
            }

            result.DeletedFileCount++;
            result.ReleasedBytes += size;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException or PlatformNotSupportedException)
        {
            // An OperationCanceledException raised here fails only this file; it does not stop the
            // run.
            var reason = ex is UnauthorizedAccessException ? "没有访问权限" : "文件被占用或无法访问";
            AddIssue(result, CleanIssueKind.Failed, name, path, reason);
            result.Errors.Add($"{path}: {ex.Message}");
            _log.Warn($"清理失败 {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// The file keeps its path under the transfer root, led by its drive letter, e.g.
    /// C:\Users\a\x.zip goes to D:\清理转移区\C\Users\a\x.zip. An existing file there is not replaced.
    /// </summary>
    private static string BuildTransferPath(string transferRoot, string path)
    {
        var fullPath = FileSafetyHelper.NormalizePath(path);
        var root = Path.GetPathRoot(fullPath) ?? string.Empty;
        // For C:\Users\a\x.zip the root "C:\" is trimmed to "C" and the rest, "Users\a\x.zip", is
        // appended to that under the transfer root.
        var target = Path.Combine(transferRoot, root.TrimEnd('\\', '/', ':'), fullPath[root.Length..]);
        // On a name clash the file gets an _yyyyMMddHHmmss stamp. If a file already sits at the
        // stamped name, File.Move throws, and CleanFile records a failure.
        return File.Exists(target)
            ? Path.Combine(Path.GetDirectoryName(target)!, $"{Path.GetFileNameWithoutExtension(target)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(target)}")
            : target;
    }

    private void RunDism(CleanFileItem item, CleanExecuteResult result)
    {
        using var process = Process.Start(new ProcessStartInfo("dism.exe", "/Online /Cleanup-Image /StartComponentCleanup")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        })!;
        // The wait is synchronous on the worker thread, and the cancellation token is not checked
        // until DISM exits.
        process.WaitForExit();
        // Any exit code other than 0 is recorded as a failure for this item.
        if (process.ExitCode == 0)
        {
            result.Messages.Add("已通过 DISM 完成系统更新清理。");
            return;
        }

        AddIssue(result, CleanIssueKind.Failed, item.Name, item.FullPath, $"DISM 退出代码 {process.ExitCode}");
        result.Errors.Add($"DISM 清理失败，退出代码 {process.ExitCode}");
        _log.Warn($"DISM 清理失败，退出代码 {process.ExitCode}");
    }

    /// <summary>
    /// Runs a Windows call for one special item; a failure to reach Windows fails only that item.
    /// </summary>
    private void Run(CleanFileItem item, CleanExecuteResult result, string reason, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AddIssue(result, CleanIssueKind.Failed, item.Name, item.FullPath, reason);
            result.Errors.Add($"{reason}: {ex.Message}");
            _log.Warn($"{reason}: {ex.Message}");
        }
    }

    private static bool IsApproved(IReadOnlySet<string> approved, string path)
        => approved.Contains(path) || approved.Contains(FileSafetyHelper.NormalizePath(path));

    private static void AddIssue(CleanExecuteResult result, CleanIssueKind kind, string name, string path, string reason)
    {
        // Each issue increments exactly one of the two counters.
        if (kind == CleanIssueKind.Skipped)
        {
            result.SkippedFileCount++;
        }
        else
        {
            result.FailedFileCount++;
        }

        result.Issues.Add(new CleanIssueDetail { Kind = kind, Name = name, FullPath = path, Reason = reason });
    }

    private static long? GetCDriveFreeSpace()
    {
        try
        {
            var drive = new DriveInfo("C");
            // A drive that is not ready gives null, so the change is not computed from a bad
            // reading.
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// What each profile category cleans: its PrimaryPath, except where the category names only
    /// some files in it (see CleanProfileService). Only targets that exist are returned; chat
    /// attachments come file by file so that they can be approved one by one.
    /// </summary>
    private static IEnumerable<CleanFileItem> ResolveTargets(CleanItem item)
    {
        if (item.Key is RecycleBinKey or WindowsUpdateCleanupKey)
        {
            // The special items are yielded without checking that PrimaryPath exists.
            yield return CreateTarget(item, item.PrimaryPath, false);
            yield break;
        }

        var root = item.PrimaryPath;
        // Browser categories name subfolders and files under the root. Thumbnail, log and dump
        // categories pick files by name prefix or extension. WeChat and QQ keys use their own path
        // lists, and any other key cleans its whole root.
        IEnumerable<string> paths = item.Key switch
        {
            "EdgeCache" or "ChromeCache" => new[] { "Cache", "Code Cache", "GPUCache" }.Select(name => Path.Combine(root, name)),
            "BrowserHistoryCookies" => new[] { "Cookies", "History", Path.Combine("Network", "Cookies"), "Session Storage" }.Select(name => Path.Combine(root, name)),
            "ThumbnailCache" => FileSafetyHelper.EnumerateFilesSafe(root, false).Where(path =>
                Path.GetFileName(path).StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(path).StartsWith("iconcache_", StringComparison.OrdinalIgnoreCase)),
            "WindowsLogsTemp" => FilesWithExtension(root, ".log"),
            "AppTempLogs" => FilesWithExtension(root, ".log", ".etl"),
            "CrashDump" => FilesWithExtension(root, ".dmp"),
            _ when item.Key.StartsWith("WeChat", StringComparison.Ordinal) => TencentCleanPathHelper.GetWeChatPaths(item.Key),
            _ when item.Key.StartsWith("QQ", StringComparison.Ordinal) => TencentCleanPathHelper.GetQQPaths(item.Key),
            _ => [root]
        };

        // Paths that do not exist yield nothing, and the same path listed twice with different
        // case is resolved only once.
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (File.Exists(path))
            {
                yield return CreateTarget(item, path, false);
            }
            else if (Directory.Exists(path) && TencentCleanPathHelper.IsChatAttachmentRule(item.Key))
            {
                foreach (var file in FileSafetyHelper.EnumerateFilesSafe(path))
                {
                    yield return CreateTarget(item, file, false);
                }
            }
            else if (Directory.Exists(path))
            {
                // Other folders are kept whole and marked so that CleanOne may clean their
                // contents.
                yield return CreateTarget(item, path, true);
            }
        }
    }

    private static IEnumerable<string> FilesWithExtension(string root, params string[] extensions)
        => FileSafetyHelper.EnumerateFilesSafe(root).Where(path => extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Automatic cleaning depends on an exact match of the category's text, NeedConfirm is always
    /// its opposite, and SourceApp comes from the key's prefix.
    /// </summary>
    private static CleanFileItem CreateTarget(CleanItem item, string path, bool isDirectory) => new()
    {
        Name = item.Name,
        CleanItemKey = item.Key,
        FullPath = path,
        AllowDirectoryContents = isDirectory,
        CanAutoClean = item.AutoCleanText == "可自动清理",
        NeedConfirm = item.AutoCleanText != "可自动清理",
        SourceApp = item.Key.StartsWith("WeChat", StringComparison.Ordinal) ? "WeChat"
            : item.Key.StartsWith("QQ", StringComparison.Ordinal) ? "QQ" : "Windows"
    };
}
