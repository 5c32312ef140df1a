/*
 * Walks a directory tree depth-first to measure disk usage and returns a tree of sizes, the
 * largest directories and files, and totals per file category. ScanAsync normalizes the root and
 * runs the walk on a thread-pool task. ScanDirectory recurses through the tree, and every level
 * fills the same warnings list, top-directory list, top-file list and type-stat dictionary. After
 * the walk, ScanAsync sorts and trims those lists into the result. Unreadable entries become
 * warnings instead of failures, while cancellation escapes as OperationCanceledException.
 */
using CPanCleaner.Models;

namespace CPanCleaner.Services.Scanning;

public sealed class SpaceAnalysisScanService
{
    private readonly LogService _log;

    public SpaceAnalysisScanService(LogService log)
    {
        _log = log;
    }

    public async Task<SpaceAnalysisResult> ScanAsync(SpaceAnalysisOptions options, IProgress<ScanProgressInfo> progress, CancellationToken cancellationToken)
    {
        var startedAt = DateTime.Now;
        var warnings = new List<string>();
        var topDirectories = new List<SpaceAnalysisItem>();
        var topFiles = new List<SpaceFileCandidate>();
        var typeStats = new Dictionary<string, SpaceFileTypeStat>(StringComparer.OrdinalIgnoreCase);
        string rootPath = FileSafetyHelper.NormalizePath(options.RootPath);

        return await Task.Run(() =>
        {
            var result = new SpaceAnalysisResult
            {
                RootPath = rootPath,
                ScanStartedAt = startedAt
            };

            try
            {
                // A missing or blank root returns a failed result without throwing, and the
                // finally block still stamps ScanFinishedAt.
                if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
                {
                    result.Success = false;
                    result.ErrorMessage = "扫描根目录不存在。";
                    return result;
                }

                SpaceAnalysisItem root = ScanDirectory(rootPath, 0, options, progress, warnings, topDirectories, topFiles, typeStats, cancellationToken);
                result.Root = root;
                result.TotalSizeBytes = root.SizeBytes;
                result.TotalFileCount = root.FileCount;
                result.TotalDirectoryCount = root.DirectoryCount;
                // ScanDirectory adds the root to topDirectories along with every other directory,
                // so the root is filtered out by comparing normalized paths. Math.Max(1, …) keeps
                // at least one entry, so a MaxTopDirectories of 0 still takes 1.
                result.TopDirectories = topDirectories
                    .Where(item => !string.Equals(FileSafetyHelper.NormalizePath(item.FullPath), rootPath, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(item => item.SizeBytes)
                    .Take(Math.Max(1, options.MaxTopDirectories))
                    .ToList();
                result.TopFiles = topFiles.OrderByDescending(item => item.SizeBytes).Take(Math.Max(1, options.MaxTopFiles)).ToList();
                result.FileTypeStats = typeStats.Values.OrderByDescending(item => item.SizeBytes).ToList();
                result.Warnings = warnings;
                result.Success = true;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation reaches the caller instead of being turned into a
                // failed result.
                throw;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
                result.Warnings.Add(ex.Message);
                _log.Warn("空间分析扫描失败: " + ex.Message);
            }
            finally
            {
                result.ScanFinishedAt = DateTime.Now;
            }

            return result;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the item with totals for its whole subtree. Each directory adds itself to
    /// topDirectories only after its children, so the list is filled in post-order and ends with
    /// the root.
    /// </summary>
    private static SpaceAnalysisItem ScanDirectory(
        string path,
        int depth,
        SpaceAnalysisOptions options,
        IProgress<ScanProgressInfo> progress,
        List<string> warnings,
        List<SpaceAnalysisItem> topDirectories,
        List<SpaceFileCandidate> topFiles,
        Dictionary<string, SpaceFileTypeStat> typeStats,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // FoundItems is the number of directories finished so far, because a directory is added to
        // the list only when its scan completes.
        progress.Report(new ScanProgressInfo
        {
            CurrentPath = path,
            CurrentMessage = "正在分析 " + path,
            FoundItems = topDirectories.Count
        });

        bool systemProtected = IsSystemProtectedPath(path);
        var item = new SpaceAnalysisItem
        {
            Name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            FullPath = path,
            DisplayPath = BuildDisplayPath(path),
            Depth = depth,
            IsSystemProtected = systemProtected,
            LastModifiedTime = SafeGetLastWriteTime(path),
            IsUserPath = IsUserPath(path)
        };

        // Path.GetFileName yields an empty name for a drive root such as C:\ once it is trimmed to
        // C:, so the full path is used as the name instead.
        if (string.IsNullOrWhiteSpace(item.Name))
        {
            item.Name = path;
        }

        // Protected directories are not entered at all. Their size and counts stay zero, and the
        // truncation flag marks the result as incomplete.
        if (systemProtected && !options.IncludeSystemProtectedRoots)
        {
            item.IsChildrenTruncated = true;
            topDirectories.Add(item);
            return item;
        }

        IEnumerable<string> files = EnumerateFiles(path, warnings);
        foreach (string filePath in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsExcluded(filePath, options.ExcludedPaths))
            {
                continue;
            }

            FileInfo info;
            try
            {
                // Reparse-point files are skipped, so their length is not added to any total.
                if (FileSafetyHelper.IsReparsePoint(filePath))
                {
                    continue;
                }

                info = new FileInfo(filePath);
                // The file may disappear between enumeration and this check. Such files are
                // skipped silently, without a warning.
                if (!info.Exists)
                {
                    continue;
                }
            }
            catch (Exception ex)
            {
                warnings.Add(filePath + ": " + ex.Message);
                continue;
            }

            item.FileCount++;
            item.SizeBytes += info.Length;
            // LastModifiedTime starts at the directory's own write time and is raised to the
            // newest file found in it.
            if (info.LastWriteTime > item.LastModifiedTime)
            {
                item.LastModifiedTime = info.LastWriteTime;
            }

            string category = ClassifyFile(info.Extension);
            AddTypeStat(typeStats, category, info.Length);

            // Every file counts toward its type stat. Only files of at least
            // MinInterestingFileBytes become candidates for the top-file list.
            if (info.Length >= options.MinInterestingFileBytes)
            {
                topFiles.Add(BuildFileCandidate(info));
            }
        }

        IEnumerable<string> directories = EnumerateDirectories(path, warnings);
        foreach (string childPath in directories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Skipping reparse-point directories keeps the walk from following junctions or links,
            // which could otherwise count content twice or loop.
            if (IsExcluded(childPath, options.ExcludedPaths) || FileSafetyHelper.IsReparsePoint(childPath))
            {
                continue;
            }

            // The recursion always descends fully. MaxTreeDepth only limits which children are
            // kept in the returned tree, not which are measured.
            SpaceAnalysisItem child = ScanDirectory(childPath, depth + 1, options, progress, warnings, topDirectories, topFiles, typeStats, cancellationToken);
            item.SizeBytes += child.SizeBytes;
            item.FileCount += child.FileCount;
            // The +1 counts the child directory itself. For example, a directory holding two empty
            // subdirectories gets (0+1)+(0+1) = 2.
            item.DirectoryCount += child.DirectoryCount + 1;
            if (child.LastModifiedTime > item.LastModifiedTime)
            {
                item.LastModifiedTime = child.LastModifiedTime;
            }

            // With MaxTreeDepth 1, the root attaches its depth-1 children, but those children drop
            // their depth-2 children and set the truncation flag. The sizes of the dropped
            // directories are still included in the totals above.
            if (depth + 1 <= options.MaxTreeDepth)
            {
                item.Children.Add(child);
            }
            else
            {
                item.IsChildrenTruncated = true;
            }
        }

        topDirectories.Add(item);
        return item;
    }

    private static IEnumerable<string> EnumerateFiles(string path, List<string> warnings)
    {
        try
        {
            // ToList forces enumeration inside the try, so an access-denied error surfaces here as
            // a warning rather than later in the caller's loop.
            return Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly).ToList();
        }
        catch (Exception ex)
        {
            warnings.Add(path + ": " + ex.Message);
            return Array.Empty<string>();
        }
    }

    private static IEnumerable<string> EnumerateDirectories(string path, List<string> warnings)
    {
        try
        {
            return Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly).ToList();
        }
        catch (Exception ex)
        {
            warnings.Add(path + ": " + ex.Message);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// A category's stat is created on its first file, then its count and size are accumulated.
    /// </summary>
    private static void AddTypeStat(Dictionary<string, SpaceFileTypeStat> stats, string category, long sizeBytes)
    {
        if (!stats.TryGetValue(category, out SpaceFileTypeStat? stat))
        {
            stat = new SpaceFileTypeStat { Category = category };
            stats[category] = stat;
        }

        stat.FileCount++;
        stat.SizeBytes += sizeBytes;
    }

    private static SpaceFileCandidate BuildFileCandidate(FileInfo file)
    {
        return new SpaceFileCandidate
        {
            Name = file.Name,
            FullPath = file.FullName,
            DisplayPath = BuildDisplayPath(file.FullName),
            Category = ClassifyFile(file.Extension),
            SizeBytes = file.Length,
            LastModifiedTime = file.LastWriteTime,
            IsUserFile = IsUserPath(file.FullName),
            IsSystemProtected = IsSystemProtectedPath(file.FullName)
        };
    }

    private static string ClassifyFile(string extension)
    {
        // The extension is compared in lower case. An empty or unknown extension falls into the
        // default category.
        return extension.ToLowerInvariant() switch
        {
            ".mp4" or ".mkv" or ".mov" or ".avi" or ".wmv" => "视频",
            ".mp3" or ".aac" or ".wav" or ".flac" => "音乐",
            ".pdf" or ".ppt" or ".doc" or ".xls" or ".txt" or ".docx" or ".xlsx" or ".pptx" => "文档",
            ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp" => "图片",
            ".tar" or ".zip" or ".rar" or ".7z" or ".gz" => "压缩包",
            ".msi" or ".exe" or ".msix" or ".appx" => "安装包",
            ".iso" or ".img" => "镜像",
            ".vdi" or ".vmdk" or ".qcow2" => "虚拟机",
            ".dmp" or ".etl" or ".log" => "日志与转储",
            _ => "其他"
        };
    }

    private static bool IsUserPath(string path)
    {
        // The users root is the Users folder on the drive of the current profile. If no path root
        // can be determined, the drive falls back to C:\.
        string usersRoot = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "C:\\", "Users");
        return FileSafetyHelper.IsWithin(path, usersRoot);
    }

    private static bool IsSystemProtectedPath(string path)
    {
        string windowsRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // A path counts as protected if it lies under any of System32, WinSxS or Installer beneath
        // the Windows folder.
        return FileSafetyHelper.IsWithin(path, Path.Combine(windowsRoot, "System32"))
            || FileSafetyHelper.IsWithin(path, Path.Combine(windowsRoot, "WinSxS"))
            || FileSafetyHelper.IsWithin(path, Path.Combine(windowsRoot, "Installer"));
    }

    private static bool IsExcluded(string path, IEnumerable<string> excludedPaths)
    {
        foreach (string excludedPath in excludedPaths)
        {
            // Blank exclusion entries are ignored, so they cannot match anything.
            if (string.IsNullOrWhiteSpace(excludedPath))
            {
                continue;
            }

            if (FileSafetyHelper.IsWithin(path, excludedPath))
            {
                return true;
            }
        }

        return false;
    }

    private static DateTime SafeGetLastWriteTime(string path)
    {
        try
        {
            // On failure this returns default(DateTime), the minimum value, so any real file or
            // child time later replaces it.
            return Directory.Exists(path) ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path);
        }
        catch
        {
            return default;
        }
    }

    private static string BuildDisplayPath(string fullPath)
    {
        // Paths of up to 58 characters are shown whole. A 100-character path becomes its first 24
        // characters, "...", and its last 30, for 57 characters in total.
        if (string.IsNullOrWhiteSpace(fullPath) || fullPath.Length <= 58)
        {
            return fullPath;
        }

        return fullPath[..24] + "..." + fullPath[^30..];
    }
}
