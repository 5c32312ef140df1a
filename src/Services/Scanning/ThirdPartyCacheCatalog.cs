using System.IO;

namespace CPanCleaner.Services.Scanning;

/// <summary>
/// Paths are relative: LocalPaths to local app data and RoamingPaths to roaming app data. Segments
/// must be separated by backslashes, because Expand splits only on '\\'. Any segment may hold '*'
/// or '?'.
/// </summary>
internal sealed record ThirdPartyCacheRule(
    string Name,
    string Description,
    IReadOnlyList<string> LocalPaths,
    IReadOnlyList<string> RoamingPaths,
    bool RequiresConfirmation = false);

internal static class ThirdPartyCacheCatalog
{
    internal const string ItemKeyPrefix = "ThirdPartyCache:";

    private const string WebDescription = "网页、脚本及图形缓存，重新打开软件时会按需生成。";
    private const string EditorDescription = "编辑器界面和编译后的运行时代码缓存。";
    private static readonly string[] WebCacheLeaves =
    [
        "Cache",
        "Code Cache",
        "GPUCache",
        "DawnCache",
        "DawnGraphiteCache",
        "DawnWebGPUCache"
    ];

    /// <summary>
    /// Built once, when the class is first used, and shared as a read-only list.
    /// </summary>
    internal static IReadOnlyList<ThirdPartyCacheRule> Rules { get; } = BuildRules();

