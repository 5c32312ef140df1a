/*
 * Finds large files and folders on the scanned drive and groups them by category for display.
 * ExecuteScanAsync walks a fixed list of user and system roots on a worker thread and pulls lazily
 * from ScanLargeFilesUnderRoot, which yields big files first and then big top-level subfolders
 * from ScanLargeDirectories. It then appends oversized Program Files folders and the page,
 * hibernation and swap files. After that it drops duplicate paths, keeps the 200 largest entries
 * and groups them by NormalizeCategory. A shared warnings list collects the failures caught around
 * each path, so that entry is skipped rather than ending the scan.
 */
using CPanCleaner.Models;

namespace CPanCleaner.Services.Scanning;

/// <summary>
/// C盘大文件分析与定位扫描服务。
/// 
/// 1. 本服务只生成扫描结果，不删除、不移动、不修改任何用户文件，也不修改注册表。
/// 2. 本服务不会读取文件正文，只读取路径、名称、大小、最后修改时间和分类信息。
/// </summary>
public sealed class LargeFileScanService : CleanScanServiceBase
{
    /// <summary>
    /// 100 MiB, that is 104,857,600 bytes; a file must be at least this size to be reported.
    /// </summary>
    private const long MinLargeFileBytes = 100L * 1024 * 1024;
    /// <summary>
    /// 500 MiB, that is 524,288,000 bytes; a folder's estimated total must reach this size to be
    /// reported.
    /// </summary>
    private const long MinLargeDirectoryBytes = 500L * 1024 * 1024;
    /// <summary>
    /// The cap applies after duplicate paths are removed and counts every category together.
    /// </summary>
    private const int MaxResultCount = 200;

    public LargeFileScanService(LogService log)
        : base(log)
    {
    }

