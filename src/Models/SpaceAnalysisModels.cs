/*
 * Plain data holders for a disk space analysis. SpaceAnalysisOptions carries the root, exclusions,
 * depth and top-N limits in, and SpaceAnalysisResult carries totals, ranked directories and files,
 * per-category stats, timing and warnings out. Display text for sizes and dates is computed on
 * each read from the stored numbers, with sizes going through DiskScannerService.FormatSize.
 * SpaceAnalysisSettings holds only an exclusion list.
 */
using CPanCleaner.Services;

namespace CPanCleaner.Models;

public sealed class SpaceAnalysisOptions
{
    /// <summary>
    /// The doubled backslash is a C# escape, so the stored value is the C drive root with a single
    /// trailing backslash.
    /// </summary>
    public string RootPath { get; set; } = "C:\\";

    public bool IncludeSystemProtectedRoots { get; set; } = false;

    public List<string> ExcludedPaths { get; set; } = new();

    public int MaxTreeDepth { get; set; } = 4;

    public int MaxTopDirectories { get; set; } = 50;

    public int MaxTopFiles { get; set; } = 100;

    /// <summary>
    /// Default is 100 MiB.
    /// </summary>
    public long MinInterestingFileBytes { get; set; } = 100L * 1024 * 1024;
}

public sealed class SpaceAnalysisResult
{
    public string RootPath { get; set; } = string.Empty;

    public long TotalSizeBytes { get; set; }

    public int TotalFileCount { get; set; }

    public int TotalDirectoryCount { get; set; }

    public List<SpaceAnalysisItem> TopDirectories { get; set; } = new();

    public List<SpaceFileCandidate> TopFiles { get; set; } = new();

    public List<SpaceFileTypeStat> FileTypeStats { get; set; } = new();

    /// <summary>
    /// The null! initializer only silences nullable warnings; the property really holds null until
    /// a caller assigns it.
    /// </summary>
    public SpaceAnalysisItem Root { get; set; } = null!;

    public DateTime ScanStartedAt { get; set; }

    public DateTime ScanFinishedAt { get; set; }

    public List<string> Warnings { get; set; } = new();

    public bool Success { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;
}

public sealed class SpaceFileCandidate
{
    public string Name { get; set; } = string.Empty;

    public string FullPath { get; set; } = string.Empty;

    public string DisplayPath { get; set; } = string.Empty;

    public long SizeBytes { get; set; }

    public string SizeText => DiskScannerService.FormatSize(SizeBytes);

    public DateTime LastModifiedTime { get; set; }

    /// <summary>
    /// A default DateTime, which is year 1 at midnight, marks an unset time and shows as a dash;
    /// any other value shows its date part only.
    /// </summary>
    public string LastModifiedText => LastModifiedTime == default
        ? "-"
        : LastModifiedTime.ToString("yyyy-MM-dd");

    public string Category { get; set; } = string.Empty;

    public bool IsUserFile { get; set; }

    public bool IsSystemProtected { get; set; }
}

public sealed class SpaceFileTypeStat
{
    public string Category { get; set; } = string.Empty;

    public long SizeBytes { get; set; }

    public string SizeText => DiskScannerService.FormatSize(SizeBytes);

    public int FileCount { get; set; }
}

public sealed class SpaceAnalysisSettings
{
    public List<string> ExcludedPaths { get; set; } = new();
}