    private static List<ThirdPartyCacheRule> BuildRules()
    {
        var rules = new List<ThirdPartyCacheRule>();
        rules.Add(new(
            "WPS Office",
            "图片预览和预览按钮图标缓存。",
            Array.Empty<string>(),
            ["kingsoft\\office6\\photo\\cache", "kingsoft\\wpsphoto+\\cache\\wpspreview_func_icon"]));
        rules.Add(new(
            "网易云音乐",
            "本地播放器的可重新下载的播放缓存。",
            ["Netease\\CloudMusic\\Cache\\Cache"], Array.Empty<string>()));
        rules.Add(new(
            "夸克浏览器",
            "默认配置的网页、图形和播放列表缩略图缓存。",
            [.. WebCaches("Quark\\User Data\\Default"), "Quark\\User Data\\ShaderCache"],
            ["Quark\\Cache\\play_list_thumbnail"]));
        rules.Add(new("经典 Microsoft Teams", WebDescription, WebCaches("Microsoft\\Teams"), WebCaches("Microsoft\\Teams")));
        rules.Add(new(
            "新版 Microsoft Teams", WebDescription,
            WebCaches("Packages\\MSTeams_8wekyb3d8bbwe\\LocalCache\\Microsoft\\MSTeams\\EBWebView\\Default"),
            Array.Empty<string>()));
        rules.Add(new(
            "Steam",
            "商店和社区网页缓存。",
            [.. WebCaches("Steam\\htmlcache"), .. WebCaches("Steam\\htmlcache\\Default")],
            Array.Empty<string>()));
        rules.Add(new(
            "Epic Games Launcher", "启动器商店的网页缓存。",
            [
                .. WebCaches("EpicGamesLauncher\\Saved\\webcache"),
                .. WebCaches("EpicGamesLauncher\\Saved\\webcache_????"),
                .. WebCaches("EpicGamesLauncher\\Saved\\webcache\\Default"),
                .. WebCaches("EpicGamesLauncher\\Saved\\webcache_????\\Default")
            ], Array.Empty<string>()));
        rules.Add(new(
            "战网 Battle.net",
            "启动器内嵌浏览器的网页缓存。",
            [.. WebCaches("Battle.net\\BrowserCaches"), .. WebCaches("Battle.net\\BrowserCaches\\*")],
            Array.Empty<string>()));
        // This builds 32 single '?' wildcards, so it matches only a profile folder whose name is
        // exactly 32 characters long.
        rules.Add(new(
            "微信开发者工具", "开发者工具内嵌浏览器的网页、脚本和图形缓存。",
            WebCaches(Path.Combine("微信开发者工具\\User Data", new('?', 32), "Default")), Array.Empty<string>()));
        rules.Add(new(
            "Figma Desktop", WebDescription, Array.Empty<string>(),
            [
                .. WebCaches("Figma"),
                .. WebCaches("Figma\\DesktopProfile"),
                .. WebCaches("Figma\\DesktopProfile\\v*"),
                .. WebCaches("Figma\\DesktopProfile\\v*\\Default")
            ]));
        rules.Add(new(
            "Adobe 共享媒体缓存",
            "Premiere Pro、After Effects 和 Media Encoder 的媒体缓存文件。再次打开项目可能需要重新生成波形或音频。",
            Array.Empty<string>(), ["Adobe\\Common\\Media Cache Files"], true));
        rules.Add(new(
            "Adobe Camera Raw",
            "原始照片的渲染缓存。",
            ["Adobe\\CameraRaw\\Cache", "Adobe\\CameraRaw\\Cache2"], Array.Empty<string>(), true));
        // There are three wildcard segments here, and Expand resolves them one level at a time.
        rules.Add(new(
            "Autodesk AutoCAD",
            "按已安装年份、版本和语言查找图形显示缓存。",
            ["Autodesk\\AutoCAD 20??\\R*.*\\???\\GraphicsCache"], Array.Empty<string>(), true));
        rules.Add(new(
            "Autodesk Revit",
            "Revit 主页的网页和图形缓存。",
            [
                .. WebCaches("Autodesk\\Revit\\Autodesk Revit 20??\\CefCache"),
                .. WebCaches("Autodesk\\Revit\\Autodesk Revit 20??\\CefCache\\Default")
            ], Array.Empty<string>()));
        rules.Add(new(
            "Unreal Engine",
            "旧版文件系统 DDC 的派生资源，重新打开项目时可能需较长时间生成。",
            ["UnrealEngine\\Common\\DerivedDataCache"], Array.Empty<string>(), true));
        rules.Add(new(
            "NuGet", "用于包索引和下载的 HTTP 缓存。", ["NuGet\\v3-cache", "NuGet\\Cache"], Array.Empty<string>(), true));
        rules.Add(new(
            "pip", "Python 安装包的 HTTP 和 wheel 缓存。",
            ["pip\\Cache\\http", "pip\\Cache\\http-v2", "pip\\Cache\\wheels"], Array.Empty<string>(), true));
        rules.Add(new(
            "npm", "包下载缓存和诊断日志。", ["npm-cache\\_cacache", "npm-cache\\_logs"],
            ["npm-cache\\_cacache", "npm-cache\\_logs"], true));
        rules.Add(new(
            "Yarn Classic", "Yarn Classic 缓存的下载包，离线安装可能需先重新联网。",
            ["Yarn\\Cache\\v?"], Array.Empty<string>(), true));
        rules.Add(new(
            "Go", "Go 编译缓存。下次编译可能耗时更长。", ["go-build"], Array.Empty<string>(), true));

        foreach (var (name, folder) in new (string Name, string Folder)[]
        {
            ("Visual Studio Code", "Code"),
            ("Visual Studio Code Insiders", "Code - Insiders"),
            ("Cursor", "Cursor"),
            ("Trae", "Trae"),
            ("Trae 中国版", "Trae CN"),
            ("腾讯 CodeBuddy", "CodeBuddy"),
            ("腾讯 WorkBuddy", "WorkBuddy"),
            ("Google Antigravity", "Antigravity")
        })
        {
            rules.Add(new(
                name, EditorDescription, Array.Empty<string>(),
                [.. WebCaches(folder), $"{folder}\\CachedData"]));
        }

        foreach (var (name, folder) in new (string Name, string Folder)[]
        {
            ("百度网盘", "BaiduNetdisk"),
            ("迅雷", "Thunder"),
            ("抖音", "douyin"),
            ("DeepSeek 桌面版", "@deepseek-ai\\dsh-desktop"),
            ("GitHub Desktop", "GitHub Desktop"),
            ("Discord", "discord"),
            ("Slack", "Slack"),
            ("Notion", "Notion"),
            ("Obsidian", "obsidian"),
            ("Postman", "Postman")
        })
        {
            rules.Add(new(name, WebDescription, Array.Empty<string>(), WebCaches(folder)));
        }

        foreach (var (name, folder) in new (string Name, string Folder)[]
        {
            ("豆包", "Doubao\\User Data"),
            ("千问", "Qianwen\\User Data"),
            ("夸克网盘", "QuarkCloudDrive\\User Data"),
            ("腾讯元宝", "com.tencent.yuanbao\\EBWebView")
        })
        {
            // This covers the Default profile and every extra "Profile *" folder beside it.
            rules.Add(new(
                name, WebDescription, Array.Empty<string>(),
                [
                    .. WebCaches(Path.Combine(folder, "Default")),
                    .. WebCaches(Path.Combine(folder, "Profile *"))
                ]));
        }

        foreach (var (name, appFolders) in new (string Name, string[] Folders)[]
        {
            ("IntelliJ IDEA", ["IntelliJIdea", "IdeaIC"]),
            ("PyCharm", ["PyCharm", "PyCharmCE"]),
            ("WebStorm", ["WebStorm"]),
            ("PhpStorm", ["PhpStorm"]),
            ("Rider", ["Rider"]),
            ("CLion", ["CLion"]),
            ("GoLand", ["GoLand"]),
            ("DataGrip", ["DataGrip"]),
            ("RubyMine", ["RubyMine"])
        })
        {
            // "20??.?" matches a folder suffix of "20" plus two characters, a dot and one more
            // character. Both caches and index are listed for each edition's folder name.
            var paths = appFolders
                .Select(folder => $"JetBrains\\{folder}20??.?\\caches")
                .Concat(appFolders.Select(folder => $"JetBrains\\{folder}20??.?\\index"))
                .ToArray();
            rules.Add(new(name, "IDE 的索引和缓存。下次打开可能需要重新索引。", paths, Array.Empty<string>(), true));
        }

        return rules;
    }

