using CPanCleaner.Models;
using System.IO;

namespace CPanCleaner.Services.Scanning;

/// <summary>
/// Base for clean-scan modules. Subclasses supply ExecuteScanAsync; this class merges exclusions,
/// drops empty groups, totals sizes and timestamps the result.
/// </summary>
public abstract class CleanScanServiceBase : ICleanScanService
{
    private readonly LogService _log;

    protected CleanScanServiceBase(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Cancellation is rethrown to the caller, while every other failure is logged and returned as
    /// an unsuccessful result with the message in Warnings.
    /// </summary>
    public async Task<CleanScanResult> ScanAsync(CleanScanContext context, IProgress<ScanProgressInfo> progress, CancellationToken cancellationToken)
    {
        var result = new CleanScanResult
        {
            ModuleName = context.ModuleName,
            ScanStartedAt = DateTime.Now
        };

        try
        {
            // Must run before ExecuteScanAsync, because every path check during the scan reads
            // context.ExcludedPaths and this replaces that list.
            ApplySavedExclusions(context);
            var groups = await ExecuteScanAsync(context, progress, cancellationToken).ConfigureAwait(false);
            // Groups with no items are removed here, so totals and the UI never show empty
            // categories.
            result.Groups = groups.Where(group => group.Items.Count > 0).ToList();
            result.TotalSizeBytes = result.Groups.Sum(group => group.TotalSizeBytes);
            result.TotalItemCount = result.Groups.Sum(group => group.ItemCount);
            result.Success = true;
        }
        catch (OperationCanceledException)
        {
            result.Success = false;
            result.ErrorMessage = "扫描已取消";
            // The result set above is not returned on cancellation; the finally block still stamps
            // the finish time on it.
            throw;
        }
        catch (Exception ex)
        {
            _log.Warn($"{context.ModuleName} 扫描失败: {ex.Message}");
            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.Warnings.Add(ex.Message);
        }
        finally
        {
            result.ScanFinishedAt = DateTime.Now;
        }

        return result;
    }

    protected abstract Task<IReadOnlyList<CleanFileGroup>> ExecuteScanAsync(
        CleanScanContext context,
        IProgress<ScanProgressInfo> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Totals are computed once from the items passed in. Adding items to the group afterwards
    /// leaves TotalSizeBytes and ItemCount stale.
    /// </summary>
    protected CleanFileGroup CreateGroup(
        string groupName,
        string category,
        string description,
        CleanRiskLevel riskLevel,
        CleanSuggestAction suggestAction,
        IEnumerable<CleanFileItem> items,
        bool expanded = true)
    {
        var group = new CleanFileGroup
        {
            GroupName = groupName,
            Category = category,
            Description = description,
            RiskLevel = riskLevel,
            SuggestAction = suggestAction,
            IsExpanded = expanded,
            ScanStatus = ScanStatus.Completed
        };

        foreach (var item in items)
        {
            group.Items.Add(item);
        }

        group.TotalSizeBytes = group.Items.Sum(item => item.SizeBytes);
        group.ItemCount = group.Items.Count;
        group.HasScannedSize = group.TotalSizeBytes > 0;
        // An empty group gets an empty PrimaryPath rather than null.
        group.PrimaryPath = group.Items.FirstOrDefault()?.FullPath ?? string.Empty;
        group.DisplayPath = BuildDisplayPath(group.PrimaryPath);
        group.ScanDisplayText = group.TotalSizeBytes > 0 ? DiskScannerService.FormatSize(group.TotalSizeBytes) : "无可清理";
        return group;
    }

    /// <summary>
    /// Accepts files and directories mixed. Paths are deduplicated case-insensitively, blank or
    /// excluded entries are skipped, and nonexistent paths are ignored silently. Per-file errors go
    /// to warnings instead of aborting the scan.
    /// </summary>
    protected IEnumerable<CleanFileItem> ScanPaths(
        IEnumerable<string> paths,
        CleanScanContext context,
        IProgress<ScanProgressInfo> progress,
        Func<FileInfo, bool> includeFile,
        Func<FileInfo, CleanFileItem?> itemFactory,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        var items = new List<CleanFileItem>();
        long scannedFiles = 0;

        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Progress is reported once per root, so ScannedFiles lags behind the files counted
            // inside that root.
            progress.Report(new ScanProgressInfo
            {
                CurrentPath = path,
                CurrentMessage = $"正在扫描 {path}",
                ScannedFiles = scannedFiles,
                FoundItems = items.Count
            });

            if (string.IsNullOrWhiteSpace(path) || IsExcludedPath(path, context))
            {
                continue;
            }

            if (System.IO.File.Exists(path))
            {
                TryAddFile(path, context, includeFile, itemFactory, warnings, items, ref scannedFiles);
                continue;
            }

            if (!System.IO.Directory.Exists(path))
            {
                continue;
            }

            foreach (var filePath in FileSafetyHelper.EnumerateFilesSafe(path))
            {
                cancellationToken.ThrowIfCancellationRequested();
                TryAddFile(filePath, context, includeFile, itemFactory, warnings, items, ref scannedFiles);
            }
        }

        return items;
    }

    /// <summary>
    /// Lists only the immediate subdirectories of each root without recursing. Reparse-point roots
    /// and children are skipped so links are not followed into other trees.
    /// </summary>
    protected IEnumerable<CleanFileItem> ScanTopLevelDirectories(
        IEnumerable<string> roots,
        CleanScanContext context,
        IProgress<ScanProgressInfo> progress,
        Func<DirectoryInfo, CleanFileItem?> itemFactory,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        var items = new List<CleanFileItem>();
        int found = 0;

        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new ScanProgressInfo
            {
                CurrentPath = root,
                CurrentMessage = $"正在分析目录 {root}",
                FoundItems = found
            });

            if (!System.IO.Directory.Exists(root) || FileSafetyHelper.IsReparsePoint(root))
            {
                continue;
            }

            IEnumerable<string> directories;
            try
            {
                directories = System.IO.Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly);
            }
            catch (UnauthorizedAccessException ex)
            {
                warnings.Add($"{root}: {ex.Message}");
                continue;
            }
            catch (Exception ex)
            {
                warnings.Add($"{root}: {ex.Message}");
                continue;
            }

