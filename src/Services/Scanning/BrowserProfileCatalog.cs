namespace CPanCleaner.Services.Scanning;

/// <summary>
/// The browsers whose profiles the privacy scan reads, keyed by the SourceApp it gives their
/// items, so a clean can first ask whether that browser is still running.
/// </summary>
public static class BrowserProfileCatalog
{
    /// <summary>
    /// SourceApp to process name, without ".exe". Keys compare ignoring case. Opera GX reports
    /// "Opera" and runs as opera.exe, so one entry covers both.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ProcessNames { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Chrome"] = "chrome",
        ["Edge"] = "msedge",
        ["Brave"] = "brave",
        ["Opera"] = "opera"
    };
}