    protected override async Task<IReadOnlyList<CleanFileGroup>> ExecuteScanAsync(CleanScanContext context, IProgress<ScanProgressInfo> progress, CancellationToken cancellationToken)
    {
        // The scan itself is synchronous enumeration, so it runs on the thread pool. The token
        // given to Task.Run stops the work from starting if cancellation is already requested. The
        // ThrowIfCancellationRequested calls inside end a running scan with
        // OperationCanceledException.
        return await Task.Run<IReadOnlyList<CleanFileGroup>>(() =>
        {
            var warnings = new List<string>();
            var items = new List<CleanFileItem>();
            // For a drive letter "C" this gives "C:\", the base for the drive-relative roots
            // below.
            var drive = context.DriveLetter + ":\\";
            // Environment.GetFolderPath returns an empty string for a folder that does not exist,
            // and ScanLargeFilesUnderRoot skips blank roots, so such entries simply yield nothing.
            string[] roots =
            [
                Path.Combine(drive, "Users"),
                Path.Combine(drive, "Users", "Public"),
                KnownFolderMigrationService.GetCurrentPath("Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Path.Combine(drive, "ProgramData"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "Download")
            ];

            foreach (var root in roots)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // FoundItems is the count before this root is scanned, so the first report is
                // always 0.
                progress.Report(new ScanProgressInfo { CurrentPath = root, CurrentMessage = "正在扫描 " + root, FoundItems = items.Count });
                foreach (var item in ScanLargeFilesUnderRoot(root, context, warnings, cancellationToken))
                {
                    items.Add(item);
                    // The break only leaves the current root's loop. Once 400 items are held, each
                    // later root still adds its first item before the check stops it.
                    if (items.Count >= 400)
                    {
                        break;
                    }
                }
            }

            // These two sources are appended after the per-root loop, so the 400 check does not
            // limit them.
            items.AddRange(ScanProgramFilesTopLevel(warnings, cancellationToken));
            items.AddRange(ScanProtectedSystemFiles(warnings));

            // Sorting by size before grouping by FullPath (case-insensitive) makes First keep the
            // largest entry for a path. Overlapping roots such as Users and Users\Public yield the
            // same paths twice, and so can both Program Files folders in a 32-bit process.
            // Take(200) caps the total across all categories, so it runs before the category
            // grouping. Group risk is High when any item is system-protected, and directory
            // and Program Files items are flagged that way.
            return items
                .OrderByDescending(item => item.SizeBytes)
                .GroupBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(MaxResultCount)
                .ToList()
                .GroupBy(item => NormalizeCategory(item.FileType))
                .Select(group => CreateGroup(
                    group.Key,
                    "大文件专清",
                    group.Key,
                    riskLevel: group.Any(item => item.IsSystemProtected) ? CleanRiskLevel.High : group.Any(item => item.TypeIs("软件目录")) ? CleanRiskLevel.High : group.Any(item => item.RiskLevel == CleanRiskLevel.Medium) ? CleanRiskLevel.High : CleanRiskLevel.Medium,
                    suggestAction: group.Any(item => item.TypeIs("软件目录")) ? CleanSuggestAction.建议迁移 : group.Any(item => item.IsSystemProtected) ? CleanSuggestAction.不建议删除 : group.Any(item => item.SuggestAction == CleanSuggestAction.建议检查) ? CleanSuggestAction.建议检查 : CleanSuggestAction.建议迁移,
                    items: group.OrderByDescending(item => item.SizeBytes)))
                .OrderByDescending(group => group.TotalSizeBytes)
                .ToList();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Because this is an iterator, none of these checks run until the caller starts enumerating.
    /// Files are yielded before any directory items for the same root.
    /// </summary>
    internal IEnumerable<CleanFileItem> ScanLargeFilesUnderRoot(string root, CleanScanContext context, List<string> warnings, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(root) || !OnScanDrive(root, context) || !Directory.Exists(root))
        {
            yield break;
        }

        // If any part of the root's path is flagged by HasReparsePointInPath, the whole root is
        // skipped, including its subfolders.
        if (FileSafetyHelper.HasReparsePointInPath(root))
        {
            yield break;
        }

        foreach (var file in FileSafetyHelper.EnumerateFilesSafe(root))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Files under System32, WinSxS or Installer are dropped here before any FileInfo is
            // created for them.
            if (IsProtectedRoot(file))
            {
                continue;
            }

            FileInfo info;
            // The FileInfo constructor can throw for a malformed path; the path is recorded in
            // warnings and scanning moves on.
            try { info = new FileInfo(file); } catch (Exception ex) { warnings.Add(file + ": " + ex.Message); continue; }
            // Exists is checked because a file can disappear between enumeration and this point.
            if (info.Exists && info.Length >= MinLargeFileBytes)
            {
                yield return BuildLargeFileItem(info);
            }
        }

        foreach (var directoryItem in ScanLargeDirectories(root, warnings, cancellationToken))
        {
            yield return directoryItem;
        }
    }

    /// <summary>
    /// Only the root's immediate subfolders are candidates. Each one is sized with
    /// EstimateDirectorySize and reported only if it reaches 500 MiB. A failure to list the root
    /// ends this iterator after one warning.
    /// </summary>
    private IEnumerable<CleanFileItem> ScanLargeDirectories(string root, List<string> warnings, CancellationToken cancellationToken)
    {
        IEnumerable<string> directories;
        try { directories = Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly); }
        catch (Exception ex) { warnings.Add(root + ": " + ex.Message); yield break; }

        foreach (var directory in directories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reparse-point folders and folders under the protected Windows paths are not sized at
            // all, so they add no time and no warnings.
            if (FileSafetyHelper.IsReparsePoint(directory) || IsProtectedRoot(directory))
            {
                continue;
            }

            long size;
            try { size = EstimateDirectorySize(directory, warnings, cancellationToken); }
            catch (Exception ex) { warnings.Add(directory + ": " + ex.Message); continue; }

            if (size < MinLargeDirectoryBytes)
            {
                continue;
            }

            DirectoryInfo info;
            try { info = new DirectoryInfo(directory); } catch (Exception ex) { warnings.Add(directory + ": " + ex.Message); continue; }
            yield return BuildDirectoryItem(info, size);
        }
    }

