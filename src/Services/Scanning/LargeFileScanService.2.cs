using System.IO;
using CPanCleaner.Models;
using CPanCleaner.Services;

namespace CPanCleaner.Services.Scanning;

public sealed class LargeFileScanService : CleanScanServiceBase
{
    private const long MinLargeFileBytes = 100L * 1024 * 1024;
    private const long MinLargeDirectoryBytes = 500L * 1024 * 1024;
    private const int MaxResultCount = 200;

    public LargeFileScanService(LogService log) : base(log)
    {
    }

    /// <summary>
    /// The whole scan runs on a pool thread, so the caller's thread stays free. If the token is
    /// already cancelled before the work starts, the returned task ends as cancelled.
    /// </summary>
    protected override async Task<IReadOnlyList<CleanFileGroup>> ExecuteScanAsync(CleanScanContext context, IProgress<ScanProgressInfo> progress, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            var warnings = new List<string>();
            var items = new List<CleanFileItem>();
            var driveRoot = context.DriveLetter + ":\\";
            var userProfile = context.CurrentUserProfilePath;

            // Several of these roots overlap: Users contains Public, Downloads, Desktop and
            // Documents. The same file can therefore be found more than once. The final query
            // removes these duplicates by path.
            foreach (var root in new[]
            {
                Path.Combine(driveRoot, "Users"),
                Path.Combine(driveRoot, "Users", "Public"),
                Path.Combine(userProfile, "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Path.Combine(driveRoot, "ProgramData"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "Download")
            })
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress.Report(new ScanProgressInfo
                {
                    CurrentPath = root,
                    CurrentMessage = $"正在扫描 {root}",
                    FoundItems = items.Count
                });
                foreach (var item in ScanLargeFilesUnderRoot(root, context, warnings, cancellationToken))
                {
                    items.Add(item);
                    // The 400 cap only ends the current root. Each later root still runs, adds its
                    // first hit, and then stops. The total can therefore go a little past 400.
                    if (items.Count >= 400)
                    {
                        break;
                    }
                }
            }

            // Program Files folders and the page, hibernation and swap files are added after the
            // cap. They are not limited by it, only by MaxResultCount below.
            items.AddRange(ScanProgramFilesTopLevel(warnings, cancellationToken));
            items.AddRange(ScanProtectedSystemFiles(warnings));

            // Sorting by size before grouping by path means First() keeps the largest copy of each
            // duplicate. Paths are compared ignoring case, as Windows does. Take(200) then keeps
            // the 200 largest unique paths, and only then are they sorted into categories.
            return items
                .OrderByDescending(item => item.SizeBytes)
                .GroupBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(MaxResultCount)
                .ToList()
                .GroupBy(item => NormalizeCategory(item.FileType))
                .Select(group => CreateGroup(group.Key, "大文件专清", group.Key, group.Any(item => item.IsSystemProtected)
                    ? CleanRiskLevel.High
                    : group.Any(item => item.TypeIs("软件目录"))
                        ? CleanRiskLevel.Medium
                        : group.Any(item => item.RiskLevel == CleanRiskLevel.Medium)
                            ? CleanRiskLevel.Medium
                            : CleanRiskLevel.Low,
                    group.Any(item => item.TypeIs("软件目录"))
                        ? CleanSuggestAction.建议迁移
                        : group.Any(item => item.IsSystemProtected)
                            ? CleanSuggestAction.不建议删除
                            : group.Any(item => item.SuggestAction == CleanSuggestAction.建议检查)
                                ? CleanSuggestAction.建议检查
                                : CleanSuggestAction.建议迁移,
                    group.OrderByDescending(item => item.SizeBytes),
                    selected: true))
                .OrderByDescending(group => group.TotalSizeBytes)
                .ToList();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This is a lazy iterator: nothing runs until it is enumerated. It yields large files first,
    /// then large immediate subfolders of the same root.
    /// </summary>
    private IEnumerable<CleanFileItem> ScanLargeFilesUnderRoot(string root, CleanScanContext context, List<string> warnings, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            yield break;
        }

        // A root that is a reparse point is skipped, so a junction or symlink is never followed
        // into another tree.
        if (FileSafetyHelper.IsReparsePoint(root))
        {
            yield break;
        }

        foreach (var filePath in FileSafetyHelper.EnumerateFilesSafe(root))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Files under System32, WinSxS or Installer are never reported. This holds even when a
            // scanned root contains them.
            if (IsProtectedRoot(filePath))
            {
                continue;
            }

            FileInfo info;
            try
            {
                info = new FileInfo(filePath);
            }
            catch (Exception ex)
            {
                warnings.Add($"{filePath}: {ex.Message}");
                continue;
            }

            // The file may have been deleted since it was listed. Files under 100 MiB (104,857,600
            // bytes) are ignored.
            if (!info.Exists || info.Length < MinLargeFileBytes)
            {
                continue;
            }

            yield return BuildLargeFileItem(info);
        }

