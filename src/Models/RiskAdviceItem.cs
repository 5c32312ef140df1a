namespace CPanCleaner.Models;

/// <summary>
/// One line of the home page's risk analysis.
/// </summary>
public sealed class RiskAdviceItem
{
    public string Title { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string RiskLevel { get; set; } = string.Empty;

    public string RiskReason { get; set; } = string.Empty;

    public string SuggestionAction { get; set; } = string.Empty;

    public long SizeBytes { get; set; }

    public bool IsSelected { get; set; }
}
