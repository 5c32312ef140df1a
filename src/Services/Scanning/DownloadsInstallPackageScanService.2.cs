using CPanCleaner.Models;
using System.IO;
using System.Text.RegularExpressions;

namespace CPanCleaner.Services.Scanning;

/// <summary>
/// Scans Downloads fully and Desktop and Documents for packages only. Only temporary leftovers in
/// Downloads are ever preselected.
/// </summary>
public sealed class DownloadsInstallPackageScanService : CleanScanServiceBase
{
    /// <summary>
    /// Matched as substrings of the file name. Any hit turns the item into a privacy reminder that
    /// is never preselected.
    /// </summary>
    private static readonly string[] SensitiveKeywords = { "身份证", "合同", "发票", "工资", "密码", "账号", "银行卡", "简历" };
    private static readonly string[] InstallerKeywords = { "setup", "install", "installer", "update", "driver" };
    private static readonly Regex VersionRegex = new(@"\d+(\.\d+){1,3}", RegexOptions.Compiled);

    public DownloadsInstallPackageScanService(LogService log) : base(log)
    {
    }

    protected override async Task<IReadOnlyList<CleanFileGroup>> ExecuteScanAsync(
        CleanScanContext context,
        IProgress<ScanProgressInfo> progress,
        CancellationToken cancellationToken)
    {
        return await Task.Run<IReadOnlyList<CleanFileGroup>>(() =>
        {
            var warnings = new List<string>();
            var items = new List<CleanFileItem>();
            // Downloads is built from the context profile path, while Desktop and Documents come
            // from the running user's shell folders.
            var downloadsPath = Path.Combine(context.CurrentUserProfilePath, "Downloads");
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            items.AddRange(ScanDownloadFiles(downloadsPath, "Downloads", true, progress, context, warnings, cancellationToken));
            items.AddRange(ScanDownloadFiles(desktopPath, "Desktop", false, progress, context, warnings, cancellationToken, true));
            items.AddRange(ScanDownloadFiles(documentsPath, "Documents", false, progress, context, warnings, cancellationToken, true));

            // Largest first, then duplicates by path are collapsed and the list is capped at 200,
            // so only the 200 largest unique files survive before grouping. Groups are then
            // ordered by total size.
            return items
                .OrderByDescending(item => item.SizeBytes)
                .GroupBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(200)
                .GroupBy(item => NormalizeCategory(item.FileType, item.IsPrivacyRelated))
                .Select(group => CreateGroup(
                    groupName: group.Key,
                    category: "下载与安装包",
                    description: group.Key,
                    riskLevel: group.Any(x => x.IsPrivacyRelated) ? CleanRiskLevel.隐私敏感 : CleanRiskLevel.中风险,
                    suggestAction: ResolveSuggestAction(group.Key),
                    items: group.OrderByDescending(item => item.SizeBytes)))
                .OrderByDescending(group => group.TotalSizeBytes)
                .ToList();
        }, cancellationToken).ConfigureAwait(false);
    }

    private IEnumerable<CleanFileItem> ScanDownloadFiles(
        string root,
        string sourceApp,
        bool allowTempAutoSelect,
        IProgress<ScanProgressInfo> progress,
        CleanScanContext context,
        List<string> warnings,
        CancellationToken cancellationToken,
        bool desktopOnlyPackages = false)
    {
        // Missing or linked roots yield nothing, and no warning is produced for them.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root) || FileSafetyHelper.IsReparsePoint(root))
        {
            return Enumerable.Empty<CleanFileItem>();
        }

        return ScanPaths(new[] { root }, context, progress, file =>
        {
            var type = ClassifyFileType(file);
            if (desktopOnlyPackages)
            {
                // Desktop and Documents show installers, archives and images only. Temporary
                // downloads and unknown types are hidden there.
                return type is "安装包" or "压缩包" or "镜像";
            }

            return type != string.Empty;
        }, file => BuildItem(file, sourceApp, allowTempAutoSelect, desktopOnlyPackages), warnings, cancellationToken);
    }

