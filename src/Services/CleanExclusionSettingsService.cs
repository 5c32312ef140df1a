/*
 * Stores the user's cleanup exclusion paths and transfer root as indented JSON in a fixed per-user
 * file, and reads them back. Load hands back a fresh default CleanExclusionSettings when the file
 * is missing, unreadable or holds JSON null. Save rebuilds a cleaned copy before writing the whole
 * file over the old one. Both methods catch every exception and pass only its message to
 * LogService.Warn, so callers are not told whether the call succeeded.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using CPanCleaner.Models;

namespace CPanCleaner.Services;

public sealed class CleanExclusionSettingsService
{
    private readonly LogService _log;
    private readonly string _settingsPath;

    public CleanExclusionSettingsService(LogService log)
    {
        _log = log;
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _settingsPath = Path.Combine(root, "CPanCleaner", "clean-exclusions.json");
    }

    public CleanExclusionSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new CleanExclusionSettings();
            }

            var json = File.ReadAllText(_settingsPath);
            // Content that is just the JSON literal null deserializes to null, so the ?? fallback
            // still returns a usable empty settings object.
            return JsonSerializer.Deserialize<CleanExclusionSettings>(json, JsonOptions) ?? new CleanExclusionSettings();
        }
        catch (Exception ex)
        {
            _log.Warn($"读取清理排除设置失败: {ex.Message}");
            return new CleanExclusionSettings();
        }
    }

    public void Save(CleanExclusionSettings settings)
    {
        try
        {
            var directory = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Blank entries are dropped both before and after normalization. Duplicates are then
            // compared case-insensitively, keeping the first, and the rest is sorted. For example,
            // if normalization yields D:\Work and d:\work, only D:\Work is written.
            var normalized = settings.ExcludedPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(FileSafetyHelper.NormalizePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An empty or whitespace root falls back to the built-in folder on D:. Any other value
            // is normalized the same way as the exclusions.
            var transferRootPath = string.IsNullOrWhiteSpace(settings.TransferRootPath)
                ? @"D:\清理转移区"
                : FileSafetyHelper.NormalizePath(settings.TransferRootPath);
            var payload = new CleanExclusionSettings
            {
                ExcludedPaths = normalized,
                TransferRootPath = transferRootPath
            };
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            File.WriteAllText(_settingsPath, json);
        }
        catch (Exception ex)
        {
            _log.Warn($"保存清理排除设置失败: {ex.Message}");
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}
