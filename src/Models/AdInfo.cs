/*
 * Immutable ad record with an all-empty default and checks for showable content.
 */
namespace CPanCleaner.Models;

public sealed record AdInfo(
    long CampaignId,
    string SlotCode,
    string Title,
    string Description,
    string ImageUrl,
    string TargetUrl)
{
    public static AdInfo Empty { get; } = new(0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Content needs a positive campaign id plus a non-blank title, description or image, so Empty
    /// reports false.
    /// </summary>
    public bool HasContent => CampaignId > 0 &&
        (!string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(Description) || !string.IsNullOrWhiteSpace(ImageUrl));

    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);

    public bool HasTarget => !string.IsNullOrWhiteSpace(TargetUrl);
}