    /// <summary>
    /// Sizes each top-level program folder under both Program Files locations. Roots that are blank
    /// or missing are skipped, unlike ScanLargeDirectories, and no protected-path filter is applied
    /// here.
    /// </summary>
    private IEnumerable<CleanFileItem> ScanProgramFilesTopLevel(List<string> warnings, CancellationToken cancellationToken)
    {
        string[] roots =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        ];

        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                continue;
            }

            IEnumerable<string> directories;
            try { directories = Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly); }
            catch (Exception ex) { warnings.Add(root + ": " + ex.Message); continue; }

            foreach (var directory in directories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (FileSafetyHelper.IsReparsePoint(directory))
                {
                    continue;
                }

                long size;
                try
                {
                    // The whole program folder is summed, nested subfolders included. A file that
                    // cannot be read adds a warning and counts as 0 bytes.
                    size = EstimateDirectorySize(directory, warnings, cancellationToken);
                }
                catch (Exception ex) { warnings.Add(directory + ": " + ex.Message); continue; }

                if (size < MinLargeDirectoryBytes)
                {
                    continue;
                }

                // This DirectoryInfo is not wrapped in try/catch, unlike the one in
                // ScanLargeDirectories.
                var info = new DirectoryInfo(directory);
                yield return new CleanFileItem
                {
                    Name = info.Name,
                    FullPath = info.FullName,
                    DisplayPath = BuildDisplayPath(info.FullName),
                    FileType = "软件目录",
                    SizeBytes = size,
                    HasScannedSize = true,
                    ScanStatus = Models.ScanStatus.Completed,
                    ScanDisplayText = DiskScannerService.FormatSize(size),
                    LastModifiedTime = info.LastWriteTime,
                    RiskLevel = CleanRiskLevel.Medium,
                    RiskMessage = "Program Files 目录建议卸载或迁移，不直接删除。",
                    SuggestAction = CleanSuggestAction.建议迁移,
                    CanAutoClean = false,
                    NeedConfirm = true,
                    IsPrivacyRelated = false,
                    IsSystemProtected = true,
                    SourceApp = "Windows",
                    IsSelected = false
                };
            }
        }
    }

    /// <summary>
    /// Builds its list eagerly, and no size threshold applies, so any of the three files that
    /// exists is reported. A failure on one path is recorded and the loop continues with the next
    /// path.
    /// </summary>
    private IEnumerable<CleanFileItem> ScanProtectedSystemFiles(List<string> warnings)
    {
        var results = new List<CleanFileItem>();
        foreach (var path in new[] { @"C:\pagefile.sys", @"C:\hiberfil.sys", @"C:\swapfile.sys" })
        {
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                var info = new FileInfo(path);
                results.Add(new CleanFileItem
                {
                    Name = info.Name,
                    FullPath = info.FullName,
                    DisplayPath = BuildDisplayPath(info.FullName),
                    FileType = "系统保护文件",
                    SizeBytes = info.Length,
                    HasScannedSize = true,
                    ScanStatus = Models.ScanStatus.Completed,
                    ScanDisplayText = DiskScannerService.FormatSize(info.Length),
                    LastModifiedTime = info.LastWriteTime,
                    RiskLevel = CleanRiskLevel.High,
                    RiskMessage = "系统保护文件，不允许直接删除，建议通过系统设置处理。",
                    SuggestAction = CleanSuggestAction.不建议删除,
                    CanAutoClean = false,
                    NeedConfirm = true,
                    IsPrivacyRelated = false,
                    IsSystemProtected = true,
                    SourceApp = "Windows",
                    IsSelected = false
                });
            }
            catch (Exception ex)
            {
                warnings.Add(path + ": " + ex.Message);
            }
        }

        return results;
    }

    private static CleanFileItem BuildLargeFileItem(FileInfo file)
    {
        var type = ClassifyFileType(file.Extension);
        // All of these are substring tests anywhere in the full path, so a folder named Temp at
        // any depth counts as temporary.
        var inDownload = file.FullName.Contains("\\Downloads\\", StringComparison.OrdinalIgnoreCase);
        var inDesktop = file.FullName.Contains("\\Desktop\\", StringComparison.OrdinalIgnoreCase);
        var inDocuments = file.FullName.Contains("\\Documents\\", StringComparison.OrdinalIgnoreCase);
        var inTemp = file.FullName.Contains("\\Temp\\", StringComparison.OrdinalIgnoreCase) || file.FullName.Contains("\\SoftwareDistribution\\Download", StringComparison.OrdinalIgnoreCase);
        // Any path containing \Users\ counts as a user file, even when it is also temporary.
        var inUserFiles = inDownload || inDesktop || inDocuments || file.FullName.Contains("\\Users\\", StringComparison.OrdinalIgnoreCase);
        // The message checks download, then desktop or documents, then user files, then temp. For
        // C:\Users\a\AppData\Local\Temp\x.zip this selects the user-file message, while RiskLevel
        // and SuggestAction below test inTemp first.
        var risk = inDownload ? "下载目录文件默认不勾选，建议人工检查。" : inDesktop || inDocuments ? "桌面或文档目录文件只扫描展示，不默认清理。" : inUserFiles ? "用户文件默认不勾选，删除前需二次确认。" : inTemp ? "临时目录中的大文件可按需处理。" : "仅分析占用空间，请确认用途后再处理。";

        // Tracing C:\Users\a\AppData\Local\Temp\x.zip: inTemp is true, so risk is Medium, the
        // action is 建议清理 and CanAutoClean is true. For C:\Users\a\Downloads\b.iso, inTemp is false
        // and inUserFiles is true, so risk is High, the action is 建议检查 and SourceApp is Downloads.
        return new CleanFileItem
        {
            Name = file.Name,
            FullPath = file.FullName,
            DisplayPath = BuildDisplayPath(file.FullName),
            FileType = type,
            SizeBytes = file.Length,
            HasScannedSize = true,
            ScanStatus = Models.ScanStatus.Completed,
            ScanDisplayText = DiskScannerService.FormatSize(file.Length),
            LastModifiedTime = file.LastWriteTime,
            RiskLevel = inTemp ? CleanRiskLevel.Medium : inUserFiles ? CleanRiskLevel.High : CleanRiskLevel.Medium,
            RiskMessage = risk,
            SuggestAction = inTemp ? CleanSuggestAction.建议清理 : inUserFiles ? CleanSuggestAction.建议检查 : CleanSuggestAction.建议迁移,
            CanAutoClean = inTemp,
            NeedConfirm = !inTemp,
            IsPrivacyRelated = false,
            IsSystemProtected = false,
            SourceApp = inDownload ? "Downloads" : "Windows",
            IsSelected = false
        };
    }

    /// <summary>
    /// Folders found under scan roots are marked system-protected with High risk and the type 其他,
    /// so they group with the other non-media items and can never be auto-cleaned.
    /// </summary>
    private static CleanFileItem BuildDirectoryItem(DirectoryInfo info, long size)
    {
        return new CleanFileItem
        {
            Name = info.Name,
            FullPath = info.FullName,
            DisplayPath = BuildDisplayPath(info.FullName),
            FileType = "其他",
            SizeBytes = size,
            HasScannedSize = true,
            ScanStatus = Models.ScanStatus.Completed,
            ScanDisplayText = DiskScannerService.FormatSize(size),
            LastModifiedTime = info.LastWriteTime,
            RiskLevel = CleanRiskLevel.High,
            RiskMessage = "目录仅用于查看占用和定位。请选择具体文件处理。",
            SuggestAction = CleanSuggestAction.不建议删除,
            CanAutoClean = false,
            NeedConfirm = true,
            IsPrivacyRelated = false,
            IsSystemProtected = true,
            SourceApp = "Windows",
            IsSelected = false
        };
    }

    private static string ClassifyFileType(string extension)
    {
        // FileInfo.Extension includes the leading dot and is empty when there is none, which falls
        // to 其他. Lower-casing makes ".MP4" and ".mp4" match the same way.
        return extension.ToLowerInvariant() switch
        {
            ".mp4" or ".mkv" or ".mov" or ".avi" or ".wmv" => "视频",
            ".pdf" or ".ppt" or ".doc" or ".xls" or ".docx" or ".xlsx" or ".pptx" => "文档",
            ".png" or ".jpg" or ".gif" or ".jpeg" or ".webp" => "图片",
            ".zip" or ".rar" or ".tar" or ".7z" or ".gz" => "压缩包",
            ".msi" or ".exe" => "安装包",
            ".iso" or ".img" => "镜像",
            ".vdi" or ".vmdk" or ".qcow2" => "其他",
            ".log" => "其他",
            _ => "其他"
        };
    }

    private static string NormalizeCategory(string fileType)
    {
        // The types 软件目录 and 系统保护文件 both fall to 其他, so Program Files folders and the system files
        // share that group with directory items and unclassified files.
        return fileType switch
        {
            "视频" => "视频",
            "文档" => "文档",
            "图片" => "图片",
            "压缩包" => "压缩包",
            "安装包" => "安装包",
            "镜像" => "镜像",
            _ => "其他"
        };
    }

    /// <summary>
    /// The three prefixes are fixed to drive C. The comparison runs on the normalized form of the
    /// path.
    /// </summary>
    private static bool IsProtectedRoot(string path)
    {
        var normalized = FileSafetyHelper.NormalizePath(path);
        return FileSafetyHelper.IsWithin(normalized, @"C:\Windows\System32")
            || FileSafetyHelper.IsWithin(normalized, @"C:\Windows\WinSxS")
            || FileSafetyHelper.IsWithin(normalized, @"C:\Windows\Installer");
    }
}

internal static class LargeFileItemExtensions
{
    /// <summary>
    /// This is a case-insensitive comparison, and a null FileType compares unequal to any non-null
    /// value.
    /// </summary>
    public static bool TypeIs(this CleanFileItem item, string value)
    {
        return string.Equals(item.FileType, value, StringComparison.OrdinalIgnoreCase);
    }
}
