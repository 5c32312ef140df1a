/*
 * Mutable description of one cleaning category. It holds display text, risk and suggestion
 * strings, a primary path and sample-file text, plus flags for default selection, deep cleaning
 * and visibility. Every string starts non-null, so readers need not check for null.
 */
namespace CPanCleaner.Models;

/// <summary>
/// 清理分类。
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
    public string GroupName { get; set; } = string.Empty;
    public string PrimaryPath { get; set; } = string.Empty;
    public string SampleFilesText { get; set; } = string.Empty;
    /// <summary>
    /// These three defaults read "no", "no" and "can be cleaned automatically", so a new category
    /// claims no login or rollback impact until these are set.
    /// </summary>
    public string AffectsLoginStateText { get; set; } = "否";
    public string AffectsRollbackText { get; set; } = "否";
    public string AutoCleanText { get; set; } = "可自动清理";
    public string IconGlyph { get; set; } = "\uE74D";
    public bool DefaultSelected { get; set; }
    public bool IsDeepClean { get; set; }
    /// <summary>
    /// Unlike the other two flags, this one starts true, so a category is shown even when nothing
    /// is present unless it is turned off.
    /// </summary>
    public bool VisibleWhenNotPresent { get; set; } = true;
}
