/*
 * Finds installer, archive, disk image and temporary download files under the Downloads, Desktop
 * and Documents folders and turns them into risk-rated, grouped cleanup entries. ExecuteScanAsync
 * runs three recursive ScanDownloadFiles passes on a worker thread. Each pass uses
 * ClassifyFileType as the file filter and BuildItem as the item factory for ScanPaths. The
 * combined items are deduplicated, capped and grouped by NormalizeCategory, and
 * ResolveSuggestAction gives each group its action. Only Downloads can preselect files; Desktop
 * and Documents accept only package types and always need confirmation.
 */
using CPanCleaner.Models;

namespace CPanCleaner.Services.Scanning;

public sealed class DownloadsInstallPackageScanService : CleanScanServiceBase
{
    /// <summary>
    /// A file whose name contains any of these, case-insensitively, is privacy-related. That
    /// overrides its category with 隐私提醒, forces High risk and a manual check, and blocks
    /// auto-clean.
    /// </summary>
    private static readonly string[] SensitiveKeywords = ["身份证", "合同", "发票", "工资", "密码", "账号", "银行卡", "简历"];
    private static readonly string[] InstallerKeywords = ["setup", "install", "installer", "update", "driver"];
    /// <summary>
    /// Unanchored, so it matches two to four dot-separated digit runs anywhere in the name, e.g.
    /// "app-2.1.exe" matches "2.1". "app2.exe" does not match, because "exe" is not digits.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VersionRegex = new(@"\d+(\.\d+){1,3}", System.Text.RegularExpressions.RegexOptions.Compiled);

    public DownloadsInstallPackageScanService(LogService log) : base(log)
    {
    }