    /// <summary>
    /// Produces one path for each of the six leaf names under the given profile folder.
    /// </summary>
    private static string[] WebCaches(string profile) =>
        WebCacheLeaves.Select(leaf => Path.Combine(profile, leaf)).ToArray();

    internal static IReadOnlyList<string> ResolvePaths(
        ThirdPartyCacheRule rule, string localAppData, string appData, string driveRoot, CancellationToken token)
    {
        // Overlapping patterns can resolve to the same folder. The case-insensitive set keeps one
        // entry per folder, in line with how Windows compares names.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (baseDirectory, patterns) in new[]
        {
            (localAppData, rule.LocalPaths), (appData, rule.RoamingPaths)
        })
        {
            // A base directory that is relative or outside driveRoot is skipped, so every result
            // lies on that drive.
            if (!Path.IsPathFullyQualified(baseDirectory) ||
                !FileSafetyHelper.IsWithin(baseDirectory, driveRoot))
            {
                continue;
            }

            foreach (var pattern in patterns)
            {
                token.ThrowIfCancellationRequested();
                foreach (var path in Expand(baseDirectory, pattern, token))
                    paths.Add(path);
            }
        }
        // The output is sorted so the same disk state always gives the same order.
        return paths.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Resolves the first wildcard segment to real directories, then recurses on the rest of the
    /// pattern. With "JetBrains\\Rider20??.?\\caches", the parent is "JetBrains\\", the segment is
    /// "Rider20??.?", and each match is expanded with the remainder "caches".
    /// </summary>
    private static IEnumerable<string> Expand(string basePath, string pattern, CancellationToken token)
    {
        var wildcard = pattern.IndexOfAny(['*', '?']);
        if (wildcard < 0)
        {
            var exact = Path.Combine(basePath, pattern);
            // Without a wildcard, a path counts only if the folder exists and no link or junction
            // lies on its path.
            if (Directory.Exists(exact) && !FileSafetyHelper.HasReparsePointInPath(exact))
                yield return exact;
            yield break;
        }

        // If there is no backslash before the wildcard, LastIndexOf returns -1, so parentLength
        // becomes 0 and the parent is basePath itself.
        var parentLength = pattern.LastIndexOf('\\', wildcard) + 1;
        var segmentEnd = pattern.IndexOf('\\', wildcard);
        var parent = Path.Combine(basePath, pattern[..parentLength]);
        if (!Directory.Exists(parent))
            yield break;
        if (FileSafetyHelper.HasReparsePointInPath(parent))
            yield break;

        var segment = segmentEnd < 0 ? pattern[parentLength..] : pattern[parentLength..segmentEnd];
        IEnumerable<string> matches;
        // The directories are gathered eagerly inside the try block, because C# forbids yield
        // return inside a try that has a catch. A folder that cannot be read simply yields
        // nothing.
        try
        {
            matches = Directory.GetDirectories(
                parent, segment,
                new EnumerationOptions
                {
                    MatchType = MatchType.Simple,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint
                });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (var match in matches)
        {
            token.ThrowIfCancellationRequested();
            // When the last segment had the wildcard, the remainder is empty. The recursive call
            // then checks the match itself as an exact path.
            var remainder = segmentEnd < 0 ? string.Empty : pattern[(segmentEnd + 1)..];
            foreach (var path in Expand(match, remainder, token))
                yield return path;
        }
    }
}
