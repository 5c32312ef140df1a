/*
 * Builds the catalogue of cache folders that can be moved out of the user's application data, and
 * turns one user-chosen C: folder into an extra entry. BuildPresets pairs each cache path with a
 * key, a display name and a '|'-separated list of process names. Custom runs a chosen path through
 * ValidatePathSyntax and then through the protected-folder, private-name, personal-folder,
 * AppData-cache and self-made-folder rules, throwing IOException at the first rule that fails. For
 * paths under AppData, Custom calls BuildPresets to borrow the process names of presets whose app
 * folder contains the path.
 */
using System.IO;
using CPanCleaner.Models;

namespace CPanCleaner.Services;

internal static class AppDataMigrationCatalog
{
    /// <summary>
    /// Each call reads the special-folder paths again and returns a new list. Entries appear in the
    /// order of the calls below.
    /// </summary>
    internal static List<AppDataMigrationApp> BuildPresets()
    {
        var result = new List<AppDataMigrationApp>();
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Adds three entries under one profile folder, ending in Cache, Code Cache and GPUCache,
        // with the keys key, key-code and key-gpu. For example, ("discord", …, "discord", …)
        // yields discord, discord-code and discord-gpu, with sources roaming\discord\Cache and so
        // on. Each label is the leaf name.
        static void electron(string key, string app, string root, string relative, string processes, List<AppDataMigrationApp> output)
        {
            add(key, app, root, Path.Combine(relative, "Cache"), processes, output);
            add(key + "-code", app, root, Path.Combine(relative, "Code Cache"), processes, output);
            add(key + "-gpu", app, root, Path.Combine(relative, "GPUCache"), processes, output);
        }
        electron("vscode", "Visual Studio Code", roaming, "Code", "Code", result);
        // CachedData is added on its own for only some presets, and its label falls back to the
        // leaf name "CachedData".
        add("vscode-data", "Visual Studio Code", roaming, "Code\\CachedData", "Code", null, result);
        electron("cursor", "Cursor", roaming, "Cursor", "Cursor", result);
        add("cursor-data", "Cursor", roaming, "Cursor\\CachedData", "Cursor", null, result);
        electron("vscode-insiders", "VS Code Insiders", roaming, "Code - Insiders", "Code - Insiders", result);
        electron("discord", "Discord", roaming, "discord", "Discord", result);
        electron("slack", "Slack", roaming, "Slack", "slack", result);
        electron("notion", "Notion", roaming, "Notion", "Notion", result);
        electron("obsidian", "Obsidian", roaming, "obsidian", "Obsidian", result);
        electron("teams", "Teams 经典版", roaming, "Microsoft\\Teams", "Teams", result);
        // Several executables can share one entry, separated by '|'. Custom splits them on that
        // character.
        electron("thunder", "迅雷", roaming, "Thunder", "Thunder|ThunderPlatform|ThunderStart", result);
        // These presets point at the Default profile, and Custom steps up past a folder named
        // Default so that other profiles under User Data also match.
        electron("chrome", "Chrome 默认配置", localAppData, "Google\\Chrome\\User Data\\Default", "chrome", result);
        electron("edge", "Edge 默认配置", localAppData, "Microsoft\\Edge\\User Data\\Default", "msedge", result);
        electron("brave", "Brave 默认配置", localAppData, "BraveSoftware\\Brave-Browser\\User Data\\Default", "brave", result);
        electron("quark", "夸克默认配置", localAppData, "Quark\\User Data\\Default", "quark", result);
        add("wps-photo", "WPS 图片", roaming, "kingsoft\\office6\\photo\\cache", "wps|et|wpp|wpsphoto|wpscloudsvr", null, result);
        add("cloudmusic", "网易云音乐", localAppData, "Netease\\CloudMusic\\Cache\\Cache", "cloudmusic", null, result);
        add("spotify", "Spotify 桌面版", localAppData, "Spotify\\Storage", "Spotify", null, result);
        add("adobe-media", "Adobe 音视频", roaming, "Adobe\\Common\\Media Cache Files",
            "Adobe Premiere Pro|AfterFX|Adobe Media Encoder|Adobe Audition|dynamiclinkmediaserver", null, result);
        add("adobe-media-index", "Adobe 音视频", roaming, "Adobe\\Common\\Media Cache",
            "Adobe Premiere Pro|AfterFX|Adobe Media Encoder|Adobe Audition|dynamiclinkmediaserver", null, result);
        add("adobe-camera-raw", "Adobe Camera Raw", localAppData, "Adobe\\CameraRaw\\Cache",
            "Photoshop|Lightroom|Lightroom Classic|Bridge", null, result);
        add("steam-web", "Steam", localAppData, "Steam\\htmlcache", "steam|steamwebhelper", null, result);
        add("nuget", "NuGet", localAppData, "NuGet\\v3-cache", "dotnet|nuget|devenv|MSBuild", null, result);
        add("npm", "npm", localAppData, "npm-cache", "node|npm", null, result);
        add("yarn", "Yarn Classic", localAppData, "Yarn\\Cache", "node|yarn", null, result);
        add("pip", "pip", localAppData, "pip\\Cache", "python|pythonw|pip", null, result);
        return result;
    }