    /// <summary>
    /// forceManual is the desktopOnlyPackages flag. Together with allowTempAutoSelect it keeps
    /// anything outside Downloads from auto-cleaning.
    /// </summary>
    private CleanFileItem? BuildItem(FileInfo file, string sourceApp, bool allowTempAutoSelect, bool forceManual)
    {
        var type = ClassifyFileType(file);
        var isPrivacy = SensitiveKeywords.Any(keyword => file.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        var tempCandidate = type == "临时下载";
        var installerCandidate = type == "安装包";
        var archiveCandidate = type == "压缩包";
        var imageCandidate = type == "镜像";
        var likelyOldInstaller = installerCandidate && (InstallerKeywords.Any(keyword => file.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)) || VersionRegex.IsMatch(file.Name));

        // Privacy takes precedence over type, so a sensitive temp file is marked for checking, not
        // cleaning.
        var suggestAction = isPrivacy ? CleanSuggestAction.建议检查 :
            tempCandidate ? CleanSuggestAction.建议清理 :
            archiveCandidate || imageCandidate ? CleanSuggestAction.建议迁移 :
            CleanSuggestAction.建议检查;

        var riskMessage = isPrivacy
            ? "检测到隐私关键词，建议人工确认。"
            : tempCandidate
                ? "临时下载残留，可优先清理。"
                : likelyOldInstaller
                    ? "疑似旧版本安装包，建议人工检查后处理。"
                    : sourceApp switch
                    {
                        "Desktop" => "桌面中的安装包或压缩包只展示，不默认清理。",
                        "Documents" => "文档目录中的安装包或压缩包只展示，不默认清理。",
                        _ => installerCandidate ? "安装包默认不勾选，建议人工检查。" :
                             archiveCandidate ? "压缩包默认不勾选，建议迁移。" :
                             imageCandidate ? "镜像文件默认不勾选，建议迁移。" :
                             "建议人工确认后处理。"
                    };

        // Auto-clean requires all four conditions, and needConfirm is always its inverse.
        var canAutoClean = allowTempAutoSelect && tempCandidate && !isPrivacy && !forceManual;
        var needConfirm = !canAutoClean;

        return new CleanFileItem
        {
            Name = file.Name,
            FullPath = file.FullName,
            DisplayPath = BuildDisplayPath(file.FullName),
            FileType = isPrivacy ? "隐私提醒" : type,
            SizeBytes = file.Length,
            HasScannedSize = true,
            ScanStatus = ScanStatus.Completed,
            ScanDisplayText = DiskScannerService.FormatSize(file.Length),
            LastModifiedTime = file.LastWriteTime,
            RiskLevel = isPrivacy ? CleanRiskLevel.隐私敏感 : tempCandidate ? CleanRiskLevel.低风险 : CleanRiskLevel.中风险,
            RiskMessage = riskMessage,
            SuggestAction = suggestAction,
            CanAutoClean = canAutoClean,
            NeedConfirm = needConfirm,
            IsPrivacyRelated = isPrivacy,
            IsSystemProtected = false,
            SourceApp = sourceApp,
            IsSelected = canAutoClean
        };
    }

    /// <summary>
    /// The extension is lowercased first, so ".ZIP" counts as an archive. Unknown extensions return
    /// an empty string, which the Downloads filter rejects.
    /// </summary>
    private static string ClassifyFileType(FileInfo file)
    {
        var extension = file.Extension.ToLowerInvariant();
        return extension switch
        {
            ".exe" or ".msi" or ".msix" or ".appx" => "安装包",
            ".zip" or ".rar" or ".tar" or ".7z" or ".gz" => "压缩包",
            ".iso" or ".img" => "镜像",
            ".tmp" or ".crdownload" or ".download" => "临时下载",
            _ => string.Empty
        };
    }

    private static string NormalizeCategory(string fileType, bool isPrivacyRelated)
    {
        if (isPrivacyRelated)
        {
            return "隐私提醒";
        }

        return fileType switch
        {
            "安装包" => "安装包",
            "压缩包" => "压缩包",
            "镜像" => "镜像",
            "临时下载" => "临时下载",
            _ => "其他"
        };
    }

    /// <summary>
    /// The keys must match the category strings produced by NormalizeCategory, and any unknown key
    /// falls back to check.
    /// </summary>
    private static CleanSuggestAction ResolveSuggestAction(string category)
    {
        return category switch
        {
            "临时下载" => CleanSuggestAction.建议清理,
            "安装包" => CleanSuggestAction.建议检查,
            "压缩包" => CleanSuggestAction.建议迁移,
            "镜像" => CleanSuggestAction.建议迁移,
            "隐私提醒" => CleanSuggestAction.建议检查,
            _ => CleanSuggestAction.建议检查
        };
    }
}
