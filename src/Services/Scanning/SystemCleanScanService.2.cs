using System.IO;
using CPanCleaner.Models;

namespace CPanCleaner.Services.Scanning;

/// <summary>
/// Builds the system-cleanup groups for the system drive. Each group is scanned on the thread pool,
/// and problems go into a shared warnings list instead of aborting the scan.
/// </summary>
public sealed class SystemCleanScanService : CleanScanServiceBase
{
    private static readonly CleanSuggestAction SuggestClean = CleanSuggestAction.建议清理;
    private static readonly CleanSuggestAction SuggestCheck = CleanSuggestAction.建议检查;
    private static readonly CleanSuggestAction CautiousHandle = CleanSuggestAction.谨慎处理;

    public SystemCleanScanService(LogService log)
        : base(log)
    {
    }

    protected override async Task<IReadOnlyList<CleanFileGroup>> ExecuteScanAsync(
        CleanScanContext context,
        IProgress<ScanProgressInfo> progress,
        CancellationToken cancellationToken)
    {
        // Collects per-path failures from every group. A missing or locked folder adds a warning
        // and the remaining groups keep scanning.
        var warnings = new List<string>();
        var groups = new List<CleanFileGroup>();
        var windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        progress.Report(new ScanProgressInfo { CurrentMessage = "正在扫描系统清理项目..." });

        // Groups run one after another, so progress messages and the shared warnings list are
        // never touched by two groups at once.
        groups.Add(await ScanDirectoryGroupAsync("当前用户 Temp", "系统清理", [Path.GetTempPath()], "临时文件", CleanRiskLevel.Safe,
            "临时缓存文件，可安全清理。", SuggestClean, true, false, progress, context, warnings, cancellationToken));

        groups.Add(await ScanDirectoryGroupAsync("Windows Temp", "系统清理", [Path.Combine(windowsPath, "Temp")], "系统缓存",
            CleanRiskLevel.Safe, "Windows 临时文件，可安全清理。", SuggestClean, true, false, progress, context, warnings, cancellationToken));

        groups.Add(await ScanRecycleBinAsync(progress, warnings, cancellationToken));

        groups.Add(await ScanDirectoryGroupAsync("Windows Update 缓存", "系统清理",
            [Path.Combine(windowsPath, "SoftwareDistribution", "Download")], "更新缓存", CleanRiskLevel.Low,
            "下载的 Windows 更新缓存，后续组件清理应通过 DISM 官方方式执行。", SuggestCheck, false, false, progress, context, warnings, cancellationToken));

        groups.Add(await ScanDirectoryGroupAsync("Delivery Optimization 缓存", "系统清理",
            [Path.Combine(windowsPath, "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache")],
            "更新缓存", CleanRiskLevel.Low,
            "Windows 下载优化缓存，可按需处理。", SuggestCheck, false, false, progress, context, warnings, cancellationToken));

        // Windows Temp is scanned a second time here, limited to .log/.etl/.txt. Those files can
        // therefore also show up in the "Windows Temp" group.
        groups.Add(await ScanDirectoryGroupAsync("Windows 日志", "系统清理",
            [
                Path.Combine(windowsPath, "Logs"),
                Path.Combine(windowsPath, "Panther"),
                Path.Combine(windowsPath, "Temp")
            ],
            "日志文件",
            CleanRiskLevel.Low,
            "普通系统日志文件，可按建议处理。",
            SuggestClean,
            true,
            false,
            progress,
            context,
            warnings,
            cancellationToken,
            static file => file.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase)
                           || file.Extension.Equals(".etl", StringComparison.OrdinalIgnoreCase)
                           || file.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)));

        groups.Add(await ScanDirectoryGroupAsync("DirectX Shader Cache", "系统清理", GetShaderCachePaths(localAppData), "着色器缓存",
            CleanRiskLevel.Safe, "显卡着色器缓存，可安全清理。", SuggestClean, true, false, progress, context, warnings, cancellationToken));

        groups.Add(await ScanDirectoryGroupAsync("Microsoft Store 缓存", "系统清理", GetMicrosoftStoreCachePaths(localAppData), "应用商店缓存",
            CleanRiskLevel.Safe, "Microsoft Store 和商店应用产生的可重建缓存。", SuggestClean, true, false, progress, context, warnings, cancellationToken));

        groups.Add(await ScanDirectoryGroupAsync("WinINet 网页缓存", "系统清理",
            [Path.Combine(localAppData, "Microsoft", "Windows", "INetCache")], "网页缓存", CleanRiskLevel.Safe,
            "Windows 组件和旧式浏览控件产生的网页缓存。", SuggestClean, true, false, progress, context, warnings, cancellationToken));

        groups.Add(await ScanDirectoryGroupAsync("Windows 错误报告", "系统清理", GetWerPaths(localAppData, programData), "错误报告",
            CleanRiskLevel.Low, "应用和系统崩溃后的错误报告，可按需清理。", SuggestClean, true, false, progress, context, warnings, cancellationToken));

        groups.Add(await ScanDirectoryGroupAsync("缩略图缓存", "系统清理", [Path.Combine(localAppData, "Microsoft", "Windows", "Explorer")],
            "缩略图缓存", CleanRiskLevel.Safe, "资源管理器缩略图缓存，可安全清理。", SuggestClean, true, false, progress, context, warnings, cancellationToken,
            static file => Path.GetFileName(file.FullName).StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase)
                           && file.Extension.Equals(".db", StringComparison.OrdinalIgnoreCase)));

        // MEMORY.DMP is a single file rather than a folder, so it goes through the file-based scan
        // instead of a directory walk.
        groups.Add(await ScanDumpGroupAsync("Dump 文件", "系统清理", [Path.Combine(windowsPath, "MEMORY.DMP")], "转储文件",
            CleanRiskLevel.Low, "系统崩溃后的内存转储，可按需处理。", SuggestClean, true, progress, context, warnings, cancellationToken));

        // Minidumps and the groups below are not preselected and need confirmation (needConfirm
        // true), unlike the routine caches above.
        groups.Add(await ScanDirectoryGroupAsync("Minidump", "系统清理", [Path.Combine(windowsPath, "Minidump")], "转储文件",
            CleanRiskLevel.Medium, "小型故障转储，建议人工确认后处理。", CautiousHandle, false, true, progress, context, warnings, cancellationToken,
            static file => file.Extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase)));

        groups.Add(await ScanDirectoryGroupAsync("Defender 扫描历史", "系统清理", [Path.Combine(programData, "Microsoft", "Windows Defender", "Scans", "History", "Service")], "安全扫描历史",
            CleanRiskLevel.Low, "仅清理 Defender 历史记录，不影响防护能力；可能需要管理员权限。", SuggestCheck, false, true, progress, context, warnings, cancellationToken));

        groups.Add(await ScanDirectoryGroupAsync("常见应用缓存", "系统清理", GetCommonAppCachePaths(localAppData, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
            "应用缓存", CleanRiskLevel.Low, "常见应用生成的可重建缓存，清理后应用可能需要重新下载或重新生成缓存。", SuggestClean, true, false, progress, context, warnings, cancellationToken));

        // The path is hard-coded to drive C rather than derived from the Windows folder, so it is
        // looked up only on C.
        groups.Add(await ScanDirectoryGroupAsync("Windows.old", "系统清理", [@"C:\Windows.old"], "旧系统文件", CleanRiskLevel.High,
            "删除 Windows.old 后将无法回退旧版 Windows。", CautiousHandle, false, true, progress, context, warnings, cancellationToken));

        // Empty groups are dropped. The exception is recycle-bin placeholders marked "需系统评估",
        // which stay so the user still sees an entry whose size could not be measured.
        return groups.Where(group => group.Items.Count > 0 || group.ScanDisplayText == "需系统评估").ToList();
    }

    private async Task<CleanFileGroup> ScanDirectoryGroupAsync(
        string groupName,
        string category,
        IEnumerable<string> paths,
        string fileType,
        CleanRiskLevel riskLevel,
        string riskMessage,
        CleanSuggestAction suggestAction,
        bool defaultSelected,
        bool needConfirm,
        IProgress<ScanProgressInfo> progress,
        CleanScanContext context,
        List<string> warnings,
        CancellationToken cancellationToken,
        Func<FileInfo, bool>? extraFilter = null)
    {
        // Runs on the thread pool so the synchronous directory walk does not block the caller. If
        // the token is already cancelled, the work never starts.
        return await Task.Run(() =>
        {
            // Blank paths (an unresolved special folder yields an empty string) are removed.
            // Duplicates are removed case-insensitively because Windows paths ignore case.
            var roots = paths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var items = ScanPaths(
                roots,
                context,
                progress,
                file => !IsProtectedWindowsPath(file.FullName) && (extraFilter?.Invoke(file) ?? true),
                file => CreateItem(file.Name, file.FullName, fileType, file.Length, file.LastWriteTime, riskLevel, riskMessage,
                    suggestAction, defaultSelected, needConfirm, acceptsOriginalPath: false, affectsLoginState: false, fileSource: "Windows"),
                warnings,
                cancellationToken);

            var group = CreateGroup(groupName, category, string.Join("; ", roots), riskLevel, suggestAction, items);
            if (group.Items.Count == 0)
            {
                group.ScanStatus = ScanStatus.Empty;
                group.ScanDisplayText = "无可清理";
            }
            else
            {
                // With several roots, only the first one becomes the primary and display path. The
                // full list survives only in the joined string passed to CreateGroup.
                group.PrimaryPath = roots.FirstOrDefault() ?? group.PrimaryPath;
                group.DisplayPath = BuildDisplayPath(group.PrimaryPath);
            }

            return group;
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CleanFileGroup> ScanDumpGroupAsync(
        string groupName,
        string category,
        IEnumerable<string> filePaths,
        string fileType,
        CleanRiskLevel riskLevel,
        string riskMessage,
        CleanSuggestAction suggestAction,
        bool defaultSelected,
        IProgress<ScanProgressInfo> progress,
        CleanScanContext context,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            var items = new List<CleanFileItem>();
            // Unlike the directory scan, duplicates are not removed here, so a repeated path would
            // produce a repeated item.
            var files = filePaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();

            foreach (var filePath in files)
            {
                // Cancellation is checked per file, so a long list can stop between files.
                cancellationToken.ThrowIfCancellationRequested();
                progress.Report(new ScanProgressInfo
                {
                    CurrentPath = filePath,
                    CurrentMessage = $"正在扫描 {groupName}",
                    FoundItems = items.Count
                });

                try
                {
                    if (!File.Exists(filePath))
                    {
                        continue;
                    }

                    var file = new FileInfo(filePath);
                    // Files modified more recently than MinFileAgeHours are skipped. For example,
                    // with 24 and a dump written 5 hours ago, 5 < 24, so it is left out.
                    if ((DateTime.Now - file.LastWriteTime).TotalHours < context.MinFileAgeHours)
                    {
                        continue;
                    }

                    items.Add(CreateItem(file.Name, file.FullName, fileType, file.Length, file.LastWriteTime, riskLevel, riskMessage,
                        suggestAction, defaultSelected, needConfirm: false, acceptsOriginalPath: false, affectsLoginState: false, fileSource: "Windows"));
                }
                catch (Exception ex)
                {
                    warnings.Add($"{filePath}: {ex.Message}");
                }
            }

            var group = CreateGroup(groupName, category, string.Join("; ", files), riskLevel, suggestAction, items);
            if (group.Items.Count == 0)
            {
                group.ScanStatus = ScanStatus.Empty;
                group.ScanDisplayText = "无可清理";
            }

            return group;
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CleanFileGroup> ScanRecycleBinAsync(IProgress<ScanProgressInfo> progress, List<string> warnings, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            progress.Report(new ScanProgressInfo { CurrentMessage = "正在评估回收站占用..." });
            try
            {
                // The recycle bin is measured as one item covering its whole folder, not as
                // individual files.
                var recycleRoot = Path.Combine(@"C:\", "$Recycle.Bin");
                if (!Directory.Exists(recycleRoot))
                {
                    var empty = CreateGroup("回收站", "系统清理", recycleRoot, CleanRiskLevel.Safe, SuggestClean, []);
                    empty.ScanStatus = ScanStatus.Empty;
                    empty.ScanDisplayText = "无可清理";
                    return empty;
                }

                var size = EstimateDirectorySize(recycleRoot, warnings, cancellationToken);
                // A size of zero or less is treated as unmeasured rather than empty. The bin
                // usually needs elevated access to read, so a placeholder is shown instead of
                // hiding the group.
                if (size <= 0)
                {
                    return CreateSystemEstimateGroup("回收站", recycleRoot, CleanRiskLevel.Safe, SuggestCheck, "需系统评估");
                }

                var item = CreateItem("回收站内容", recycleRoot, "系统缓存", size, Directory.GetLastWriteTime(recycleRoot),
                    CleanRiskLevel.Safe, "已删除但仍占用空间的内容。", SuggestClean, true, false, false, false, "Windows");
                return CreateGroup("回收站", "系统清理", recycleRoot, CleanRiskLevel.Safe, SuggestClean, [item]);
            }
            catch (Exception ex)
            {
                warnings.Add($"回收站: {ex.Message}");
                // On failure the display path is a label, not a filesystem path, because the real
                // location could not be evaluated.
                return CreateSystemEstimateGroup("回收站", "系统回收站", CleanRiskLevel.Safe, SuggestCheck, "需系统评估");
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    private static IEnumerable<string> GetShaderCachePaths(string localAppData)
    {
        return
        [
            Path.Combine(localAppData, "D3DSCache"),
            Path.Combine(localAppData, "NVIDIA", "DXCache"),
            Path.Combine(localAppData, "NVIDIA", "GLCache"),
            Path.Combine(localAppData, "AMD", "DxCache"),
            Path.Combine(localAppData, "AMD", "GLCache")
        ];
    }

    private static IEnumerable<string> GetMicrosoftStoreCachePaths(string localAppData)
    {
        return
        [
            Path.Combine(localAppData, "Packages", "Microsoft.WindowsStore_8wekyb3d8bbwe", "LocalCache"),
            Path.Combine(localAppData, "Packages", "Microsoft.WindowsStore_8wekyb3d8bbwe", "TempState"),
            Path.Combine(localAppData, "Packages", "Microsoft.StorePurchaseApp_8wekyb3d8bbwe", "LocalCache"),
            Path.Combine(localAppData, "Packages", "Microsoft.StorePurchaseApp_8wekyb3d8bbwe", "TempState")
        ];
    }

    private static IEnumerable<string> GetWerPaths(string localAppData, string programData)
    {
        return
        [
            Path.Combine(localAppData, "Microsoft", "Windows", "WER"),
            Path.Combine(programData, "Microsoft", "Windows", "WER")
        ];
    }

    private static IEnumerable<string> GetCommonAppCachePaths(string localAppData, string appData)
    {
        return
        [
            Path.Combine(appData, "Code", "Cache"),
            Path.Combine(appData, "Code", "Code Cache"),
            Path.Combine(appData, "Code", "CachedData"),
            Path.Combine(appData, "Code", "GPUCache"),
            Path.Combine(appData, "Cursor", "Cache"),
            Path.Combine(appData, "Cursor", "Code Cache"),
            Path.Combine(appData, "Cursor", "CachedData"),
            Path.Combine(appData, "Cursor", "GPUCache"),
            Path.Combine(localAppData, "Microsoft", "Teams", "Cache"),
            Path.Combine(localAppData, "Microsoft", "Teams", "Code Cache"),
            Path.Combine(localAppData, "Microsoft", "Teams", "GPUCache"),
            Path.Combine(appData, "Microsoft", "Teams", "Cache"),
            Path.Combine(appData, "Microsoft", "Teams", "Code Cache"),
            Path.Combine(appData, "Microsoft", "Teams", "GPUCache"),
            Path.Combine(localAppData, "NuGet", "v3-cache"),
            Path.Combine(localAppData, "NuGet", "Cache"),
            Path.Combine(localAppData, "pip", "Cache"),
            Path.Combine(localAppData, "npm-cache"),
            Path.Combine(appData, "npm-cache"),
            Path.Combine(localAppData, "Yarn", "Cache")
        ];
    }

    /// <summary>
    /// Builds a placeholder group with one zero-size, unselected item that needs confirmation.
    /// HasScannedSize false marks the size as unknown rather than zero.
    /// </summary>
    private CleanFileGroup CreateSystemEstimateGroup(string name, string displayPath, CleanRiskLevel riskLevel, CleanSuggestAction suggestAction, string displayText)
    {
        var item = CreateItem(name, displayPath, "系统清理", 0, default, riskLevel, "需要系统进一步评估。", suggestAction, false, true, false, false, "Windows");
        item.ScanDisplayText = displayText;
        var group = CreateGroup(name, "系统清理", displayPath, riskLevel, suggestAction, [item], includeInDelete: true);
        group.ScanDisplayText = displayText;
        group.HasScannedSize = false;
        return group;
    }

    /// <summary>
    /// Paths are normalised before the containment checks so that differences in form between the
    /// same location still match.
    /// </summary>
    private static bool IsProtectedWindowsPath(string path)
    {
        var normalized = FileSafetyHelper.NormalizePath(path);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return FileSafetyHelper.IsWithin(normalized, Path.Combine(windows, "System32"))
               || FileSafetyHelper.IsWithin(normalized, Path.Combine(windows, "WinSxS"))
               || FileSafetyHelper.IsWithin(normalized, Path.Combine(windows, "Installer"));
    }
}
