/*
 * Options for one scan. By default it targets drive C and the current profile, includes risk
 * items, excludes user files and skips files younger than 24 hours.
 */
namespace CPanCleaner.Models;

public sealed class CleanScanContext
{
    public string ModuleName { get; set; } = string.Empty;

    public string DriveLetter { get; set; } = "C";

    public string CurrentUserProfilePath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public bool IncludeRiskItems { get; set; } = true;

    public bool IncludeUserFiles { get; set; }

    public int MinFileAgeHours { get; set; } = 24;

    public List<string> ExcludedPaths { get; set; } = [];
}
