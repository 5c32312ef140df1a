namespace CPanCleaner.Models;

/// <summary>
/// Text-based description of a cleanup category for display. Risk, suggestion and flags are stored
/// as ready-made strings rather than enums.
/// </summary>
public sealed class CleanCategory
{
    public string Key { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string FileSource { get; set; } = string.Empty;

    public string RiskLevel { get; set; } = string.Empty;

    public string RiskDescription { get; set; } = string.Empty;

    public string SuggestionAction { get; set; } = string.Empty;

    public bool DefaultSelected { get; set; }

    public string GroupName { get; set; } = string.Empty;

    public string PrimaryPath { get; set; } = string.Empty;

    public string SampleFilesText { get; set; } = string.Empty;

    public string AffectsLoginStateText { get; set; } = "否";

    public string AffectsRollbackText { get; set; } = "否";

    public string AutoCleanText { get; set; } = "可自动清理";

    /// <summary>
    /// Default icon is a glyph code given as a Unicode escape.
    /// </summary>
    public string IconGlyph { get; set; } = "\uE74D";

    public bool IsDeepClean { get; set; }

    /// <summary>
    /// True by default, so a category is listed even when nothing for it exists on the machine.
    /// </summary>
    public bool VisibleWhenNotPresent { get; set; } = true;
}
