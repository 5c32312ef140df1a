/*
 * Filters the cleanup items a user selected against a path policy for each module, then hands the
 * items that pass to CleanerService for the actual cleaning. Each of the three public entry points
 * walks only items with IsSelected set. It skips items that can't be auto-cleaned or that fail
 * that module's policy check, logging and counting each skip. If no items remain, the locally
 * built result is returned without calling the cleaner. Otherwise the cleaner's result is
 * returned, with the local skip count added to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CPanCleaner.Models;

namespace CPanCleaner.Services;

/// <summary>
/// Keeps no per-call state beyond the log and the cleaner it owns; every call builds its own result
/// objects.
/// </summary>
public sealed class SafeDeleteService
{
    /// <summary>
    /// These are the only file extensions that disk slimming may remove from the Downloads folder.
    /// The set compares case-insensitively, so '.TMP' matches too. Every other extension under
    /// Downloads is refused.
    /// </summary>
    private static readonly HashSet<string> AllowedTempDownloadExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".tmp", ".crdownload", ".download", ".partial" };

    private readonly CleanerService _cleaner;
    private readonly LogService _log;

    public SafeDeleteService(LogService log)
    {
        _log = log;
        // The cleaner is created here with this service's log, so both write their entries to the
        // same log.
        _cleaner = new CleanerService(log);
    }

    /// <summary>
    /// Returns null only when the user cancels the confirmation dialog. This lets callers tell a
    /// cancellation apart from a run in which nothing was cleaned.
    /// </summary>
    public async Task<CleanExecuteResult?> CleanAsync(IReadOnlyList<CleanFileItem> selectedItems, CancellationToken cancellationToken)
    {
        // An empty list returns success at once. A non-empty list with nothing selected also ends
        // in success, through the cleanable check below.
        if (selectedItems.Count == 0)
        {
            return new CleanExecuteResult { Success = true };
        }

        var cleanable = new List<CleanFileItem>();
        var result = new CleanExecuteResult { Success = true };
        // Unselected items are ignored silently and are not counted. Only selected items that are
        // rejected below raise SkippedFileCount.
        foreach (var item in selectedItems.Where(item => item.IsSelected))
        {
            if (!item.CanAutoClean)
            {
                result.SkippedFileCount++;
                _log.Warn($"已跳过不可自动清理项目 {item.FullPath}");
                continue;
            }

            if (!IsAllowedCDiskSlimTarget(item, out var policyReason))
            {
                result.SkippedFileCount++;
                _log.Warn($"C盘瘦身拒绝清理 {item.FullPath}: {policyReason}");
                continue;
            }

            cleanable.Add(item);
        }

        if (cleanable.Count == 0)
        {
            return result;
        }

        // Items flagged NeedConfirm or rated Medium or High risk trigger one combined dialog. A
        // batch holding only other items goes ahead without asking.
        var needConfirm = cleanable
            .Where(item => item.NeedConfirm || item.RiskLevel is CleanRiskLevel.Medium or CleanRiskLevel.High)
            .ToList();

        // The dialog is shown through the application dispatcher, which runs it on the UI thread
        // whatever thread calls this method. Cancelling aborts the whole batch, not just the items
        // that needed confirmation.
        if (needConfirm.Count > 0 && !await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var message = $"选中的项目包含回收站、Windows 日志或低风险项目。\n\n将清理 {needConfirm.Count} 项，是否继续？";
            return MessageBox.Show(message, "C盘瘦身", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }))
        {
            _log.Info("用户取消了 C盘瘦身确认项清理。");
            return null;
        }

        // Passes a 24-hour recent-modification threshold and turns off the recycle-bin option for
        // user files. The empty Progress handler discards every progress report.
        var cleanResult = await _cleaner.CleanAsync(
            cleanable,
            new CleanExecuteContext
            {
                ModuleName = "CDiskSlim",
                RequireConfirmation = true,
                SkipRecentModifiedHours = 24,
                MoveToRecycleBinForUserFiles = false
            },
            new Progress<CleanProgressInfo>(_ => { }),
            cancellationToken);

        // Policy skips made here are added to the cleaner's own skip count, so callers see one
        // total. For example, 2 rejected here plus 3 skipped by the cleaner reports 5.
        cleanResult.SkippedFileCount += result.SkippedFileCount;
        return cleanResult;
    }

    /// <summary>
    /// Unlike CleanAsync, this method never shows a confirmation dialog and never returns null.
    /// Windows.old items are reported through Messages instead of being cleaned.
    /// </summary>
    public async Task<CleanExecuteResult> CleanSystemCleanAsync(IReadOnlyList<CleanFileItem> selectedItems, CancellationToken cancellationToken)
    {
        var result = new CleanExecuteResult { Success = true };
        if (selectedItems.Count == 0)
        {
            return result;
        }

        var cleanable = new List<CleanFileItem>();
        foreach (var item in selectedItems.Where(item => item.IsSelected))
        {
            if (!item.CanAutoClean)
            {
                result.SkippedFileCount++;
                _log.Warn($"已跳过不可自动处理项目 {item.Name}");
                continue;
            }

            // This check runs before the policy check, although the system-clean allow-list
            // includes C:\Windows.old. Items whose name or path mentions Windows.old are therefore
            // skipped with an explanatory message before the allow-list could accept them.
            if (IsWindowsOldItem(item))
            {
                result.SkippedFileCount++;
                result.Messages.Add("Windows.old 当前版本仅提示，不自动删除。");
                _log.Warn("Windows.old 当前版本仅提示，不自动删除。");
                continue;
            }

            if (!IsAllowedSystemCleanTarget(item, out var policyReason))
            {
                result.SkippedFileCount++;
                _log.Warn($"系统清理拒绝处理 {item.FullPath}: {policyReason}");
                continue;
            }

            cleanable.Add(item);
        }

        if (cleanable.Count == 0)
        {
            return result;
        }

        var cleanResult = await _cleaner.CleanAsync(
            cleanable,
            new CleanExecuteContext
            {
                ModuleName = "SystemClean",
                RequireConfirmation = true,
                SkipRecentModifiedHours = 24,
                MoveToRecycleBinForUserFiles = false
            },
            new Progress<CleanProgressInfo>(_ => { }),
            cancellationToken);
        // Besides the skip total, the Windows.old notices are copied into the cleaner's result, so
        // the caller receives them next to the cleaner's own messages.
        cleanResult.SkippedFileCount += result.SkippedFileCount;
        foreach (var message in result.Messages)
        {
            cleanResult.Messages.Add(message);
        }

        return cleanResult;
    }

    /// <summary>
    /// Passes 0 as the recent-modification threshold, where the other two modules pass 24. Like
    /// system clean, it shows no confirmation dialog.
    /// </summary>
    public async Task<CleanExecuteResult> CleanPrivacyAsync(IReadOnlyList<CleanFileItem> selectedItems, CancellationToken cancellationToken)
    {
        var result = new CleanExecuteResult { Success = true };
        if (selectedItems.Count == 0)
        {
            return result;
        }

        var cleanable = new List<CleanFileItem>();
        foreach (var item in selectedItems.Where(item => item.IsSelected))
        {
            if (!item.CanAutoClean)
            {
                result.SkippedFileCount++;
                _log.Warn($"已跳过不可自动处理项目 {item.Name}");
                continue;
            }

            if (!IsAllowedPrivacyTarget(item, out var policyReason))
            {
                result.SkippedFileCount++;
                _log.Warn($"隐私清理拒绝处理 {item.FullPath}: {policyReason}");
                continue;
            }

            cleanable.Add(item);
        }

        if (cleanable.Count == 0)
        {
            return result;
        }

        var cleanResult = await _cleaner.CleanAsync(
            cleanable,
            new CleanExecuteContext
            {
                ModuleName = "PrivacyClean",
                RequireConfirmation = true,
                SkipRecentModifiedHours = 0,
                MoveToRecycleBinForUserFiles = false
            },
            new Progress<CleanProgressInfo>(_ => { }),
            cancellationToken);
        cleanResult.SkippedFileCount += result.SkippedFileCount;
        return cleanResult;
    }

    /// <summary>
    /// Works as a deny-list: any path not refused by one of these checks is allowed. The order
    /// matters, because the recycle-bin test returns true before the chat-folder, Downloads and
    /// protected-root tests run.
    /// </summary>
    private static bool IsAllowedCDiskSlimTarget(CleanFileItem item, out string reason)
    {
        reason = string.Empty;
        if (item.IsSystemProtected)
        {
            reason = "系统保护项目";
            return false;
        }

        // A blank path is always refused here. The system-clean policy, by contrast, accepts
        // blank-path update and recycle-bin items.
        if (string.IsNullOrWhiteSpace(item.FullPath))
        {
            reason = "路径为空";
            return false;
        }

        var normalized = FileSafetyHelper.NormalizePath(item.FullPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            reason = "路径无效";
            return false;
        }

        // This is a substring match, so any path containing '$Recycle.Bin', on any drive, is
        // accepted without further checks.
        if (normalized.Contains(@"$Recycle.Bin", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (normalized.Contains(@"\WeChat Files\", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(@"\Tencent Files\", StringComparison.OrdinalIgnoreCase))
        {
            reason = "聊天文件由聊天软件清理页面处理";
            return false;
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var downloads = Path.Combine(userProfile, "Downloads");
        // Path.GetExtension includes the dot, matching the set entries. A file with no extension
        // gets an empty string and is refused. For example, Downloads\setup.exe is refused, but
        // Downloads\video.mp4.crdownload passes on to the later checks.
        if (FileSafetyHelper.IsWithin(normalized, downloads) && !AllowedTempDownloadExtensions.Contains(Path.GetExtension(normalized)))
        {
            reason = "普通下载文件由下载与安装包页面处理";
            return false;
        }

        // The roots are resolved again on every call. A special folder that resolves to an empty
        // string is filtered out by the whitespace guard below before it reaches IsWithin.
        var protectedRoots = new[]
        {
            Path.Combine(userProfile, "Documents"),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Installer")
        };

        if (protectedRoots.Any(root => !string.IsNullOrWhiteSpace(root) && FileSafetyHelper.IsWithin(normalized, root)))
        {
            reason = "受保护或用户文件目录";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Works as an allow-list: a path is accepted only if it is the Windows MEMORY.DMP file or lies
    /// under one of the listed roots. Every other path is refused with a reason.
    /// </summary>
    private static bool IsAllowedSystemCleanTarget(CleanFileItem item, out string reason)
    {
        reason = string.Empty;
        if (item.IsSystemProtected)
        {
            reason = "系统保护项目";
            return false;
        }

        // Items without a path are accepted only if their name, path or risk message marks them as
        // Windows Update or recycle-bin entries. Any other item without a path is refused.
        if (string.IsNullOrWhiteSpace(item.FullPath))
        {
            if (IsWindowsUpdateItem(item) || IsRecycleBinItem(item))
            {
                return true;
            }

            reason = "路径为空";
            return false;
        }

        var normalized = FileSafetyHelper.NormalizePath(item.FullPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            reason = "路径无效";
            return false;
        }

        if (normalized.Contains(@"\WeChat Files\", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(@"\Tencent Files\", StringComparison.OrdinalIgnoreCase))
        {
            reason = "聊天文件不属于系统清理范围";
            return false;
        }

        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var tempPath = Path.GetTempPath();
        // Most roots come from the current user's special folders. The last two entries are fixed
        // paths on drive C only.
        var allowedRoots = new[]
        {
            tempPath,
            Path.Combine(windows, "Temp"),
            Path.Combine(windows, @"SoftwareDistribution\Download"),
            Path.Combine(windows, "Logs"),
            Path.Combine(windows, @"Panther"),
            Path.Combine(windows, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"),
            Path.Combine(localAppData, @"Microsoft\Windows\Explorer"),
            Path.Combine(localAppData, @"D3DSCache"),
            Path.Combine(localAppData, @"Microsoft\Windows\INetCache"),
            Path.Combine(localAppData, @"Packages\Microsoft.WindowsStore_8wekyb3d8bbwe\LocalCache"),
            Path.Combine(localAppData, @"Packages\Microsoft.WindowsStore_8wekyb3d8bbwe\TempState"),
            Path.Combine(localAppData, @"Packages\Microsoft.StorePurchaseApp_8wekyb3d8bbwe\LocalCache"),
            Path.Combine(localAppData, @"Packages\Microsoft.StorePurchaseApp_8wekyb3d8bbwe\TempState"),
            Path.Combine(localAppData, @"Microsoft\Windows\WER"),
            Path.Combine(appData, @"Code\Cache"),
            Path.Combine(appData, @"Code\Code Cache"),
            Path.Combine(appData, @"Code\CachedData"),
            Path.Combine(appData, @"Code\GPUCache"),
            Path.Combine(appData, @"Cursor\Cache"),
            Path.Combine(appData, @"Cursor\Code Cache"),
            Path.Combine(appData, @"Cursor\CachedData"),
            Path.Combine(appData, @"Cursor\GPUCache"),
            Path.Combine(localAppData, @"Microsoft\Teams\Cache"),
            Path.Combine(localAppData, @"Microsoft\Teams\Code Cache"),
            Path.Combine(localAppData, @"Microsoft\Teams\GPUCache"),
            Path.Combine(appData, @"Microsoft\Teams\Cache"),
            Path.Combine(appData, @"Microsoft\Teams\Code Cache"),
            Path.Combine(appData, @"Microsoft\Teams\GPUCache"),
            Path.Combine(localAppData, @"NuGet\v3-cache"),
            Path.Combine(localAppData, @"NuGet\Cache"),
            Path.Combine(localAppData, @"pip\Cache"),
            Path.Combine(localAppData, @"npm-cache"),
            Path.Combine(appData, @"npm-cache"),
            Path.Combine(localAppData, @"Yarn\Cache"),
            Path.Combine(commonAppData, @"Microsoft\Windows\WER"),
            Path.Combine(commonAppData, @"Microsoft\Windows Defender\Scans\History\Service"),
            Path.Combine(windows, "Minidump"),
            @"C:\Windows.old",
            @"C:\$Recycle.Bin"
        };

        // An exact, case-insensitive match for the single full memory dump file in the Windows
        // folder. Minidump files are covered by the root list instead.
        if (normalized.Equals(Path.Combine(windows, "MEMORY.DMP"), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (allowedRoots.Any(root => !string.IsNullOrWhiteSpace(root) && FileSafetyHelper.IsWithin(normalized, root)))
        {
            return true;
        }

        reason = "不在系统清理允许范围内";
        return false;
    }

    /// <summary>
    /// First refuses chat-file folders and core browser files by name. It then allows a path under
    /// a fixed per-profile root, or one that fits the browser layout rules in
    /// IsAllowedBrowserPrivacyTarget.
    /// </summary>
    private static bool IsAllowedPrivacyTarget(CleanFileItem item, out string reason)
    {
        reason = string.Empty;
        if (item.IsSystemProtected)
        {
            reason = "系统保护项目";
            return false;
        }

        if (string.IsNullOrWhiteSpace(item.FullPath))
        {
            reason = "路径为空";
            return false;
        }

        var normalized = FileSafetyHelper.NormalizePath(item.FullPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            reason = "路径无效";
            return false;
        }

        if (normalized.Contains(@"\WeChat Files\", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains(@"\Tencent Files\", StringComparison.OrdinalIgnoreCase))
        {
            reason = "聊天文件不属于隐私清理范围";
            return false;
        }

        // Only the final path segment is compared. A file named Bookmarks, Login Data or
        // Preferences is therefore refused anywhere, even inside an otherwise allowed cache root.
        if (new[] { "Bookmarks", "Login Data", "Preferences" }.Contains(Path.GetFileName(normalized), StringComparer.OrdinalIgnoreCase))
        {
            reason = "浏览器核心配置文件不允许清理";
            return false;
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var allowedRoots = new[]
        {
            Path.Combine(localAppData, @"Google\Chrome\User Data\Default\Cache"),
            Path.Combine(localAppData, @"Google\Chrome\User Data\Default\Code Cache"),
            Path.Combine(localAppData, @"Google\Chrome\User Data\Default\GPUCache"),
            Path.Combine(localAppData, @"Google\Chrome\User Data\Default\Sessions"),
            Path.Combine(localAppData, @"Google\Chrome\User Data\Default\Local Storage"),
            Path.Combine(localAppData, @"Google\Chrome\User Data\Default\History"),
            Path.Combine(localAppData, @"Google\Chrome\User Data\Default\Cookies"),
            Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default\Cache"),
            Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default\Code Cache"),
            Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default\GPUCache"),
            Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default\Sessions"),
            Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default\Local Storage"),
            Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default\History"),
            Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default\Cookies"),
            Path.Combine(appData, @"Microsoft\Windows\Recent"),
            Path.Combine(localAppData, @"Microsoft\Windows\Explorer"),
            Path.Combine(localAppData, @"Microsoft\Windows\WER"),
            Path.Combine(commonAppData, @"Microsoft\Windows\WER")
        };

        if (allowedRoots.Any(root => !string.IsNullOrWhiteSpace(root) && FileSafetyHelper.IsWithin(normalized, root)) ||
            IsAllowedBrowserPrivacyTarget(normalized, localAppData, appData))
        {
            return true;
        }

        reason = "不在隐私清理允许范围内";
        return false;
    }

    /// <summary>
    /// Matches paths inside a browser's user-data root by position. For most roots the segment
    /// after the profile folder (such as Default or Profile 1) is tested; for roots that
    /// LooksLikeOperaRoot recognizes, which have no profile level, the first segment is tested.
    /// Example: User Data\Profile 2\Cache\x gives parts [Profile 2, Cache, x] and offset 1, so the
    /// component is Cache, which is allowed.
    /// </summary>
    private static bool IsAllowedBrowserPrivacyTarget(string normalizedPath, string localAppData, string appData)
    {
        var browserUserDataRoots = new[]
        {
            Path.Combine(localAppData, @"Google\Chrome\User Data"),
            Path.Combine(localAppData, @"Microsoft\Edge\User Data"),
            Path.Combine(localAppData, @"BraveSoftware\Brave-Browser\User Data"),
            Path.Combine(appData, @"Opera Software\Opera Stable"),
            Path.Combine(appData, @"Opera Software\Opera GX Stable")
        }.Where(root => !string.IsNullOrWhiteSpace(root));

        foreach (var userDataRoot in browserUserDataRoots)
        {
            if (!FileSafetyHelper.IsWithin(normalizedPath, userDataRoot))
            {
                continue;
            }

            // A relative path that starts with '..' or is rooted means the path is not actually
            // below this root, so that root is skipped.
            var relative = Path.GetRelativePath(FileSafetyHelper.NormalizePath(userDataRoot), normalizedPath);
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            {
                continue;
            }

            // Splits on both separator characters, so 'Default\Network\Cookies' gives three parts.
            var parts = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            var offset = LooksLikeOperaRoot(userDataRoot) ? 0 : 1;
            // A path equal to the root, or equal to a profile folder under it, has too few parts
            // and falls through to the next root.
            if (parts.Length <= offset)
            {
                continue;
            }

            var component = parts[offset];
            if (AllowedBrowserPrivacyDirectories.Contains(component))
            {
                return true;
            }

            // A listed file name is allowed only as a direct child of the profile: Default\History
            // passes, but Default\History\x is refused. Either outcome returns at once, without
            // trying later roots.
            if (AllowedBrowserPrivacyFiles.Contains(component))
            {
                return parts.Length == offset + 1;
            }

            // Accepts exactly <profile>\Network\Cookies. Anything deeper, or any other file under
            // Network, is not accepted.
            if (component.Equals("Network", StringComparison.OrdinalIgnoreCase) &&
                parts.Length == offset + 2 &&
                parts[offset + 1].Equals("Cookies", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the folder pairs with Path.Combine so the separator matches the platform's. Any root
    /// containing either pair counts, wherever the pair sits in the path.
    /// </summary>
    private static bool LooksLikeOperaRoot(string root)
    {
        return root.Contains(Path.Combine("Opera Software", "Opera Stable"), StringComparison.OrdinalIgnoreCase) ||
               root.Contains(Path.Combine("Opera Software", "Opera GX Stable"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A profile-level folder with one of these names has its whole subtree allowed.
    /// </summary>
    private static readonly HashSet<string> AllowedBrowserPrivacyDirectories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Cache",
            "Code Cache",
            "GPUCache",
            "Service Worker",
            "Media Cache",
            "Sessions",
            "Session Storage",
            "Local Storage"
        };

    /// <summary>
    /// A profile-level item with one of these names is allowed only when the path ends at it.
    /// </summary>
    private static readonly HashSet<string> AllowedBrowserPrivacyFiles =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "History",
            "Cookies",
            "Top Sites"
        };

    /// <summary>
    /// Matches the display name or a full-path substring, ignoring case.
    /// </summary>
    private static bool IsWindowsOldItem(CleanFileItem item) =>
        item.Name.Contains("Windows.old", StringComparison.OrdinalIgnoreCase) ||
        item.FullPath.Contains(@"C:\Windows.old", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any one of three signs is enough: the name, a path containing SoftwareDistribution, or a
    /// risk message that mentions DISM.
    /// </summary>
    private static bool IsWindowsUpdateItem(CleanFileItem item) =>
        item.Name.Contains("Windows Update", StringComparison.OrdinalIgnoreCase) ||
        item.FullPath.Contains("SoftwareDistribution", StringComparison.OrdinalIgnoreCase) ||
        item.RiskMessage.Contains("DISM", StringComparison.OrdinalIgnoreCase);

    private static bool IsRecycleBinItem(CleanFileItem item) =>
        item.Name.Contains("回收站", StringComparison.OrdinalIgnoreCase) ||
        item.FullPath.Contains(@"$Recycle.Bin", StringComparison.OrdinalIgnoreCase);
}
