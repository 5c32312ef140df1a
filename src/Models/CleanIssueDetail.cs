/*
 * Records one skipped or failed path together with the reason it was not cleaned.
 */
namespace CPanCleaner.Models;

public sealed class CleanIssueDetail
{
    public CleanIssueKind Kind { get; set; }

    public string Name { get; set; } = string.Empty;

    public string FullPath { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;
}
