namespace CPanCleaner.Models;

/// <summary>
/// Immutable description of one ad slot's content, compared by value.
/// </summary>
public sealed record AdInfo(
    long CampaignId,
    string SlotCode,
    string Title,
    string Description,
    string ImageUrl,
    string TargetUrl)
{
    /// <summary>
    /// Shared "no ad" instance. CampaignId 0 keeps HasContent false.
    /// </summary>
    public static AdInfo Empty { get; } = new(0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Needs a positive campaign id plus at least one visible field. A target URL alone does not
    /// count as content.
    /// </summary>
    public bool HasContent => CampaignId > 0 && (!string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(Description) || !string.IsNullOrWhiteSpace(ImageUrl));

    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);

    public bool HasTarget => !string.IsNullOrWhiteSpace(TargetUrl);
}
