/*
 * Estimates how many bytes each allowed cleaning item could free on drive C and writes that
 * estimate back onto the item objects. ScanAsync visits the items one at a time. For each item it
 * resets the item to a scanning state and awaits EstimateAsync, which runs on the thread pool and
 * picks a measuring strategy from the item's Key: whole-folder totals, files matched by a name
 * suffix, browser cache subfolders, or path lists from TencentCleanPathHelper. BuildSizeResult
 * turns each byte count into a status, a display text and a flag saying whether the result is
 * worth showing. Folder walks go through FileSafetyHelper.EnumerateFilesSafe and check the
 * cancellation token for every file.
 */
using System.Collections.ObjectModel;
using System.IO;
using CPanCleaner.Models;

namespace CPanCleaner.Services;

public sealed class DiskScannerService
{
    private readonly LogService _log;

    public DiskScannerService(LogService log) => _log = log;

    /// <summary>
    /// Used space is derived rather than read: total minus AvailableFreeSpace, which is the space
    /// free to the current user. For example, a 500 GB drive with 120 GB available reports 380 GB
    /// used.
    /// </summary>
    public (long total, long used, long free) GetDriveInfo()
    {
        var drive = new DriveInfo("C");
        return (drive.TotalSize, drive.TotalSize - drive.AvailableFreeSpace, drive.AvailableFreeSpace);
    }

    /// <summary>
    /// Items with IsAllowed false are skipped and keep whatever values they had before. The
    /// returned total sums only the items whose estimate finished. Failed, empty and special items
    /// add 0.
    /// </summary>
    public async Task<long> ScanAsync(ObservableCollection<CleanItem> items, CancellationToken token)
    {
        long total = 0;
        foreach (var item in items.Where(i => i.IsAllowed))
        {
            // A cancellation raised inside EstimateAsync is caught below and marks that item
            // failed. This check at the start of the next pass, or the one after the last item,
            // is what ends the scan.
            token.ThrowIfCancellationRequested();
            // The item is reset before measuring so that a size left over from an earlier scan is
            // not shown while this one runs.
            item.ScanStatus = ScanStatus.Scanning;
            item.EstimatedSizeBytes = 0;
            item.EstimatedSizeText = "扫描中...";
            item.IsMeaningfulResult = false;

            try
            {
                var estimate = await EstimateAsync(item, token);
                item.EstimatedSizeBytes = estimate.SizeBytes;
                item.EstimatedSizeText = estimate.DisplayText;
                item.ScanStatus = estimate.Status;
                item.IsMeaningfulResult = estimate.IsMeaningfulResult;
                total += item.EstimatedSizeBytes;
            }
            catch (Exception ex)
            {
                // Any exception, including a cancellation thrown inside EstimateAsync, leaves the
                // item at 0 bytes with the failed status. The failure is logged with the item's
                // name, and the scan moves on to the next item.
                item.EstimatedSizeBytes = 0;
                item.EstimatedSizeText = "扫描失败";
                item.ScanStatus = ScanStatus.Failed;
                item.IsMeaningfulResult = false;
                _log.Warn($"扫描项目失败 {item.Name}: {ex.Message}");
            }
        }

        token.ThrowIfCancellationRequested();
        return total;
    }

