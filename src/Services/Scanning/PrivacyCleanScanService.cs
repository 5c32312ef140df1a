/*
 * Scans browser profiles and Windows privacy locations, and turns what it finds into groups of
 * cleanable file items. ExecuteScanAsync walks a fixed list of browser data roots and finds up to
 * twenty profile folders under each. It scans each profile on a worker thread for cache folders,
 * single history and cookie files, and session or storage folders, then adds one group for Windows
 * Recent entries, thumbnail caches and error-report folders. Every scan writes to one shared
 * warnings list, and groups that end up with no items are dropped before the result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CPanCleaner.Models;

namespace CPanCleaner.Services.Scanning;

/// <summary>
/// Plugs into CleanScanServiceBase by overriding ExecuteScanAsync and building results with the
/// inherited ScanPaths, CreateItem and CreateGroup helpers.
/// </summary>
public sealed class PrivacyCleanScanService : CleanScanServiceBase
{
    /// <summary>
    /// Cache, thumbnail and crash-report items get SuggestClean, while items that hold history,
    /// logins or session data get SuggestCheck, as do both kinds of group.
    /// </summary>
    private static readonly CleanSuggestAction SuggestClean = CleanSuggestAction.建议清理;
    private static readonly CleanSuggestAction SuggestCheck = CleanSuggestAction.建议检查;

    public PrivacyCleanScanService(LogService log) : base(log)
    {
    }

    /// <summary>
    /// Profiles are scanned strictly one after another, each awaited before the next starts, and
    /// cancellation is checked before every profile and inside each scan.
    /// </summary>
    protected override async Task<IReadOnlyList<CleanFileGroup>> ExecuteScanAsync(
        CleanScanContext context,
        IProgress<ScanProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var groups = new List<CleanFileGroup>();

        foreach (var root in GetBrowserRoots())
        {
            foreach (var profile in GetBrowserProfiles(root.Path))
            {
                cancellationToken.ThrowIfCancellationRequested();
                groups.Add(await ScanBrowserProfileAsync(root.Name, root.SourceApp, profile, progress, context, warnings, cancellationToken));
            }
        }

        groups.Add(await ScanSystemPrivacyGroupAsync(progress, context, warnings, cancellationToken));
        // A profile with no cache, history or storage files yields an empty group that this filter
        // removes, so the returned list can be empty.
        return groups.Where(group => group.Items.Count > 0).ToList();
    }

    /// <summary>
    /// The profile label comes from the folder name: "Default" under Chrome gives "Chrome 浏览器",
    /// while "Profile 1" gives "Chrome - Profile 1".
    /// </summary>
    internal async Task<CleanFileGroup> ScanBrowserProfileAsync(
        string browserName,
        string sourceApp,
        string profilePath,
        IProgress<ScanProgressInfo>? progress,
        CleanScanContext context,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            var items = new List<CleanFileItem>();
            var profileName = Path.GetFileName(profilePath);
            var profileLabel = string.Equals(profileName, "Default", StringComparison.OrdinalIgnoreCase)
                ? $"{browserName} 浏览器"
                : $"{browserName} - {profileName}";

            // All five cache locations are passed as they are, whether or not they exist, and the
            // filter accepts every file found under them.
            items.AddRange(ScanPaths(
                GetBrowserCachePaths(profilePath),
                context,
                progress,
                _ => true,
                file => CreateItem(file.Name, file.FullName, "浏览器缓存", file.Length, file.LastWriteTime, CleanRiskLevel.Safe, "浏览器缓存可安全清理，关闭浏览器后效果更好。", SuggestClean, true, false, false, false, sourceApp),
                warnings,
                cancellationToken));

            // Each single file is checked for existence inside TryAddBrowserFile, so Cookies and
            // Network/Cookies both become items when both are present.
            TryAddBrowserFile(items, Path.Combine(profilePath, "History"), "History", sourceApp, CleanRiskLevel.High, "删除后浏览记录将消失。", affectsLogin: false, true, warnings);
            TryAddBrowserFile(items, Path.Combine(profilePath, "Cookies"), "Cookies", sourceApp, CleanRiskLevel.High, "删除后网站可能需要重新登录。", affectsLogin: true, true, warnings);
            TryAddBrowserFile(items, Path.Combine(profilePath, "Network", "Cookies"), "Network Cookies", sourceApp, CleanRiskLevel.High, "删除后网站可能需要重新登录。", affectsLogin: true, true, warnings);
            TryAddBrowserFile(items, Path.Combine(profilePath, "Top Sites"), "Top Sites", sourceApp, CleanRiskLevel.Medium, "删除后新标签页常用网站记录会重建。", affectsLogin: false, true, warnings);
            // Folder items are created with defaultSelected set to false, unlike cache items,
            // which pass true in the same argument position.
            TryAddDirectoryItems(items, Path.Combine(profilePath, "Sessions"), "Sessions", sourceApp, CleanRiskLevel.High, "会影响当前浏览器会话恢复。", false, true, warnings, context, progress, cancellationToken);
            TryAddDirectoryItems(items, Path.Combine(profilePath, "Session Storage"), "Session Storage", sourceApp, CleanRiskLevel.High, "可能影响网站会话状态。", false, true, warnings, context, progress, cancellationToken);
            TryAddDirectoryItems(items, Path.Combine(profilePath, "Local Storage"), "Local Storage", sourceApp, CleanRiskLevel.High, "可能影响网站本地数据。", false, true, warnings, context, progress, cancellationToken);

            // Items are ordered largest first, and the group is anchored at the profile folder
            // itself.
            return CreateGroup(profileLabel, "隐私清理", profilePath, CleanRiskLevel.High, SuggestCheck, items.OrderByDescending(item => item.SizeBytes), true);
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CleanFileGroup> ScanSystemPrivacyGroupAsync(
        IProgress<ScanProgressInfo>? progress,
        CleanScanContext context,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            var items = new List<CleanFileItem>();
            // Recent lives under roaming ApplicationData, while the Explorer folder and the
            // per-user WER folder are under LocalApplicationData.
            var recentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent");
            var explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Explorer");
            var crashReportLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "WER");
            var crashReportMachine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER");

            items.AddRange(ScanPaths(
                new[] { recentPath },
                context,
                progress,
                _ => true,
                file => CreateItem(file.Name, file.FullName, "Recent", file.Length, file.LastWriteTime, CleanRiskLevel.High, "会暴露最近打开文件记录。", SuggestCheck, false, true, true, false, "Windows"),
                warnings,
                cancellationToken));

            // The filter keeps only thumbcache databases: "thumbcache_256.db" passes,
            // "iconcache_256.db" fails the prefix and "thumbcache_idx.tmp" fails the extension.
            items.AddRange(ScanPaths(
                new[] { explorerPath },
                context,
                progress,
                file => Path.GetFileName(file.FullName).StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase) && file.Extension.Equals(".db", StringComparison.OrdinalIgnoreCase),
                file => CreateItem(file.Name, file.FullName, "缩略图缓存", file.Length, file.LastWriteTime, CleanRiskLevel.Safe, "Explorer 缩略图缓存可安全清理。", SuggestClean, true, false, false, false, "Windows"),
                warnings,
                cancellationToken));

            // Error reports are collected from both the per-user and the machine-wide WER folders
            // into one list.
            items.AddRange(ScanPaths(
                new[] { crashReportLocal, crashReportMachine },
                context,
                progress,
                _ => true,
                file => CreateItem(file.Name, file.FullName, "崩溃报告", file.Length, file.LastWriteTime, CleanRiskLevel.Low, "崩溃报告和错误收集文件，可按需清理。", SuggestClean, true, false, false, false, "Windows"),
                warnings,
                cancellationToken));

            // The group path is the Recent folder even though its items also come from the
            // Explorer and WER folders.
            return CreateGroup("系统隐私痕迹", "隐私清理", recentPath, CleanRiskLevel.High, SuggestCheck, items.OrderByDescending(item => item.SizeBytes));
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing file is skipped silently, and any exception from the existence check or FileInfo
    /// is recorded as "path: message" in warnings instead of ending the scan.
    /// </summary>
    private void TryAddBrowserFile(
        ICollection<CleanFileItem> items,
        string fullPath,
        string fileType,
        string sourceApp,
        CleanRiskLevel riskLevel,
        string riskMessage,
        bool affectsLogin,
        bool isPrivacyRelated,
        List<string> warnings)
    {
        try
        {
            if (!File.Exists(fullPath))
            {
                return;
            }

            var info = new FileInfo(fullPath);
            // The flag is passed as isPrivacyRelated || affectsLogin, so a cookie file with
            // affectsLogin true is flagged even if isPrivacyRelated were false.
            items.Add(CreateItem(info.Name, info.FullName, fileType, info.Length, info.LastWriteTime, riskLevel, riskMessage, SuggestCheck, false, true, isPrivacyRelated || affectsLogin, false, sourceApp));
        }
        catch (Exception ex)
        {
            warnings.Add($"{fullPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds one item per file that ScanPaths yields for an existing folder, and reuses the caller's
    /// risk data and selection default for every item.
    /// </summary>
    private void TryAddDirectoryItems(
        ICollection<CleanFileItem> items,
        string fullPath,
        string fileType,
        string sourceApp,
        CleanRiskLevel riskLevel,
        string riskMessage,
        bool defaultSelected,
        bool isPrivacyRelated,
        List<string> warnings,
        CleanScanContext context,
        IProgress<ScanProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        // A missing folder returns early, before ScanPaths is called.
        if (!Directory.Exists(fullPath))
        {
            return;
        }

        // There is no try/catch here, unlike in TryAddBrowserFile, so anything ScanPaths throws
        // reaches ScanBrowserProfileAsync.
        foreach (var item in ScanPaths(
            new[] { fullPath },
            context,
            progress,
            _ => true,
            file => CreateItem(file.Name, file.FullName, fileType, file.Length, file.LastWriteTime, riskLevel, riskMessage, SuggestCheck, defaultSelected, true, isPrivacyRelated, false, sourceApp),
            warnings,
            cancellationToken))
        {
            // Items are added one at a time because the target is typed as ICollection, which has
            // no AddRange.
            items.Add(item);
        }
    }

    /// <summary>
    /// Chromium-style browsers keep "User Data" under LocalApplicationData, while both Opera
    /// entries sit under roaming ApplicationData. Opera GX reports "Opera" as its source app but
    /// keeps its own display name.
    /// </summary>
    private static IEnumerable<(string Name, string SourceApp, string Path)> GetBrowserRoots()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return ("Chrome", "Chrome", Path.Combine(localAppData, "Google", "Chrome", "User Data"));
        yield return ("Edge", "Edge", Path.Combine(localAppData, "Microsoft", "Edge", "User Data"));
        yield return ("Brave", "Brave", Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data"));
        yield return ("Opera", "Opera", Path.Combine(appData, "Opera Software", "Opera Stable"));
        yield return ("Opera GX", "Opera", Path.Combine(appData, "Opera Software", "Opera GX Stable"));
    }

    private static IEnumerable<string> GetBrowserProfiles(string userDataRoot)
    {
        // A blank or missing root yields no profiles, so a browser that is not installed is
        // skipped with no warning.
        if (string.IsNullOrWhiteSpace(userDataRoot) || !Directory.Exists(userDataRoot))
        {
            return Enumerable.Empty<string>();
        }

        // A root that already holds profile markers is treated as the single profile, and its
        // subfolders are not searched.
        if (LooksLikeBrowserProfile(userDataRoot))
        {
            return new[] { userDataRoot };
        }

        // Reparse-point folders are skipped. Names sort case-insensitively by ordinal, so "Profile
        // 10" comes before "Profile 2", and only the first twenty are kept. ToList enumerates the
        // folder here, inside this call.
        return Directory.EnumerateDirectories(userDataRoot, "*", SearchOption.TopDirectoryOnly)
            .Where(path => !FileSafetyHelper.IsReparsePoint(path) && LooksLikeBrowserProfile(path))
            .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToList();
    }

    /// <summary>
    /// Any one of the five markers is enough, so a folder holding only a Code Cache directory
    /// counts as a profile.
    /// </summary>
    private static bool LooksLikeBrowserProfile(string path)
    {
        return Directory.Exists(Path.Combine(path, "Cache")) ||
               Directory.Exists(Path.Combine(path, "Code Cache")) ||
               File.Exists(Path.Combine(path, "History")) ||
               File.Exists(Path.Combine(path, "Cookies")) ||
               File.Exists(Path.Combine(path, "Network", "Cookies"));
    }

    /// <summary>
    /// Paths are yielded lazily, and whether each one exists is left to ScanPaths.
    /// </summary>
    private static IEnumerable<string> GetBrowserCachePaths(string profilePath)
    {
        yield return Path.Combine(profilePath, "Cache");
        yield return Path.Combine(profilePath, "Code Cache");
        yield return Path.Combine(profilePath, "GPUCache");
        yield return Path.Combine(profilePath, "Service Worker", "CacheStorage");
        yield return Path.Combine(profilePath, "Media Cache");
    }
}