    protected override async Task<IReadOnlyList<CleanFileGroup>> ExecuteScanAsync(CleanScanContext context, IProgress<ScanProgressInfo>? progress, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            var warnings = new List<string>();
            var items = new List<CleanFileItem>();

            // Downloads is resolved through KnownFolderMigrationService because
            // Environment.SpecialFolder has no Downloads entry.
            var downloadsPath = KnownFolderMigrationService.GetCurrentPath("Downloads");
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // Only Downloads passes allowTempAutoSelect true. Desktop and Documents pass
            // desktopOnlyPackages, so temp downloads there are skipped and nothing is preselected.
            items.AddRange(ScanDownloadFiles(downloadsPath, "Downloads", true, progress, context, warnings, cancellationToken));
            items.AddRange(ScanDownloadFiles(desktopPath, "Desktop", false, progress, context, warnings, cancellationToken, true));
            items.AddRange(ScanDownloadFiles(documentsPath, "Documents", false, progress, context, warnings, cancellationToken, true));

            // Sorting by size before deduplication and Take(200) keeps the 200 largest distinct
            // files across all roots. Duplicates can appear when the roots overlap, since each
            // scan is recursive.
            var sorted = items.OrderByDescending(item => item.SizeBytes).ToList();
            return sorted
                .GroupBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(200)
                .GroupBy(item => NormalizeCategory(item.FileType, item.IsPrivacyRelated))
                .Select(group =>
                {
                    var category = group.Key;
                    // Only the 隐私提醒 group can hold privacy-related items, so only that group
                    // becomes High.
                    var riskLevel = group.Any(item => item.IsPrivacyRelated) ? CleanRiskLevel.High : CleanRiskLevel.Medium;
                    // The group action comes from the category alone and can differ from the
                    // action on individual items.
                    var suggestAction = ResolveSuggestAction(category);
                    return CreateGroup(category, "下载与安装包", category, riskLevel, suggestAction, group.OrderByDescending(item => item.SizeBytes), true);
                })
                .OrderByDescending(group => group.TotalSizeBytes)
                .ToList();
        }, cancellationToken).ConfigureAwait(false);
    }

    internal IEnumerable<CleanFileItem> ScanDownloadFiles(string root, string sourceApp, bool allowTempAutoSelect, IProgress<ScanProgressInfo>? progress, CleanScanContext context, List<string> warnings, CancellationToken cancellationToken, bool desktopOnlyPackages = false)
    {
        // A missing, blank or reparse-point root returns no items and adds no warning.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root) || FileSafetyHelper.IsReparsePoint(root))
        {
            return Enumerable.Empty<CleanFileItem>();
        }

        return ScanPaths(
            new[] { root },
            context,
            progress,
            file =>
            {
                var fileType = ClassifyFileType(file);
                if (desktopOnlyPackages)
                {
                    // Outside Downloads, 临时下载 files are filtered out here.
                    return fileType is "安装包" or "压缩包" or "镜像";
                }

                // In Downloads every recognized extension passes, including 临时下载; unrecognized
                // ones return empty and are dropped.
                return !string.IsNullOrWhiteSpace(fileType);
            },
            file => BuildItem(file, sourceApp, allowTempAutoSelect, desktopOnlyPackages),
            warnings,
            cancellationToken,
            recursive: true);
    }

    /// <summary>
    /// forceManual receives desktopOnlyPackages, so Desktop and Documents items can never
    /// auto-clean.
    /// </summary>
    private CleanFileItem BuildItem(FileInfo file, string sourceApp, bool allowTempAutoSelect, bool forceManual)
    {
        var category = ClassifyFileType(file);
        var sensitive = SensitiveKeywords.Any(keyword => file.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        var isTemp = category == "临时下载";
        var isInstaller = category == "安装包";
        var isArchive = category == "压缩包";
        var isImage = category == "镜像";
        // Any installer whose name contains one of InstallerKeywords or a version number counts as
        // versioned, e.g. "setup.exe" via "setup".
        var isVersioned = isInstaller && (InstallerKeywords.Any(keyword => file.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)) || VersionRegex.IsMatch(file.Name));
        // A sensitive name outranks every category. Installers and anything else fall through to
        // 建议检查.
        var suggestAction = sensitive ? CleanSuggestAction.建议检查 : isTemp ? CleanSuggestAction.建议清理 : isArchive ? CleanSuggestAction.建议迁移 : isImage ? CleanSuggestAction.建议迁移 : CleanSuggestAction.建议检查;
        // Message precedence is sensitive, then temp, then versioned installer, then source
        // folder, then category. So a versioned installer on the Desktop gets the old-version
        // message rather than the Desktop one.
        var message = sensitive
            ? "检测到隐私关键词，建议人工确认。"
            : isTemp
                ? "临时下载残留，可优先清理。"
                : isVersioned
                    ? "疑似旧版本安装包，建议人工检查后处理。"
                    : sourceApp switch
                    {
                        "Desktop" => "桌面中的安装包或压缩包只展示，不默认清理。",
                        "Documents" => "文档目录中的安装包或压缩包只展示，不默认清理。",
                        _ when isInstaller => "安装包默认不勾选，建议人工检查。",
                        _ when isArchive => "压缩包默认不勾选，建议迁移。",
                        _ when isImage => "镜像文件默认不勾选，建议迁移。",
                        _ => "建议人工确认后处理。"
                    };
        // E.g. "x.crdownload" in Downloads with no sensitive keyword is auto-clean, preselected,
        // Low risk and needs no confirmation. Add a sensitive keyword to its name and it stays
        // manual with High risk.
        var canAutoClean = allowTempAutoSelect && isTemp && !sensitive && !forceManual;

        return new CleanFileItem
        {
            Name = file.Name,
            FullPath = file.FullName,
            DisplayPath = BuildDisplayPath(file.FullName),
            FileType = sensitive ? "隐私提醒" : category,
            SizeBytes = file.Length,
            HasScannedSize = true,
            ScanStatus = ScanStatus.Completed,
            ScanDisplayText = DiskScannerService.FormatSize(file.Length),
            LastModifiedTime = file.LastWriteTime,
            RiskLevel = sensitive ? CleanRiskLevel.High : isTemp ? CleanRiskLevel.Low : CleanRiskLevel.Medium,
            RiskMessage = message,
            SuggestAction = suggestAction,
            CanAutoClean = canAutoClean,
            NeedConfirm = !canAutoClean,
            IsPrivacyRelated = sensitive,
            IsSystemProtected = false,
            SourceApp = sourceApp,
            IsSelected = canAutoClean
        };
    }

    private static string ClassifyFileType(FileInfo file)
    {
        // The extension is lowercased, so ".ZIP" matches. Only the last extension counts, so
        // "a.tar.gz" is classified by ".gz".
        return file.Extension.ToLowerInvariant() switch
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
        // The privacy flag outranks the file type, so every privacy item lands in one group.
        if (isPrivacyRelated)
        {
            return "隐私提醒";
        }

        // "其他" is reached only for types the scan filter already rejects.
        return fileType switch
        {
            "安装包" => "安装包",
            "压缩包" => "压缩包",
            "镜像" => "镜像",
            "临时下载" => "临时下载",
            _ => "其他"
        };
    }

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