        foreach (var item in ScanLargeDirectories(root, warnings, cancellationToken))
        {
            yield return item;
        }
    }

    /// <summary>
    /// Only the immediate children of root are checked. Each child's size comes from
    /// EstimateDirectorySize, and those of 500 MiB (524,288,000 bytes) or more are reported.
    /// </summary>
    private IEnumerable<CleanFileItem> ScanLargeDirectories(
        string root,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        IEnumerable<string> directories;
        try
        {
            directories = Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex)
        {
            warnings.Add($"{root}: {ex.Message}");
            yield break;
        }

        foreach (var directory in directories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Linked and protected folders are skipped. This happens before sizing, so no time is
            // spent measuring them.
            if (FileSafetyHelper.IsReparsePoint(directory) || IsProtectedRoot(directory))
            {
                continue;
            }

            long estimatedSize;
            try
            {
                estimatedSize = EstimateDirectorySize(directory, warnings, cancellationToken);
            }
            catch (Exception ex)
            {
                warnings.Add($"{directory}: {ex.Message}");
                continue;
            }

            if (estimatedSize < MinLargeDirectoryBytes)
            {
                continue;
            }

            DirectoryInfo info;
            try
            {
                info = new DirectoryInfo(directory);
            }
            catch (Exception ex)
            {
                warnings.Add($"{directory}: {ex.Message}");
                continue;
            }

            yield return BuildDirectoryItem(info, estimatedSize);
        }
    }

    /// <summary>
    /// Each installed-software folder is sized from its top-level files only. Files in subfolders
    /// are not counted, so a folder holding mostly nested content can fall below the 500 MiB
    /// threshold.
    /// </summary>
    private IEnumerable<CleanFileItem> ScanProgramFilesTopLevel(List<string> warnings, CancellationToken cancellationToken)
    {
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        })
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                continue;
            }

            IEnumerable<string> directories;
            try
            {
                directories = Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                warnings.Add($"{root}: {ex.Message}");
                continue;
            }

            foreach (var directory in directories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (FileSafetyHelper.IsReparsePoint(directory))
                {
                    continue;
                }

                long estimatedSize;
                try
                {
                    estimatedSize = Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
                        .Select(file =>
                        {
                            try
                            {
                                return new FileInfo(file).Length;
                            }
                            catch
                            {
                                // A file that cannot be read counts as 0 bytes. This keeps one
                                // locked file from discarding the whole folder's total.
                                return 0L;
                            }
                        }).Sum();
                }
                catch (Exception ex)
                {
                    warnings.Add($"{directory}: {ex.Message}");
                    continue;
                }

                if (estimatedSize < MinLargeDirectoryBytes)
                {
                    continue;
                }

                var info = new DirectoryInfo(directory);
                yield return new CleanFileItem
                {
                    Name = info.Name,
                    FullPath = info.FullName,
                    DisplayPath = BuildDisplayPath(info.FullName),
                    FileType = "软件目录",
                    SizeBytes = estimatedSize,
                    HasScannedSize = true,
                    ScanStatus = ScanStatus.Completed,
                    ScanDisplayText = DiskScannerService.FormatSize(estimatedSize),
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
    /// The three paths are fixed on drive C. They do not depend on context.DriveLetter.
    /// </summary>
    private IEnumerable<CleanFileItem> ScanProtectedSystemFiles(List<string> warnings)
    {
        var protectedFiles = new List<CleanFileItem>();
        foreach (var path in new[]
        {
            @"C:\pagefile.sys",
            @"C:\hiberfil.sys",
            @"C:\swapfile.sys"
        })
        {
            try
            {
                // File.Exists returns false rather than throwing when access is denied. A file
                // that is present but hidden from this process is therefore silently absent.
                // Errors from FileInfo are reported as warnings.
                if (File.Exists(path))
                {
                    var info = new FileInfo(path);
                    protectedFiles.Add(new CleanFileItem
                    {
                        Name = info.Name,
                        FullPath = info.FullName,
                        DisplayPath = BuildDisplayPath(info.FullName),
                        FileType = "系统保护文件",
                        SizeBytes = info.Length,
                        HasScannedSize = true,
                        ScanStatus = ScanStatus.Completed,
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
            }
            catch (Exception ex)
            {
                warnings.Add($"{path}: {ex.Message}");
            }
        }

        return protectedFiles;
    }

    private static CleanFileItem BuildLargeFileItem(FileInfo file)
    {
        var type = ClassifyFileType(file.Extension);
        // These matches need a backslash on both sides, so they only hit paths below a folder with
        // that name. A file directly inside Downloads matches, because its name follows the
        // separator.
        var inDownloads = file.FullName.Contains(@"\Downloads\", StringComparison.OrdinalIgnoreCase);
        var inDesktop = file.FullName.Contains(@"\Desktop\", StringComparison.OrdinalIgnoreCase);
        var inDocuments = file.FullName.Contains(@"\Documents\", StringComparison.OrdinalIgnoreCase);
        var inTemp = file.FullName.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase) || file.FullName.Contains(@"\SoftwareDistribution\Download", StringComparison.OrdinalIgnoreCase);
        // Any path under Users counts as a user file, so every Users hit is at least Medium unless
        // it is also a temp path.
        var isUserFile = inDownloads || inDesktop || inDocuments || file.FullName.Contains(@"\Users\", StringComparison.OrdinalIgnoreCase);

        return new CleanFileItem
        {
            Name = file.Name,
            FullPath = file.FullName,
            DisplayPath = BuildDisplayPath(file.FullName),
            FileType = type,
            SizeBytes = file.Length,
            HasScannedSize = true,
            ScanStatus = ScanStatus.Completed,
            ScanDisplayText = DiskScannerService.FormatSize(file.Length),
            LastModifiedTime = file.LastWriteTime,
            RiskLevel = inTemp ? CleanRiskLevel.Low : (isUserFile ? CleanRiskLevel.Medium : CleanRiskLevel.Low),
            RiskMessage = inDownloads
                ? "下载目录文件默认不勾选，建议人工检查。"
                : inDesktop || inDocuments
                    ? "桌面或文档目录文件只扫描展示，不默认清理。"
                    : isUserFile
                        ? "用户文件默认不勾选，删除前需二次确认。"
                        : inTemp
                            ? "临时目录中的大文件可按需处理。"
                            : "仅分析占用空间，请确认用途后再处理。",
            SuggestAction = inTemp ? CleanSuggestAction.建议清理 : (isUserFile ? CleanSuggestAction.建议检查 : CleanSuggestAction.建议迁移),
            CanAutoClean = inTemp,
            NeedConfirm = !inTemp,
            IsPrivacyRelated = false,
            IsSystemProtected = false,
            SourceApp = inDownloads ? "Downloads" : "Windows",
            IsSelected = false
        };
    }

    private static CleanFileItem BuildDirectoryItem(DirectoryInfo info, long size)
    {
        var inDesktop = info.FullName.Contains(@"\Desktop\", StringComparison.OrdinalIgnoreCase);
        var inDocuments = info.FullName.Contains(@"\Documents\", StringComparison.OrdinalIgnoreCase);
        var inDownloads = info.FullName.Contains(@"\Downloads\", StringComparison.OrdinalIgnoreCase);
        // The parent-folder match needs a trailing separator. A top-level Downloads or ProgramData
        // folder does not match its own name, only folders nested below it.
        var inProgramData = info.FullName.Contains(@"\ProgramData\", StringComparison.OrdinalIgnoreCase);

        var message = inDownloads
            ? "下载目录文件夹默认不勾选，建议人工检查。"
            : inDesktop || inDocuments
                ? "桌面或文档目录只扫描展示，不默认清理。"
                : inProgramData
                    ? "程序数据目录建议人工确认后处理。"
                    : "大目录建议先确认用途。";

        return new CleanFileItem
        {
            Name = info.Name,
            FullPath = info.FullName,
            DisplayPath = BuildDisplayPath(info.FullName),
            FileType = inDownloads ? "其他" : (inProgramData ? "其他" : "其他"),
            SizeBytes = size,
            HasScannedSize = true,
            ScanStatus = ScanStatus.Completed,
            ScanDisplayText = DiskScannerService.FormatSize(size),
            LastModifiedTime = info.LastWriteTime,
            RiskLevel = inDesktop || inDocuments || inDownloads ? CleanRiskLevel.Medium : CleanRiskLevel.Low,
            RiskMessage = message,
            SuggestAction = inDesktop || inDocuments || inDownloads ? CleanSuggestAction.建议检查 : CleanSuggestAction.建议迁移,
            CanAutoClean = false,
            NeedConfirm = true,
            IsPrivacyRelated = false,
            IsSystemProtected = false,
            SourceApp = "Windows",
            IsSelected = false
        };
    }

    /// <summary>
    /// Extensions are compared in lowercase, so ".MP4" and ".mp4" map alike. An empty extension
    /// falls to "其他".
    /// </summary>
    private static string ClassifyFileType(string extension)
    {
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

    /// <summary>
    /// Any type outside the six named ones, including "软件目录" and "系统保护文件", is grouped under "其他".
    /// Items keep their own FileType, so TypeIs still sees it.
    /// </summary>
    private static string NormalizeCategory(string fileType)
    {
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
    /// The protected locations are fixed under C:\Windows. The path is normalized first, so
    /// IsWithin compares like forms.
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
    /// The comparison ignores case, matching how file types are checked during grouping.
    /// </summary>
    public static bool TypeIs(this CleanFileItem item, string value)
    {
        return string.Equals(item.FileType, value, StringComparison.OrdinalIgnoreCase);
    }
}
