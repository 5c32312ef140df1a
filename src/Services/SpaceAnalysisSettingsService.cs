/*
 * Stores space-analysis settings as indented JSON in the local application data folder. Load
 * returns default settings when the file is absent, deserializes to null, or fails to read;
 * failures are logged as warnings. Save persists only the excluded paths, cleaned up first, and
 * logs errors instead of throwing them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using CPanCleaner.Models;

namespace CPanCleaner.Services;

public sealed class SpaceAnalysisSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly LogService _log;
    private readonly string _settingsPath;

    public SpaceAnalysisSettingsService(LogService log)
    {
        _log = log;
        var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The settings path is fixed per user when the service is constructed. Its folder is
        // created only by Save, so Load on a fresh profile simply returns defaults.
        _settingsPath = Path.Combine(appDataDir, "CPanCleaner", "space-analysis-settings.json");
    }

    public SpaceAnalysisSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new SpaceAnalysisSettings();
            }

            var json = File.ReadAllText(_settingsPath);
            return JsonSerializer.Deserialize<SpaceAnalysisSettings>(json, JsonOptions) ?? new SpaceAnalysisSettings();
        }
        catch (Exception ex)
        {
            _log.Warn($"读取空间分析设置失败: {ex.Message}");
            return new SpaceAnalysisSettings();
        }
    }

    public void Save(SpaceAnalysisSettings settings)
    {
        try
        {
            var dirPath = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrWhiteSpace(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            // Blank entries are dropped both before and after normalization. Entries differing
            // only in case then collapse to the first one seen, and the list is sorted ignoring
            // case. For example, C:\a and c:\A keep only C:\a.
            var normalizedExcluded = settings.ExcludedPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(FileSafetyHelper.NormalizePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Only ExcludedPaths is copied into the persisted object, so any other property of the
            // settings instance is written with its default value.
            var persisted = new SpaceAnalysisSettings
            {
                ExcludedPaths = normalizedExcluded
            };

            var json = JsonSerializer.Serialize(persisted, JsonOptions);
            File.WriteAllText(_settingsPath, json);
        }
        catch (Exception ex)
        {
            _log.Warn($"保存空间分析设置失败: {ex.Message}");
        }
    }
}