    /// <summary>
    /// The body runs through Task.Run with the token, so a token that is already cancelled ends the
    /// task before the switch runs. The second argument to BuildSizeResult decides between Empty
    /// and Completed. Keys that pass true, such as UserTemp, RecycleBin and CrashDump, therefore
    /// report Completed with the no-cleanable-data text when nothing is found, never Empty. Keys
    /// not listed fall to the last arm and report Empty.
    /// </summary>
    private Task<ScanEstimateResult> EstimateAsync(CleanItem item, CancellationToken token) => Task.Run(() =>
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The folder paths are resolved again on every call, so each item sees the current user's
        // special folders. MemoryDump checks that MEMORY.DMP exists but sums every .dmp file found
        // anywhere below the Windows folder.
        return item.Key switch
        {
            "UserTemp" => BuildSizeResult(ScanFolder(Path.GetTempPath(), token), true),
            "WindowsTemp" => BuildSizeResult(ScanFolder(Path.Combine(windows, "Temp"), token), Directory.Exists(Path.Combine(windows, "Temp"))),
            "RecycleBin" => BuildSizeResult(EstimateRecycleBin(), true),
            "ThumbnailCache" => BuildSizeResult(EstimateKnownFiles(new[] { Path.Combine(localAppData, "Microsoft", "Windows", "Explorer") }, "thumbcache"), Directory.Exists(Path.Combine(localAppData, "Microsoft", "Windows", "Explorer"))),
            "CrashDump" => BuildSizeResult(EstimateKnownFiles(new[] { localAppData, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER") }, ".dmp"), true),
            "WindowsLogsTemp" => BuildSizeResult(EstimateKnownFiles(new[] { Path.Combine(windows, "Logs") }, ".log"), true),
            "DirectXCache" => BuildSizeResult(EstimateFolderSize(Path.Combine(localAppData, "D3DSCache"), token), Directory.Exists(Path.Combine(localAppData, "D3DSCache"))),
            "EdgeCache" => BuildSizeResult(EstimateBrowserCache(localAppData, "Microsoft", "Edge", token), Directory.Exists(Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default"))),
            "ChromeCache" => BuildSizeResult(EstimateBrowserCache(localAppData, "Google", "Chrome", token), Directory.Exists(Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default"))),
            "DeliveryOptimization" => BuildSizeResult(EstimateFolderSize(Path.Combine(windows, "SoftwareDistribution", "DeliveryOptimization"), token), Directory.Exists(Path.Combine(windows, "SoftwareDistribution", "DeliveryOptimization"))),
            "OldWindows" => BuildSizeResult(Directory.Exists(Path.Combine("C:\\", "Windows.old")) ? EstimateFolderSize(Path.Combine("C:\\", "Windows.old"), token) : 0, Directory.Exists(Path.Combine("C:\\", "Windows.old"))),
            "MemoryDump" => BuildSizeResult(EstimateKnownFiles(new[] { windows }, ".dmp"), File.Exists(Path.Combine(windows, "MEMORY.DMP"))),
            "Minidump" => BuildSizeResult(EstimateFolderSize(Path.Combine(windows, "Minidump"), token), Directory.Exists(Path.Combine(windows, "Minidump"))),
            "OldSetupTemp" => BuildSizeResult(EstimateKnownFiles(new[] { Path.Combine(windows, "Panther"), Path.Combine(windows, "Temp") }, ".tmp"), true),
            "BrowserHistoryCookies" => BuildSpecialResult("需进一步分析"),
            "WindowsUpdateCleanup" => BuildSpecialResult("需系统评估"),
            "ChromeHistory" => BuildSizeResult(EstimateKnownFiles(new[] { Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default") }, "History"), File.Exists(Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "History"))),
            "ChromeCookies" => BuildSizeResult(EstimateKnownFiles(new[] { Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default") }, "Cookies"), File.Exists(Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Cookies"))),
            "EdgeHistory" => BuildSizeResult(EstimateKnownFiles(new[] { Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default") }, "History"), File.Exists(Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "History"))),
            "EdgeCookies" => BuildSizeResult(EstimateKnownFiles(new[] { Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default") }, "Cookies"), File.Exists(Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Cookies"))),
            "RecentFiles" => BuildSizeResult(EstimateFolderSize(Path.Combine(appData, "Microsoft", "Windows", "Recent"), token), Directory.Exists(Path.Combine(appData, "Microsoft", "Windows", "Recent"))),
            "WindowsOpenHistory" => BuildSizeResult(EstimateFolderSize(Path.Combine(appData, "Microsoft", "Windows", "Recent"), token), Directory.Exists(Path.Combine(appData, "Microsoft", "Windows", "Recent"))),
            "AppTempLogs" => BuildSizeResult(EstimateKnownFiles(new[] { Path.Combine(localAppData, "Temp") }, ".log"), Directory.Exists(Path.Combine(localAppData, "Temp"))),

            // 微信相关项目（路径可能为空）
            "WeChatChatImages" => BuildTencentResult(TencentCleanPathHelper.GetWeChatPaths("WeChatChatImages", "C"), token),
            "WeChatChatVideos" => BuildTencentResult(TencentCleanPathHelper.GetWeChatPaths("WeChatChatVideos", "C"), token),
            "WeChatReceivedFiles" => BuildTencentResult(TencentCleanPathHelper.GetWeChatPaths("WeChatReceivedFiles", "C"), token),
            "WeChatCacheFiles" => BuildTencentResult(TencentCleanPathHelper.GetWeChatPaths("WeChatCacheFiles", "C"), token),
            "WeChatLogFiles" => BuildTencentResult(TencentCleanPathHelper.GetWeChatPaths("WeChatLogFiles", "C"), token),
            "WeChatMiniProgramCache" => BuildTencentResult(TencentCleanPathHelper.GetWeChatPaths("WeChatMiniProgramCache", "C"), token),
            "WeChatEmojiCache" => BuildTencentResult(TencentCleanPathHelper.GetWeChatPaths("WeChatEmojiCache", "C"), token),

            // QQ相关项目（路径可能为空）
            "QQChatImages" => BuildTencentResult(TencentCleanPathHelper.GetQQPaths("QQChatImages"), token),
            "QQChatVideos" => BuildTencentResult(TencentCleanPathHelper.GetQQPaths("QQChatVideos"), token),
            "QQReceivedFiles" => BuildTencentResult(TencentCleanPathHelper.GetQQPaths("QQReceivedFiles"), token),
            "QQCacheFiles" => BuildTencentResult(TencentCleanPathHelper.GetQQPaths("QQCacheFiles"), token),
            "QQLogFiles" => BuildTencentResult(TencentCleanPathHelper.GetQQPaths("QQLogFiles"), token),
            "QQEmojiCache" => BuildTencentResult(TencentCleanPathHelper.GetQQPaths("QQEmojiCache"), token),

            _ => new ScanEstimateResult(0, ScanStatus.Empty, "未发现", false)
        };
    }, token);

    // 构建扫描结果的统一方法
    private ScanEstimateResult BuildSizeResult(long sizeBytes, bool targetExists)
    {
        // A missing target always gives Empty with 0 bytes, whatever size was measured. An
        // existing target with 0 bytes is Completed but not meaningful. For example, 1536 bytes
        // gives Completed, the text "1.5 KB" and the meaningful flag.
        if (!targetExists)
        {
            return new ScanEstimateResult(0, ScanStatus.Empty, "未发现", false);
        }

        return sizeBytes > 0
            ? new ScanEstimateResult(sizeBytes, ScanStatus.Completed, FormatSize(sizeBytes), true)
            : new ScanEstimateResult(0, ScanStatus.Completed, "无可清理", false);
    }

    /// <summary>
    /// Special results carry 0 bytes yet are flagged meaningful, so the item is shown without
    /// adding anything to the total.
    /// </summary>
    private static ScanEstimateResult BuildSpecialResult(string displayText)
        => new(0, ScanStatus.Completed, displayText, true);

    /// <summary>
    /// The paths are de-duplicated without regard to case and copied into a list, so the sequence
    /// is read only once. The target counts as present if any one path exists as a folder or a
    /// file. An empty list reports Empty.
    /// </summary>
    private ScanEstimateResult BuildTencentResult(IEnumerable<string> paths, CancellationToken token)
    {
        var uniquePaths = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var pathExists = uniquePaths.Any(path => Directory.Exists(path) || File.Exists(path));
        
        var estimatedSize = EstimateTencentPaths(uniquePaths, token);
        return BuildSizeResult(estimatedSize, pathExists);
    }

    /// <summary>
    /// Forwards to EstimateFolderSize unchanged.
    /// </summary>
    private long ScanFolder(string path, CancellationToken token) => EstimateFolderSize(path, token);

    /// <summary>
    /// A missing folder gives 0. A cancelled walk throws OperationCanceledException, so the item
    /// is marked failed rather than empty.
    /// </summary>
    private long EstimateFolderSize(string path, CancellationToken token)
    {
        try
        {
            if (!Directory.Exists(path)) return 0;
            long total = 0;
            foreach (var file in FileSafetyHelper.EnumerateFilesSafe(path))
            {
                // Checking for cancellation on every file lets a walk through a large folder stop
                // promptly.
                token.ThrowIfCancellationRequested();
                try
                {
                    // A file that vanishes or cannot be read between listing and measuring is
                    // skipped, and the rest of the folder is still counted.
                    total += new FileInfo(file).Length;
                }
                catch
                {
                    // 忽略单个文件异常
                }
            }

            return total;
        }
        catch (UnauthorizedAccessException ex)
        {
            _log.Warn(ex.Message);
            return 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn(ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// The suffix test runs on the whole path, so "History" also matches any name ending in
    /// History. Only for a cache pattern does any name containing "cache" match too, so the
    /// Explorer folder's thumbcache_256.db and iconcache_32.db count under "thumbcache" and under
    /// no other pattern. Errors here are dropped without logging.
    /// </summary>
    private long EstimateKnownFiles(IEnumerable<string> roots, string extension)
    {
        long total = 0;
        foreach (var root in roots)
        {
            // A root that is a file passes this check, but EnumerateFilesSafe yields nothing for a
            // file root, so such a root adds 0.
            if (!Directory.Exists(root) && !File.Exists(root)) continue;
            try
            {
                // The walk is recursive. For CrashDump this searches the whole LocalAppData tree
                // for names ending in .dmp.
                foreach (var file in FileSafetyHelper.EnumerateFilesSafe(root))
                {
                    // 直接扩展名匹配，或缓存模式下文件名包含 cache
                    var hasMatchingExtension = file.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                        || (extension.EndsWith("cache", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(file).Contains("cache", StringComparison.OrdinalIgnoreCase));
                    if (hasMatchingExtension)
                    {
                        try
                        {
                            total += new FileInfo(file).Length;
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        return total;
    }

    private long EstimateTencentPaths(IEnumerable<string> paths, CancellationToken token)
    {
        long total = 0;
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // A folder is measured recursively through EstimateFolderSize. A file path adds
                // its own length. A path that is neither adds 0.
                if (Directory.Exists(path))
                {
                    total += EstimateFolderSize(path, token);
                    continue;
                }

                if (File.Exists(path))
                {
                    total += new FileInfo(path).Length;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Warn($"扫描失败 {path}: {ex.Message}");
            }
        }

        return total;
    }

    /// <summary>
    /// Because RecycleBin passes true for its target, this 0 reports Completed with the
    /// no-cleanable-data text.
    /// </summary>
    private long EstimateRecycleBin()
    {
        // 回收站条目不是普通文件，直接枚举统计不可靠且会打开大量无关路径。
        return 0;
    }

    /// <summary>
    /// Only the Cache, Code Cache and GPUCache folders of the Default profile are counted. Any of
    /// them that is missing adds 0.
    /// </summary>
    private long EstimateBrowserCache(string localAppData, string vendor, string browser, CancellationToken token)
    {
        var userData = Path.Combine(localAppData, vendor, browser, "User Data", "Default");
        var cacheDirs = new[] { "Cache", "Code Cache", "GPUCache" };
        long total = 0;
        foreach (var cacheDir in cacheDirs)
        {
            total += EstimateFolderSize(Path.Combine(userData, cacheDir), token);
        }

        return total;
    }

    /// <summary>
    /// The value is divided by 1024 until it drops below 1024 or reaches TB. It is then shown with
    /// up to two decimals, trailing zeros dropped, using the current culture. For example, 1572864
    /// gives "1.5 MB", and 2^50 bytes gives "1024 TB".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{value:0.##} {units[index]}";
    }

    /// <summary>
    /// ScanAsync copies each of these fields onto the CleanItem.
    /// </summary>
    private sealed record ScanEstimateResult(
        long SizeBytes,
        ScanStatus Status,
        string DisplayText,
        bool IsMeaningfulResult);
}
