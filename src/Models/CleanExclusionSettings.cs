/*
 * Settings data holding excluded paths and a transfer root folder path.
 */
namespace CPanCleaner.Models;

public sealed class CleanExclusionSettings
{
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<string> ExcludedPaths { get; set; } = [];

    public string TransferRootPath { get; set; } = @"D:\清理转移区";
}
