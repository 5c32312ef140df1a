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
}