            foreach (var directoryPath in directories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (FileSafetyHelper.IsReparsePoint(directoryPath) || IsExcludedPath(directoryPath, context))
                    {
                        continue;
                    }

                    var directory = new DirectoryInfo(directoryPath);
                    // A null result from the factory means the directory is not a candidate and is
                    // skipped without a warning.
                    var item = itemFactory(directory);
                    if (item == null)
                    {
                        continue;
                    }

                    items.Add(item);
                    found++;
                }
                catch (Exception ex)
                {
                    warnings.Add($"{directoryPath}: {ex.Message}");
                }
            }
        }

        return items;
    }

    /// <summary>
    /// An item is preselected only when it may be auto-cleaned, needs no confirmation and is not
    /// system protected. A size of 0 shows the "nothing to clean" text instead of a size.
    /// </summary>
    protected CleanFileItem CreateItem(
        string name,
        string fullPath,
        string fileType,
        long sizeBytes,
        DateTime lastModifiedTime,
        CleanRiskLevel riskLevel,
        string riskMessage,
        CleanSuggestAction suggestAction,
        bool canAutoClean,
        bool needConfirm,
        bool isPrivacyRelated,
        bool isSystemProtected,
        string sourceApp)
    {
        return new CleanFileItem
        {
            Name = name,
            FullPath = fullPath,
            DisplayPath = BuildDisplayPath(fullPath),
            FileType = fileType,
            SizeBytes = sizeBytes,
            HasScannedSize = sizeBytes > 0,
            ScanStatus = ScanStatus.Completed,
            ScanDisplayText = sizeBytes > 0 ? DiskScannerService.FormatSize(sizeBytes) : "无可清理",
            LastModifiedTime = lastModifiedTime,
            RiskLevel = riskLevel,
            RiskMessage = riskMessage,
            SuggestAction = suggestAction,
            CanAutoClean = canAutoClean,
            NeedConfirm = needConfirm,
            IsPrivacyRelated = isPrivacyRelated,
            IsSystemProtected = isSystemProtected,
            SourceApp = sourceApp,
            IsSelected = canAutoClean && !needConfirm && !isSystemProtected
        };
    }

    /// <summary>
    /// Best-effort total. Files that cannot be read are logged to warnings and left out, so the
    /// result can be below the true size. A missing or reparse-point root gives 0.
    /// </summary>
    protected long EstimateDirectorySize(string path, List<string> warnings, CancellationToken cancellationToken)
    {
        long total = 0;
        if (!System.IO.Directory.Exists(path) || FileSafetyHelper.IsReparsePoint(path))
        {
            return 0;
        }

        foreach (var filePath in FileSafetyHelper.EnumerateFilesSafe(path))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                total += new System.IO.FileInfo(filePath).Length;
            }
            catch (Exception ex)
            {
                warnings.Add($"{filePath}: {ex.Message}");
            }
        }

        return total;
    }

    /// <summary>
    /// Paths over 42 characters keep the first 18 and last 20 characters around "...". For example,
    /// a 60-character path becomes 18 + 3 + 20 = 41 characters.
    /// </summary>
    protected static string BuildDisplayPath(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath) || fullPath.Length <= 42)
        {
            return fullPath;
        }

        return $"{fullPath[..18]}...{fullPath[^20..]}";
    }

    /// <summary>
    /// The order of filters matters. Reparse points and exclusions are rejected before touching
    /// FileInfo, and scannedFiles counts only files that pass that first check. Age, protection and
    /// the caller's filter follow.
    /// </summary>
    private void TryAddFile(
        string fullPath,
        CleanScanContext context,
        Func<FileInfo, bool> includeFile,
        Func<FileInfo, CleanFileItem?> itemFactory,
        List<string> warnings,
        List<CleanFileItem> items,
        ref long scannedFiles)
    {
        try
        {
            if (FileSafetyHelper.IsReparsePoint(fullPath) || IsExcludedPath(fullPath, context))
            {
                return;
            }

            var fileInfo = new FileInfo(fullPath);
            scannedFiles++;
            if (!fileInfo.Exists || !IsOldEnough(fileInfo, context))
            {
                return;
            }

            // Protected paths are only offered when the context asks for risk items.
            if (IsProtectedPath(fullPath) && !context.IncludeRiskItems)
            {
                return;
            }

            if (!includeFile(fileInfo))
            {
                return;
            }

            var item = itemFactory(fileInfo);
            if (item != null)
            {
                items.Add(item);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            warnings.Add($"{fullPath}: {ex.Message}");
        }
        catch (Exception ex)
        {
            warnings.Add($"{fullPath}: {ex.Message}");
        }
    }

    private void ApplySavedExclusions(CleanScanContext context)
    {
        var settings = new CleanExclusionSettingsService(_log).Load();
        // Blanks are filtered both before and after normalisation because NormalizePath may itself
        // yield an empty string, and an empty exclusion would match too broadly.
        var merged = context.ExcludedPaths
            .Concat(settings.ExcludedPaths)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(FileSafetyHelper.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        context.ExcludedPaths = merged;
    }

    private static bool IsOldEnough(FileInfo fileInfo, CleanScanContext context)
    {
        // Uses local time against LastWriteTime. A file with a future timestamp has negative age
        // and is skipped whenever MinFileAgeHours is at least 0.
        return (DateTime.Now - fileInfo.LastWriteTime).TotalHours >= context.MinFileAgeHours;
    }

    private static bool IsProtectedPath(string fullPath)
    {
        return FileSafetyHelper.IsDeletionProtected(fullPath, null);
    }

    /// <summary>
    /// An entry matches when it equals an exclusion or lies inside one, with case-insensitive
    /// comparison of normalised paths.
    /// </summary>
    private static bool IsExcludedPath(string fullPath, CleanScanContext context)
    {
        if (context.ExcludedPaths.Count == 0 || string.IsNullOrWhiteSpace(fullPath))
        {
            return false;
        }

        var normalized = FileSafetyHelper.NormalizePath(fullPath);
        return context.ExcludedPaths.Any(excluded =>
            normalized.Equals(excluded, StringComparison.OrdinalIgnoreCase) ||
            FileSafetyHelper.IsWithin(normalized, excluded));
    }
}
