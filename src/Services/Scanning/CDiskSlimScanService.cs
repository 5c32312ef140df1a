/*
 * Runs the C-drive slimming scan by calling several child scan services one after another and
 * merging what they return into a single CleanScanResult. The system-clean and privacy scans
 * always run. The large-file, chat-app and downloads scans are added only when the context asks to
 * include user files. Each child gets its own context from BuildChildContext and shares the
 * caller's progress reporter and cancellation token. The merged result keeps every child group,
 * while its totals count each target once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CPanCleaner.Models;

namespace CPanCleaner.Services.Scanning;

/// <summary>
/// C盘瘦身页面的统一扫描服务。
/// 这里只编排各个子模块的扫描服务，本身不实现扫描逻辑，
/// 保证系统清理、浏览器痕迹清理、大文件专清、聊天软件清理、下载与安装包
/// 五个模块全部走各自的规则。
/// </summary>
public sealed class CDiskSlimScanService : ICleanScanService
{
    /// <summary>
    /// The child services are listed in the order they are scanned; only the first two run when
    /// user files are excluded.
    /// </summary>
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

        // Each entry pairs the name shown in progress messages with a deferred call, so no child
        // scan starts until the loop reaches it.
        var moduleScans = new List<(string Name, Func<Task<CleanScanResult>> Run)>
        {
            ("系统清理", () => _systemCleanScanService.ScanAsync(BuildChildContext(context, "SystemClean"), progress, cancellationToken)),
            ("浏览器与隐私缓存", () => _privacyCleanScanService.ScanAsync(BuildChildContext(context, "PrivacyClean"), progress, cancellationToken))
        };

        if (context.IncludeUserFiles)
        {
            moduleScans.Add(("大文件专清", () => _largeFileScanService.ScanAsync(BuildChildContext(context, "LargeFiles"), progress, cancellationToken)));
            moduleScans.Add(("聊天软件清理", () => _chatAppScanService.ScanAsync(BuildChildContext(context, "ChatClean"), progress, cancellationToken)));
            moduleScans.Add(("下载与安装包", () => _downloadsInstallPackageScanService.ScanAsync(BuildChildContext(context, "DownloadsClean"), progress, cancellationToken)));
        }

        var modules = new List<CleanScanResult>();
        var index = 0;
        // Modules run one at a time, not in parallel. Nothing here catches exceptions, so a child
        // that throws ends the whole scan.
        foreach (var module in moduleScans)
        {
            // The token is checked before each module, so a cancel that arrives between modules
            // stops the scan before the next child starts.
            cancellationToken.ThrowIfCancellationRequested();

            // Percent is the share of modules already finished. With five modules, the third
            // reports 40 before it runs and 60 after. Children get the same reporter, so their own
            // reports can interleave with these.
            progress.Report(new ScanProgressInfo
            {
                Percent = (double)index * 100 / moduleScans.Count,
                CurrentMessage = "正在扫描 " + module.Name + "...",
                CurrentPath = module.Name
            });

            var result = await module.Run();
            modules.Add(result);

            progress.Report(new ScanProgressInfo
            {
                Percent = (double)(index + 1) * 100 / moduleScans.Count,
                CurrentMessage = module.Name + " 扫描完成",
                CurrentPath = module.Name
            });

            index++;
        }

        // Groups are kept exactly as returned, so an item found by two modules still appears in
        // both groups. Deduplicating by TargetIdentity, ignoring case, keeps it from being counted
        // twice in the total size and item count.
        var mergedGroups = modules.SelectMany(module => module.Groups).ToList();
        var mergedItems = mergedGroups
            .SelectMany(group => group.Items)
            .DistinctBy(item => item.TargetIdentity, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Overall success requires every module to succeed. Warnings are concatenated in module
        // order. ErrorMessage joins the non-blank messages of failed modules with a full-width
        // semicolon and is empty when none failed.
        return new CleanScanResult
        {
            ModuleName = context.ModuleName,
            TotalSizeBytes = mergedItems.Sum(item => item.SizeBytes),
            TotalItemCount = mergedItems.Count,
            Groups = mergedGroups,
            Warnings = modules.SelectMany(item => item.Warnings).ToList(),
            ScanStartedAt = startedAt,
            ScanFinishedAt = DateTime.Now,
            Success = modules.All(item => item.Success),
            ErrorMessage = string.Join("；", modules.Where(item => !item.Success && !string.IsNullOrWhiteSpace(item.ErrorMessage)).Select(item => item.ErrorMessage))
        };
    }

    /// <summary>
    /// 给每个子模块构造独立的扫描上下文，保留白名单、忽略规则、
    /// 磁盘判断等全部外层上下文，只把 ModuleName 换成 CDiskSlim 的各子模块名，
    /// 这样子模块里按 ModuleName 区分的扩展规则仍然有效。
    /// </summary>
    private static CleanScanContext BuildChildContext(CleanScanContext parent, string moduleName)
    {
        // Only the properties listed here are carried over to the child; any other property of the
        // parent context is not copied.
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