    /// <summary>
    /// 只校验和规范用户所选的子目录，不在配置阶段创建任何 C 盘目录。
    /// </summary>
    internal static AppDataMigrationApp Custom(string input)
    {
        // ValidatePathSyntax guarantees a "C:\" prefix and no trailing separator, so parts[0] is
        // the top-level folder on C:.
        string path = ValidatePathSyntax(input);
        string[] parts = path[3..].Split('\\');
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A reserved top-level name is allowed only strictly under the user profile, which itself
        // sits under such a name. Anything within the system, program or shared data folders fails
        // whatever else holds.
        if ((ReservedFolders.Contains(parts[0]) && !IsBelow(path, userProfile))
            || new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData }
                .Select(folder => Environment.GetFolderPath(folder)).Any(root => FileSafetyHelper.IsWithin(path, root)))
            throw new IOException("系统目录、软件安装目录和其他用户的目录受保护。");

        // Every segment is checked, so one hidden-style segment (leading '.' or '$'), private name
        // or listed prefix rejects the whole path.
        if (parts.Any(part => part.StartsWith('.') || part.StartsWith('$')
            || part.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase)
            || part.StartsWith("Magua-AppData-", StringComparison.OrdinalIgnoreCase)
            || part.Contains(".Magua-", StringComparison.OrdinalIgnoreCase)
            || PrivateFolders.Contains(part)))
            throw new IOException("请选择独立数据目录，云同步、凭据及搬迁记录目录受保护。");
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Blank results are dropped so that no check below compares against an empty root.
        var personalRoots = PersonalFolders().Where(root => !string.IsNullOrWhiteSpace(root)).ToList();
        // The arguments are swapped compared with the other checks: this rejects a chosen path
        // that equals or contains a personal folder. Subfolders of a personal folder pass on.
        if (personalRoots.Any(root => FileSafetyHelper.IsWithin(root, path)))
            throw new IOException("整个桌面、下载、文档、图片、音乐和视频请使用个人目录迁移。");
        // Local AppData is tried first, and the first root that strictly contains the path wins.
        string[] knownRoots = [localAppData, roaming];
        string? containingRoot = knownRoots.FirstOrDefault(root => IsBelow(path, root));
        if (containingRoot is not null)
        {
            string[] segments = Path.GetRelativePath(containingRoot, path).Split('\\');
            // For example, a path under User Data ending in Profile 2\Cache splits into five
            // segments. AsSpan(8) skips "Profile " and parses "2". This is the only way past the
            // excluded first segments below.
            bool edgeProfileCache = segments.Length == 5 && IsBelow(path, Path.Combine(localAppData, "Microsoft\\Edge\\User Data"))
                && segments[3].StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(segments[3].AsSpan(8), out _);
            // The path needs at least two levels below the AppData root and a cache leaf. For
            // example, roaming\Cache fails the length check, and roaming\Temp\x\Cache fails the
            // first-segment list.
            if (segments.Length < 2 || !CacheNames.Contains(segments[^1])
                || (!edgeProfileCache && new[] { "Microsoft", "Packages", "Programs", "Temp", "ConnectedDevicesPlatform", "Comms" }.Contains(segments[0], StringComparer.OrdinalIgnoreCase)))
                throw new IOException("AppData 自选目录支持第三方软件的缓存子目录，如 Cache、Code Cache、GPUCache 或 Media Cache。");
        }
        else if (!personalRoots.Any(root => IsBelow(path, root)))
        {
            // Outside AppData and the personal folders, only subfolders of a self-made top-level
            // C: folder are accepted: at least two segments, a top folder that is not reserved,
            // and nothing inside the profile.
            if (parts.Length < 2 || ReservedFolders.Contains(parts[0]) || FileSafetyHelper.IsWithin(path, userProfile))
                throw new IOException("可选择个人资料文件夹内的子目录，或 C 盘自建数据文件夹的子目录。");
            // The top folder and every intermediate parent must pass the ownership check. The
            // target itself is checked only when it already exists and is not a reparse point, so
            // nothing is created here.
            string dataRoot = Path.Combine("C:\\", parts[0]);
            RequireOwnedDataRoot(dataRoot);
            // The loop stops on reaching dataRoot, because IsBelow is false for equal paths;
            // dataRoot was checked just above.
            for (string? parent = Path.GetDirectoryName(path); parent is not null && IsBelow(parent, dataRoot); parent = Path.GetDirectoryName(parent))
                RequireOwnedDataRoot(parent);
            if (Directory.Exists(path) && !FileSafetyHelper.IsReparsePoint(path))
                RequireOwnedDataRoot(path);
        }
        // Runs after both branches, so it also covers paths accepted under personal folders.
        // Environment variables that are unset or blank are skipped.
        foreach (string cloudRoot in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }
            .Select(name => Environment.GetEnvironmentVariable(name)).Where(value => !string.IsNullOrWhiteSpace(value)))
            if (FileSafetyHelper.IsWithin(path, cloudRoot!))
                throw new IOException("云同步目录请使用对应应用的迁移功能。");

        string key = CustomKey(path);
        // Paths outside AppData keep an empty process list.
        string processes = string.Empty;
        if (containingRoot is not null)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AppDataMigrationApp preset in BuildPresets())
            {
                // The parent of a preset source is its app folder, for example roaming\Code for
                // roaming\Code\Cache. For …\User Data\Default\Cache the step goes up twice, to
                // User Data.
                string appRoot = Path.GetDirectoryName(preset.SourcePath)!;
                if (Path.GetFileName(appRoot).Equals("Default", StringComparison.OrdinalIgnoreCase))
                    appRoot = Path.GetDirectoryName(appRoot)!;
                // Requiring appRoot to be strictly below the AppData root stops presets that sit
                // directly in the root, such as npm-cache, from attaching their processes to every
                // path.
                if (IsBelow(appRoot, containingRoot) && IsBelow(path, appRoot))
                    names.UnionWith(preset.ProcessName.Split('|', StringSplitOptions.RemoveEmptyEntries));
            }
            // The set removes case-insensitive duplicates. The joined order follows the set's
            // enumeration.
            processes = string.Join('|', names);
        }
        return new AppDataMigrationApp(key, "自选 · " + Path.GetFileName(path), path, processes);
    }

    /// <summary>
    /// Rejects blank, non-C: or bare "C:\" input, and input that GetFullPath would change (for
    /// example a ".." segment). It returns the input without its trailing separator.
    /// </summary>
    internal static string ValidatePathSyntax(string input)
    {
        if (string.IsNullOrWhiteSpace(input) || !input.StartsWith("C:\\", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(input, Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase) || input.Length <= 3)
            throw new IOException("请选择 C 盘上的完整实体目录。");
        string path = Path.TrimEndingDirectorySeparator(input);
        foreach (string segment in path[3..].Split('\\'))
        {
            // Only the part before the first dot is matched against device names, so "NUL.txt" is
            // rejected as well. A '~' rejects short-name aliases.
            string stem = segment.Split('.')[0];
            if (segment.Length == 0 || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || segment.Contains('~')
                || segment.EndsWith('.') || segment.EndsWith(' ') || System.Text.RegularExpressions.Regex.IsMatch(stem,
                "^(CON|PRN|AUX|NUL|(?:COM|LPT)[1-9¹²³])$", System.Text.RegularExpressions.RegexOptions.CultureInvariant
                | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                throw new IOException("目录名称包含设备名、别名或无效字符。");
        }
        return path;
    }

    /// <summary>
    /// Only the final segment is compared, case-insensitively.
    /// </summary>
    internal static bool IsCacheLeaf(string path) => CacheNames.Contains(Path.GetFileName(path));

    /// <summary>
    /// Strict containment: equal paths or a blank root give false, and otherwise IsWithin decides.
    /// </summary>
    private static bool IsBelow(string path, string root) => !string.IsNullOrWhiteSpace(root) && !path.Equals(root, StringComparison.OrdinalIgnoreCase) && FileSafetyHelper.IsWithin(path, root);

    private static IEnumerable<string> PersonalFolders()
    {
        foreach (Environment.SpecialFolder folder in new[] {
            Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyMusic })
            yield return Environment.GetFolderPath(folder);
        // Downloads comes from the migration service rather than a special folder. Callers filter
        // out blank values.
        yield return KnownFolderMigrationService.GetCurrentPath("Downloads");
    }

    /// <summary>
    /// The physical-directory check runs before the attributes and owner are read. The folder fails
    /// if it is hidden or system, or if its owner SID differs from the current user's.
    /// </summary>
    private static void RequireOwnedDataRoot(string root)
    {
        AppDataMigrationFileSystem.RequirePhysicalDirectory(root);
        FileAttributes attributes = File.GetAttributes(root);
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var owner = new DirectoryInfo(root).GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner)
            .GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
        if ((attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0
            || identity.User is null || !identity.User.Equals(owner))
            throw new IOException("C 盘自建数据目录的顶层文件夹须由当前用户拥有，并且是可见的普通文件夹。");
    }

    /// <summary>
    /// Upper-casing before hashing makes the key match the case-insensitive path comparisons. The
    /// result is "custom-" plus 64 lowercase hex characters.
    /// </summary>
    internal static string CustomKey(string path) => "custom-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).ToLowerInvariant();

    /// <summary>
    /// Leaf names accepted as cache folders under AppData, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> CacheNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cache", "Caches", "cache2", "Code Cache", "GPUCache", "ShaderCache", "GrShaderCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache", "CachedData", "GraphicsCache", "DerivedDataCache", "Media Cache", "Media Cache Files"
    };
    /// <summary>
    /// Names checked only as the top-level folder on C:.
    /// </summary>
    private static readonly HashSet<string> ReservedFolders = new(StringComparer.OrdinalIgnoreCase) {
        "Windows", "Windows.old", "Program Files", "Program Files (x86)", "Program Files (Arm)", "ProgramData",
        "Users", "Documents and Settings", "System Volume Information", "PerfLogs", "Recovery", "Boot", "EFI",
        "MSOCache", "ESD", "Intel", "AMD", "NVIDIA", "Config.Msi", "WindowsApps", "WpSystem", "Windows Kits", "Windows Installer", "XboxGames"
    };
    /// <summary>
    /// Names checked against every segment of a chosen path.
    /// </summary>
    private static readonly HashSet<string> PrivateFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "OneDrive", "Dropbox", "iCloudDrive", "Google Drive", "GoogleDrive", "BaiduSyncdisk", "CPanCleaner",
        "Credentials", "Crypto", "Protect", "Vault", "TokenBroker", "IdentityCache", "AAD.BrokerPlugin", "Login Data", "SystemCertificates",
        "Start Menu", "启动", "Startup", "Solranex-AppData"
    };

    /// <summary>
    /// Passes a null label, so the display name uses the leaf folder name.
    /// </summary>
    private static void add(string key, string app, string root, string relative, string processes, List<AppDataMigrationApp> output) =>
        add(key, app, root, relative, processes, null, output);

    /// <summary>
    /// The display name is app + " · " + the label or leaf name. The source is root combined with
    /// the relative path.
    /// </summary>
    private static void add(string key, string app, string root, string relative, string processes,
        string? label, List<AppDataMigrationApp> output) => output.Add(new(key, app + " · " + (label ?? Path.GetFileName(relative)), Path.Combine(root, relative), processes));
}
