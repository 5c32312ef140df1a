using CPanCleaner.Services;

namespace CPanCleaner.Models;

/// <summary>
/// A directory node of a space analysis.
/// </summary>
public sealed class SpaceAnalysisItem
{
    public string Name { get; set; } = string.Empty;

    public string FullPath { get; set; } = string.Empty;

    public string DisplayPath { get; set; } = string.Empty;

    public int Depth { get; set; }

    public bool IsSystemProtected { get; set; }

    public DateTime? LastModifiedTime { get; set; }

    public bool IsUserPath { get; set; }

    /// <summary>
    /// Bytes of every readable file in this folder and its whole subtree.
    /// </summary>
    public long SizeBytes { get; set; }

    public string SizeText => DiskScannerService.FormatSize(SizeBytes);

    public int FileCount { get; set; }

    public int DirectoryCount { get; set; }

    /// <summary>
    /// Subfolders down to the analysis' tree depth; deeper ones are counted but not linked.
    /// </summary>
    public List<SpaceAnalysisItem> Children { get; } = new();

    public bool IsChildrenTruncated { get; set; }
}
