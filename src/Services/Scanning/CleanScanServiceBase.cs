/*
 * Base class that runs one cleanup module's scan and turns its findings into a summarized result.
 * ScanAsync first merges saved exclusions into the context, then calls the subclass's
 * ExecuteScanAsync, then drops empty groups and totals the rest. Subclasses build their groups
 * with the helpers here: ScanPaths or ScanTopLevelDirectories to find candidates, CreateItem to
 * build entries, and CreateGroup to package them. Every helper checks the same context, so the
 * drive, the exclusions, the minimum age and the risk flag apply to all of them.
 */
using System.IO;
using CPanCleaner.Models;

namespace CPanCleaner.Services.Scanning;

/// <summary>
/// 扫描服务公共基类
/// </summary>
public abstract class CleanScanServiceBase : ICleanScanService
{
    /// <summary>
    /// Used to log scan failures and passed to the exclusion settings loader on each scan.
    /// </summary>
    private readonly LogService _log;

    protected CleanScanServiceBase(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Entry point for a module scan. Ordinary failures are logged and returned as an unsuccessful
    /// result with the message added to Warnings. Cancellation is rethrown, so the caller gets the
    /// exception instead of this result.
    /// </summary>
    public async Task<CleanScanResult> ScanAsync(
        CleanScanContext context,
        IProgress<ScanProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        var result = new CleanScanResult
        {
            ModuleName = context.ModuleName,
            ScanStartedAt = DateTime.Now
        };

        try
        {
            // Must run before ExecuteScanAsync so that every IsExcludedPath check during the scan
            // sees the saved exclusions.
            ApplySavedExclusions(context);

            var groups = await ExecuteScanAsync(context, progress, cancellationToken)
                .ConfigureAwait(false);

            // Groups with no items are dropped, so a module that finds nothing returns an empty
            // list.
            result.Groups = groups.Where(group => group.Items.Count > 0).ToList();
            // Totals count each TargetIdentity once across all groups, without regard to case. If
            // two groups hold the same 10 MB target, TotalSizeBytes adds 10 MB, not 20, but both
            // groups keep the item.
            var allItems = result.Groups
                .SelectMany(group => group.Items)
                .DistinctBy(item => item.TargetIdentity, StringComparer.OrdinalIgnoreCase)
                .ToList();

            result.TotalSizeBytes = allItems.Sum(item => item.SizeBytes);
            result.TotalItemCount = allItems.Count;
            result.Success = true;
        }
        catch (OperationCanceledException)
        {
            result.Success = false;
            result.ErrorMessage = "扫描已取消";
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
            // Runs on every path, including the rethrown cancellation, so the finish time is
            // always stamped.
            result.ScanFinishedAt = DateTime.Now;
        }

        return result;
    }

    /// <summary>
    /// 子类实现的扫描主流程
    /// </summary>
    protected abstract Task<IReadOnlyList<CleanFileGroup>> ExecuteScanAsync(
        CleanScanContext context,
        IProgress<ScanProgressInfo>? progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Builds a completed group and derives its totals and display fields from the items, after
    /// removing items whose TargetIdentity repeats.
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

        foreach (var item in items.DistinctBy(item => item.TargetIdentity, StringComparer.OrdinalIgnoreCase))
        {
            group.Items.Add(item);
        }

        group.TotalSizeBytes = group.Items.Sum(item => item.SizeBytes);
        group.ItemCount = group.Items.Count;
        group.HasScannedSize = group.TotalSizeBytes > 0;
        // An empty group gets an empty primary path, and BuildDisplayPath returns that empty value
        // unchanged.
        group.PrimaryPath = group.Items.FirstOrDefault()?.FullPath ?? string.Empty;
        group.DisplayPath = BuildDisplayPath(group.PrimaryPath);
        group.ScanDisplayText = group.TotalSizeBytes > 0
            ? DiskScannerService.FormatSize(group.TotalSizeBytes)
            : "无可清理";

        return group;
    }

    /// <summary>
    /// Collects file items from a list of files or directories that may contain duplicates. A path
    /// is skipped if it is blank, off the scan drive, has a reparse point along it, or is excluded.
    /// A file path is tested directly; a directory is enumerated, recursively by default, and each
    /// file goes through TryAddFile.
    /// </summary>
    protected IEnumerable<CleanFileItem> ScanPaths(
        IEnumerable<string> paths,
        CleanScanContext context,
        IProgress<ScanProgressInfo> progress,
        Func<FileInfo, bool> includeFile,
        Func<FileInfo, CleanFileItem?> itemFactory,
        List<string> warnings,
        CancellationToken cancellationToken,
        bool recursive = true)
    {
        var items = new List<CleanFileItem>();
        long scannedFiles = 0;

        foreach (var rawPath in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Progress is reported before the path is checked, so skipped paths are still shown.
            // ScannedFiles is the count from before this path.
            progress.Report(new ScanProgressInfo
            {
                CurrentPath = rawPath,
                CurrentMessage = $"正在扫描 {rawPath}",
                ScannedFiles = scannedFiles,
                FoundItems = items.Count
            });

            if (string.IsNullOrWhiteSpace(rawPath) || !OnScanDrive(rawPath, context))
                continue;

            if (FileSafetyHelper.HasReparsePointInPath(rawPath))
                continue;

            if (IsExcludedPath(rawPath, context))
                continue;

            if (File.Exists(rawPath))
            {
                TryAddFile(rawPath, context, includeFile, itemFactory, warnings, items, ref scannedFiles);
                continue;
            }

            if (!Directory.Exists(rawPath))
                continue;

            foreach (var filePath in FileSafetyHelper.EnumerateFilesSafe(rawPath, recursive))
            {
                cancellationToken.ThrowIfCancellationRequested();
                TryAddFile(filePath, context, includeFile, itemFactory, warnings, items, ref scannedFiles);
            }
        }

        return items;
    }

    /// <summary>
    /// Accepts only fully qualified paths on the context's drive. For example, root "D:\" trims to
    /// "D" and DriveLetter "d:" trims to "d", which match ignoring case. A relative path always
    /// fails.
    /// </summary>
    protected static bool OnScanDrive(string path, CleanScanContext context)
    {
        if (!Path.IsPathFullyQualified(path))
            return false;

        var root = Path.GetPathRoot(path)?.TrimEnd('\\', ':');
        var driveLetter = context.DriveLetter.TrimEnd('\\', ':');
        return string.Equals(root, driveLetter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes at most one item per immediate subdirectory of each root; the roots themselves never
    /// become items. Missing or reparse-point roots are skipped. Failures on a root or a child go
    /// to warnings and scanning continues.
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
        int foundItems = 0;

        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new ScanProgressInfo
            {
                CurrentPath = root,
                CurrentMessage = $"正在分析目录 {root}",
                FoundItems = foundItems
            });

            if (!Directory.Exists(root))
                continue;

            if (FileSafetyHelper.IsReparsePoint(root))
                continue;

            IEnumerable<string> directories;
            try
            {
                directories = Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly);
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

            foreach (var directory in directories)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Reparse-point children are skipped so that links are not treated as
                    // directories to clean.
                    if (FileSafetyHelper.IsReparsePoint(directory))
                        continue;

                    if (IsExcludedPath(directory, context))
                        continue;

                    var info = new DirectoryInfo(directory);
                    var item = itemFactory(info);
                    if (item == null)
                        continue;

                    items.Add(item);
                    foundItems++;
                }
                catch (Exception ex)
                {
                    warnings.Add($"{directory}: {ex.Message}");
                }
            }
        }

        return items;
    }

    /// <summary>
    /// Builds a completed item. A zero size marks it as not sized and sets the empty display text.
    /// It is preselected only when it can be auto-cleaned, needs no confirmation and is not system
    /// protected.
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
    /// Sums the lengths of all files under the path, recursively. It returns 0 for a missing or
    /// reparse-point directory. A file whose length can't be read adds a warning and contributes
    /// nothing.
    /// </summary>
    protected long EstimateDirectorySize(string path, List<string> warnings, CancellationToken cancellationToken)
    {
        long total = 0;

        if (!Directory.Exists(path))
            return 0;

        if (FileSafetyHelper.IsReparsePoint(path))
            return 0;

        foreach (var filePath in FileSafetyHelper.EnumerateFilesSafe(path, true))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                total += new FileInfo(filePath).Length;
            }
            catch (Exception ex)
            {
                warnings.Add($"{filePath}: {ex.Message}");
            }
        }

        return total;
    }

    /// <summary>
    /// Shortens long paths for display. Paths up to 42 characters are returned unchanged. A
    /// 60-character path becomes its first 18 characters, "..." and its last 20, which is 41
    /// characters.
    /// </summary>
    protected static string BuildDisplayPath(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath) || fullPath.Length <= 42)
            return fullPath;

        var start = fullPath[..18];
        var end = fullPath[^20..];
        return $"{start}...{end}";
    }

    private static bool IsOldEnough(FileInfo fileInfo, CleanScanContext context)
    {
        // Uses local time. With MinFileAgeHours 24, a file last written 30 hours ago passes and
        // one written 10 hours ago does not.
        var age = DateTime.Now - fileInfo.LastWriteTime;
        return age.TotalHours >= context.MinFileAgeHours;
    }

    private static bool IsProtectedPath(string fullPath)
    {
        return FileSafetyHelper.IsDeletionProtected(fullPath, null);
    }

    /// <summary>
    /// Applies the per-file filters in order: reparse point, exclusion, existence and age,
    /// protection, then the caller's predicate. Only then does it call the item factory, and a null
    /// from the factory adds nothing. Any exception becomes a warning, so one bad file does not
    /// stop the scan.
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
            if (FileSafetyHelper.IsReparsePoint(fullPath))
                return;

            if (IsExcludedPath(fullPath, context))
                return;

            var fileInfo = new FileInfo(fullPath);
            // Counted after the reparse and exclusion checks but before the age filter, so files
            // that are too new still count as scanned.
            scannedFiles++;

            if (!fileInfo.Exists || !IsOldEnough(fileInfo, context))
                return;

            // Protected files are kept only when the context asks to include risk items.
            if (IsProtectedPath(fullPath) && !context.IncludeRiskItems)
                return;

            if (!includeFile(fileInfo))
                return;

            var item = itemFactory(fileInfo);
            if (item != null)
                items.Add(item);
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

    /// <summary>
    /// Merges the context's exclusions with the saved ones and writes the list back to the context.
    /// Blank entries are dropped, the rest normalized and deduplicated ignoring case, so running it
    /// again on the same context adds no duplicates.
    /// </summary>
    private void ApplySavedExclusions(CleanScanContext context)
    {
        var excludedPaths = new CleanExclusionSettingsService(_log).Load().ExcludedPaths;

        context.ExcludedPaths = context.ExcludedPaths
            .Concat(excludedPaths)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(FileSafetyHelper.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A path is excluded if, after normalizing, it equals an excluded entry or lies within one,
    /// ignoring case. An empty exclusion list or a blank path returns false right away.
    /// </summary>
    private static bool IsExcludedPath(string fullPath, CleanScanContext context)
    {
        if (context.ExcludedPaths.Count == 0 || string.IsNullOrWhiteSpace(fullPath))
            return false;

        var normalized = FileSafetyHelper.NormalizePath(fullPath);
        return context.ExcludedPaths.Any(excluded =>
            normalized.Equals(excluded, StringComparison.OrdinalIgnoreCase) ||
            FileSafetyHelper.IsWithin(normalized, excluded));
    }
}
