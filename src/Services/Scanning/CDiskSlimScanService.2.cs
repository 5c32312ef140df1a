using CPanCleaner.Models;

namespace CPanCleaner.Services.Scanning;

/// <summary>
/// C盘极简清理聚合扫描服务，只负责组合高影响模块。
/// </summary>
public sealed class CDiskSlimScanService : ICleanScanService
{
    private readonly ICleanScanService _systemCleanScanService;
    private readonly ICleanScanService _privacyCleanScanService;
    private readonly ICleanScanService _largeFileScanService;
    private readonly ICleanScanService _chatAppScanService;
    private readonly ICleanScanService _downloadsInstallPackageScanService;

    public CDiskSlimScanService(
        ICleanScanService systemCleanScanService,
        ICleanScanService privacyCleanScanService,
        ICleanScanService largeFileScanService,
        ICleanScanService chatAppScanService,
        ICleanScanService downloadsInstallPackageScanService)
    {
        _systemCleanScanService = systemCleanScanService;
        _privacyCleanScanService = privacyCleanScanService;
        _largeFileScanService = largeFileScanService;
        _chatAppScanService = chatAppScanService;
        _downloadsInstallPackageScanService = downloadsInstallPackageScanService;
    }

    public async Task<CleanScanResult> ScanAsync(
        CleanScanContext context,
        IProgress<ScanProgressInfo> progress,
        CancellationToken cancellationToken)
    {
        var startedAt = DateTime.Now;
        // Each entry is a deferred call, so a child scan only starts when the loop reaches it. The
        // modules therefore run one after another, never in parallel.
        var moduleScans = new List<(string ModuleName, Func<Task<CleanScanResult>> Run)>
        {
            ("系统清理", () => _systemCleanScanService.ScanAsync(BuildChildContext(context, "SystemClean"), progress, cancellationToken)),
            ("浏览器与隐私缓存", () => _privacyCleanScanService.ScanAsync(BuildChildContext(context, "PrivacyClean"), progress, cancellationToken))
        };

        // The large-file, chat and download modules touch user data, so they are queued only when
        // user files are included.
        if (context.IncludeUserFiles)
        {
            moduleScans.Add(("大文件专清", () => _largeFileScanService.ScanAsync(BuildChildContext(context, "LargeFiles"), progress, cancellationToken)));
            moduleScans.Add(("聊天软件清理", () => _chatAppScanService.ScanAsync(BuildChildContext(context, "ChatClean"), progress, cancellationToken)));
            moduleScans.Add(("下载与安装包", () => _downloadsInstallPackageScanService.ScanAsync(BuildChildContext(context, "DownloadsClean"), progress, cancellationToken)));
        }

        var modules = new List<CleanScanResult>();
        for (var index = 0; index < moduleScans.Count; index++)
        {
            // Cancellation is checked before each module starts. A module that has already begun
            // is stopped only through its own token.
            cancellationToken.ThrowIfCancellationRequested();
            var module = moduleScans[index];
            // Progress is split evenly by module count, not by work done. With five modules, the
            // third one reports 40 before it runs and 60 after.
            progress.Report(new ScanProgressInfo
            {
                Percent = index * 100d / moduleScans.Count,
                CurrentMessage = $"正在扫描 {module.ModuleName}...",
                CurrentPath = module.ModuleName
            });

            // Children get the same progress sink, so their own reports interleave with these
            // module-level percentages.
            modules.Add(await module.Run());

            progress.Report(new ScanProgressInfo
            {
                Percent = (index + 1) * 100d / moduleScans.Count,
                CurrentMessage = $"{module.ModuleName} 扫描完成",
                CurrentPath = module.ModuleName
            });
        }

        // One failed module marks the whole result unsuccessful. Its groups and totals are still
        // merged, and only non-blank error texts are joined.
        return new CleanScanResult
        {
            ModuleName = context.ModuleName,
            TotalSizeBytes = modules.Sum(item => item.TotalSizeBytes),
            TotalItemCount = modules.Sum(item => item.TotalItemCount),
            Groups = modules.SelectMany(item => item.Groups).ToList(),
            Warnings = modules.SelectMany(item => item.Warnings).ToList(),
            ScanStartedAt = startedAt,
            ScanFinishedAt = DateTime.Now,
            Success = modules.All(item => item.Success),
            ErrorMessage = string.Join("；", modules.Where(item => !item.Success && !string.IsNullOrWhiteSpace(item.ErrorMessage))
                .Select(item => item.ErrorMessage))
        };
    }

    /// <summary>
    /// Each child gets its own module name but shares every scan option. ExcludedPaths is passed by
    /// reference, not duplicated.
    /// </summary>
    private static CleanScanContext BuildChildContext(CleanScanContext parent, string moduleName)
    {
        return new CleanScanContext
        {
            ModuleName = moduleName,
            DriveLetter = parent.DriveLetter,
            IncludeRiskItems = parent.IncludeRiskItems,
            IncludeUserFiles = parent.IncludeUserFiles,
            MinFileAgeHours = parent.MinFileAgeHours,
            CurrentUserProfilePath = parent.CurrentUserProfilePath,
            ExcludedPaths = parent.ExcludedPaths
        };
    }
}
