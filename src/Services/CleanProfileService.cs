/*
 * Supplies the fixed catalogue of cleanup categories. Each one pairs a target path with Chinese
 * display text (risk, suggestion, group, sample files) and two flags, DefaultSelected and
 * IsDeepClean. The service holds no state. Per-user folders are resolved through
 * Environment.GetFolderPath, or Path.GetTempPath, each time an entry is built, while system
 * locations are literal C: paths. PrimaryPath is not unique across entries, so Key is the field
 * that tells entries apart.
 */
using CPanCleaner.Models;
using System.Collections.Generic;

namespace CPanCleaner.Services;

public sealed class CleanProfileService
{
    /// <summary>
    /// Iterator method: nothing runs until the caller enumerates, and each pass builds new
    /// CleanCategory objects, so changes made to returned objects do not show up on the next call.
    /// The order of the yield statements is the order callers receive.
    /// </summary>
    public IEnumerable<CleanCategory> GetCategories()
    {
        // Literal path on C:, not looked up through Environment like the per-user entries below.
        // IsDeepClean is not set, so it keeps CleanCategory's default.
        yield return new CleanCategory
        {
            Key = "WindowsTemp",
            Name = "系统临时文件",
            Description = "Windows 运行过程中产生的临时文件。",
            FileSource = "系统缓存",
            RiskLevel = "安全",
            RiskDescription = "系统需要时会自动重新生成这些临时文件。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = @"C:\Windows\Temp",
            SampleFilesText = "temp*.tmp、cab_*.tmp、安装残留目录",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE9F1",
            DefaultSelected = true
        };

        // Path.GetTempPath is read when this entry is built and comes from the TMP/TEMP
        // environment variables. Unlike the Path.Combine results elsewhere, it ends with a
        // directory separator.
        yield return new CleanCategory
        {
            Key = "UserTemp",
            Name = "当前用户临时文件",
            Description = "当前账户使用过程中留下的缓存与临时内容。",
            FileSource = "用户缓存",
            RiskLevel = "安全",
            RiskDescription = "仅删除临时文件，通常不会影响日常使用。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.GetTempPath(),
            SampleFilesText = "应用临时缓存、解压残留、安装临时文件",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE8B7",
            DefaultSelected = true
        };

        // Verbatim string, so the $ in $Recycle.Bin is a literal character, not interpolation.
        // RiskLevel is 安全 even though RiskDescription says the contents will no longer be kept.
        yield return new CleanCategory
        {
            Key = "RecycleBin",
            Name = "回收站",
            Description = "已删除但仍占用空间的文件。",
            FileSource = "回收站",
            RiskLevel = "安全",
            RiskDescription = "清空后需从备份恢复，回收站内容将不再保留。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = @"C:\$Recycle.Bin",
            SampleFilesText = "已删除文档、图片、压缩包等回收站内容",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE74D",
            DefaultSelected = true
        };

        // PrimaryPath is the Explorer folder as a whole. The thumbcache_*.db and iconcache_*.db
        // patterns appear only in SampleFilesText, not in the path.
        yield return new CleanCategory
        {
            Key = "ThumbnailCache",
            Name = "缩略图缓存",
            Description = "资源管理器生成的图片和视频缩略图缓存。",
            FileSource = "系统缓存",
            RiskLevel = "安全",
            RiskDescription = "缩略图会在浏览文件时自动重新生成。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Explorer"),
            SampleFilesText = "thumbcache_*.db、iconcache_*.db",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE91B",
            DefaultSelected = true
        };

        // Targets the whole Default profile folder of this browser under LocalApplicationData. The
        // cache subfolders it refers to are named only in SampleFilesText.
        yield return new CleanCategory
        {
            Key = "EdgeCache",
            Name = "浏览器缓存",
            Description = "Edge 浏览器缓存与网页残留文件。",
            FileSource = "浏览器缓存",
            RiskLevel = "安全",
            RiskDescription = "网页首次打开时可能稍慢，但不会影响账号本身。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data", "Default"),
            SampleFilesText = "Cache、Code Cache、GPUCache 等浏览缓存",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE8A5",
            DefaultSelected = true
        };

        // PrimaryPath is identical to that of BrowserHistoryCookies below. Anything that keys off
        // the path alone cannot tell these two apart, so code should use Key.
        yield return new CleanCategory
        {
            Key = "ChromeCache",
            Name = "Chrome 浏览器缓存",
            Description = "Chrome 浏览器缓存与网页残留文件。",
            FileSource = "浏览器缓存",
            RiskLevel = "安全",
            RiskDescription = "网页首次打开时可能稍慢，但不会影响账号本身。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", "Default"),
            SampleFilesText = "Cache、Code Cache、GPUCache 等浏览缓存",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE8A5",
            DefaultSelected = true
        };

        // Per-user shader cache folder under LocalApplicationData. It is preselected and in the
        // recommended group, like the other 安全 entries before it.
        yield return new CleanCategory
        {
            Key = "DirectXCache",
            Name = "图形缓存",
            Description = "显卡着色器与图形加速缓存。",
            FileSource = "图形缓存",
            RiskLevel = "安全",
            RiskDescription = "首次启动相关程序时可能重新生成缓存。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache"),
            SampleFilesText = "DirectX 着色器缓存、图形编译缓存",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE7F8",
            DefaultSelected = true
        };

        // First entry with IsDeepClean set, and the only 推荐清理 entry that sets it. It is also the
        // only entry whose AffectsRollbackText is 部分影响 (partial) rather than 是 or 否.
        yield return new CleanCategory
        {
            Key = "WindowsUpdateCleanup",
            Name = "Windows 更新清理",
            Description = "旧版更新备份与系统更新冗余组件。",
            FileSource = "系统更新",
            RiskLevel = "低风险",
            RiskDescription = "清理后部分旧更新组件将不再可回滚。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = @"C:\Windows\SoftwareDistribution",
            SampleFilesText = "下载的更新缓存、旧版补丁残留",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "部分影响",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE895",
            DefaultSelected = true,
            IsDeepClean = true
        };

        // DefaultSelected is set per entry, not derived from GroupName or RiskLevel. This 仅建议检查
        // entry starts unselected, while CrashDump in the same group starts selected.
        yield return new CleanCategory
        {
            Key = "WindowsLogsTemp",
            Name = "系统日志文件",
            Description = "系统运行日志、临时记录与诊断碎片。",
            FileSource = "系统日志",
            RiskLevel = "低风险",
            RiskDescription = "清理后不影响系统运行，只会减少历史日志可回看内容。",
            SuggestionAction = "建议检查",
            GroupName = "仅建议检查",
            PrimaryPath = @"C:\Windows\Logs",
            SampleFilesText = "CBS.log、DISM.log、系统诊断日志",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE8F1",
            DefaultSelected = false
        };

        // Preselected although its SuggestionAction is 建议检查. AutoCleanText still says it can be
        // cleaned automatically.
        yield return new CleanCategory
        {
            Key = "CrashDump",
            Name = "程序崩溃转储",
            Description = "应用异常退出后生成的诊断文件。",
            FileSource = "诊断文件",
            RiskLevel = "低风险",
            RiskDescription = "删除后将无法继续使用这些诊断文件排查旧问题。",
            SuggestionAction = "建议检查",
            GroupName = "仅建议检查",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps"),
            SampleFilesText = "*.dmp、应用崩溃诊断文件",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE783",
            DefaultSelected = true
        };

        // A literal system path under the NetworkService profile, not the current user's folders.
        // Reaching it depends on the running process's rights to that system location.
        yield return new CleanCategory
        {
            Key = "DeliveryOptimization",
            Name = "下载缓存",
            Description = "系统下载优化缓存与更新分发残留。",
            FileSource = "系统下载缓存",
            RiskLevel = "低风险",
            RiskDescription = "后续系统更新可能需要重新下载部分文件。",
            SuggestionAction = "建议检查",
            GroupName = "仅建议检查",
            PrimaryPath = @"C:\Windows\ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache",
            SampleFilesText = "Windows 更新下载缓存、分发优化缓存",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE896",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // PrimaryPath names a single file, MEMORY.DMP, not a folder, so consumers of PrimaryPath
        // receive both kinds. It is preselected despite its 中风险 level and 谨慎清理 group.
        yield return new CleanCategory
        {
            Key = "MemoryDump",
            Name = "系统内存转储",
            Description = "蓝屏或异常时保存的大体积诊断文件。",
            FileSource = "系统诊断",
            RiskLevel = "中风险",
            RiskDescription = "清理后将失去系统故障分析文件，排障信息会减少。",
            SuggestionAction = "谨慎清理",
            GroupName = "谨慎清理",
            PrimaryPath = @"C:\Windows\MEMORY.DMP",
            SampleFilesText = "MEMORY.DMP 系统内存转储文件",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE7BA",
            DefaultSelected = true,
            IsDeepClean = true
        };

        // Same risk, group and IsDeepClean as MemoryDump, but DefaultSelected is false, so the two
        // dump entries start in opposite states.
        yield return new CleanCategory
        {
            Key = "Minidump",
            Name = "系统小型转储",
            Description = "系统诊断用的小型故障记录。",
            FileSource = "系统诊断",
            RiskLevel = "中风险",
            RiskDescription = "清理后将失去部分系统故障记录。",
            SuggestionAction = "谨慎清理",
            GroupName = "谨慎清理",
            PrimaryPath = @"C:\Windows\Minidump",
            SampleFilesText = "Minidump 小型蓝屏转储文件",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE7BA",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // Profile-wide history and cookie entry with AffectsLoginStateText 是 (yes). Its path is
        // the same profile folder that ChromeCache uses. The entries that follow narrow it to
        // History and Cookies under that folder.
        yield return new CleanCategory
        {
            Key = "BrowserHistoryCookies",
            Name = "浏览器登录状态",
            Description = "浏览器历史记录、Cookie 与会话信息。",
            FileSource = "浏览器数据",
            RiskLevel = "高风险",
            RiskDescription = "网站登录状态、历史记录和部分会话信息可能会被移除。",
            SuggestionAction = "不建议自动清理",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", "Default"),
            SampleFilesText = "Cookies、History、Session Storage、Login Data",
            AffectsLoginStateText = "是",
            AffectsRollbackText = "否",
            AutoCleanText = "不建议自动清理",
            IconGlyph = "\uE814",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // PrimaryPath goes one level below the profile folder and ends at History. SampleFilesText
        // names further profile entries, but only the path gives a concrete location.
        yield return new CleanCategory
        {
            Key = "ChromeHistory",
            Name = "Chrome 浏览记录",
            Description = "Chrome 浏览历史与最近访问记录。",
            FileSource = "浏览器数据",
            RiskLevel = "高风险",
            RiskDescription = "清理后浏览历史将被删除，部分站点可能需要重新识别你的使用习惯。",
            SuggestionAction = "建议检查",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", "Default", "History"),
            SampleFilesText = "History、Visited Links、Top Sites",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "不建议自动清理",
            IconGlyph = "\uE81C",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // Counterpart of ChromeHistory under the same profile root, ending at Cookies. It is
        // marked as affecting login state (是), which the history entry is not.
        yield return new CleanCategory
        {
            Key = "ChromeCookies",
            Name = "Chrome Cookies",
            Description = "Chrome 网站登录 Cookie 与会话信息。",
            FileSource = "浏览器数据",
            RiskLevel = "高风险",
            RiskDescription = "清理后可能需要重新登录网站。",
            SuggestionAction = "建议检查",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", "Default", "Cookies"),
            SampleFilesText = "Cookies、Network Cookies",
            AffectsLoginStateText = "是",
            AffectsRollbackText = "否",
            AutoCleanText = "不建议自动清理",
            IconGlyph = "\uE72E",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // Same layout as ChromeHistory, but under the other browser's User Data folder. It also
        // has DefaultSelected false and IsDeepClean true, and only a shorter RiskDescription
        // differs.
        yield return new CleanCategory
        {
            Key = "EdgeHistory",
            Name = "Edge 浏览记录",
            Description = "Edge 浏览历史与最近访问记录。",
            FileSource = "浏览器数据",
            RiskLevel = "高风险",
            RiskDescription = "清理后浏览历史将被删除。",
            SuggestionAction = "建议检查",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data", "Default", "History"),
            SampleFilesText = "History、Visited Links、Top Sites",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "不建议自动清理",
            IconGlyph = "\uE81C",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // Same shape as ChromeCookies for the other browser: ends at Cookies,
        // AffectsLoginStateText 是, unselected by default.
        yield return new CleanCategory
        {
            Key = "EdgeCookies",
            Name = "Edge Cookies",
            Description = "Edge 网站登录 Cookie 与会话信息。",
            FileSource = "浏览器数据",
            RiskLevel = "高风险",
            RiskDescription = "清理后可能需要重新登录网站。",
            SuggestionAction = "建议检查",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data", "Default", "Cookies"),
            SampleFilesText = "Cookies、Network Cookies",
            AffectsLoginStateText = "是",
            AffectsRollbackText = "否",
            AutoCleanText = "不建议自动清理",
            IconGlyph = "\uE72E",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // Uses roaming ApplicationData, not LocalApplicationData. This entry and
        // WindowsOpenHistory resolve to the same Recent folder and use the same IconGlyph, so only
        // Key and the text fields separate them.
        yield return new CleanCategory
        {
            Key = "RecentFiles",
            Name = "最近打开文件记录",
            Description = "开始菜单与资源管理器保存的最近打开记录。",
            FileSource = "系统痕迹",
            RiskLevel = "中风险",
            RiskDescription = "会清除最近打开记录，但不删除原文件。",
            SuggestionAction = "建议检查",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent"),
            SampleFilesText = "*.lnk、AutomaticDestinations、CustomDestinations",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "不建议自动清理",
            IconGlyph = "\uE81C",
            DefaultSelected = false
        };

        // Neither Recent-folder entry sets IsDeepClean, unlike the browser-trace entries in the
        // same 谨慎清理 group. Both start unselected.
        yield return new CleanCategory
        {
            Key = "WindowsOpenHistory",
            Name = "Windows 临时打开记录",
            Description = "运行记录与部分临时打开痕迹。",
            FileSource = "系统痕迹",
            RiskLevel = "中风险",
            RiskDescription = "会清除部分使用痕迹，但不影响程序本体。",
            SuggestionAction = "建议检查",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent"),
            SampleFilesText = "RunMRU、Recent Items、Jump Lists",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "不建议自动清理",
            IconGlyph = "\uE81C",
            DefaultSelected = false
        };

        // LocalApplicationData\Temp is the usual default per-user temp folder on Windows. This
        // path can therefore resolve to the same folder as UserTemp's Path.GetTempPath().
        yield return new CleanCategory
        {
            Key = "AppTempLogs",
            Name = "应用临时日志",
            Description = "应用运行时留下的临时日志与使用记录。",
            FileSource = "应用日志",
            RiskLevel = "低风险",
            RiskDescription = "仅清理日志，不影响应用本体。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"),
            SampleFilesText = "*.log、*.etl、临时应用日志",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE8F1",
            DefaultSelected = true
        };

        // Literal C:\Windows.old. Only this entry and WindowsUpdateCleanup have an
        // AffectsRollbackText other than 否, and here it is a full 是.
        yield return new CleanCategory
        {
            Key = "OldWindows",
            Name = "旧系统回退文件",
            Description = "Windows.old 与旧版系统回退内容。",
            FileSource = "系统回退文件",
            RiskLevel = "高风险",
            RiskDescription = "删除 Windows.old 后将无法回退旧版 Windows。",
            SuggestionAction = "不建议自动清理",
            GroupName = "谨慎清理",
            PrimaryPath = @"C:\Windows.old",
            SampleFilesText = "旧系统文件、回退映像、旧版驱动与配置",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "是",
            AutoCleanText = "不建议自动清理",
            IconGlyph = "\uE814",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // The images, videos, received-files and avatar/emoji entries of this chat app all share
        // one PrimaryPath under MyDocuments. The subfolder each one means appears only in
        // SampleFilesText, where \\ in a normal C# string is a single backslash.
        yield return new CleanCategory
        {
            Key = "WeChatChatImages",
            Name = "微信聊天图片",
            Description = "微信聊天中接收和缓存的图片文件。",
            FileSource = "聊天图片",
            RiskLevel = "中风险",
            RiskDescription = "删除后可能无法在本机查看聊天图片，请确认已备份。",
            SuggestionAction = "建议检查",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WeChat Files"),
            SampleFilesText = "FileStorage\\Image、Image、MsgAttach",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "需人工确认",
            IconGlyph = "\uE91B",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // Same root as the images entry but rated 高风险. Like the images and received-files entries,
        // its AutoCleanText is 需人工确认 and it starts unselected with IsDeepClean set.
        yield return new CleanCategory
        {
            Key = "WeChatChatVideos",
            Name = "微信聊天视频",
            Description = "微信聊天视频和视频缓存文件。",
            FileSource = "聊天视频",
            RiskLevel = "高风险",
            RiskDescription = "删除后可能无法在本机查看聊天视频，请确认已备份。",
            SuggestionAction = "建议检查",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WeChat Files"),
            SampleFilesText = "FileStorage\\Video、Video",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "需人工确认",
            IconGlyph = "\uE714",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // SuggestionAction 建议迁移 appears only here and on QQReceivedFiles. Every other entry uses a
        // clean, check or caution wording.
        yield return new CleanCategory
        {
            Key = "WeChatReceivedFiles",
            Name = "微信文件接收",
            Description = "微信接收的文档、压缩包和其他附件。",
            FileSource = "文件接收",
            RiskLevel = "高风险",
            RiskDescription = "删除后聊天中接收的文件可能无法再次打开，请确认已备份。",
            SuggestionAction = "建议迁移",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WeChat Files"),
            SampleFilesText = "FileStorage\\File、Files",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "需人工确认",
            IconGlyph = "\uE7C3",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // Cache folder under LocalApplicationData. The log entry below uses the same vendor and
        // app subfolders, but under roaming ApplicationData.
        yield return new CleanCategory
        {
            Key = "WeChatCacheFiles",
            Name = "微信缓存文件",
            Description = "微信运行过程中产生的临时缓存文件。",
            FileSource = "缓存文件",
            RiskLevel = "低风险",
            RiskDescription = "缓存可重新生成，适合优先清理。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tencent", "WeChat"),
            SampleFilesText = "Cache、Temp、XPlugin",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE8FD",
            DefaultSelected = true
        };

        // Roaming ApplicationData counterpart of the cache entry above. It is low risk,
        // preselected and in the recommended group.
        yield return new CleanCategory
        {
            Key = "WeChatLogFiles",
            Name = "微信日志文件",
            Description = "微信运行日志、调试日志和异常记录。",
            FileSource = "日志文件",
            RiskLevel = "低风险",
            RiskDescription = "日志文件清理后不影响日常使用。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tencent", "WeChat"),
            SampleFilesText = "Logs、log",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE8A1",
            DefaultSelected = true
        };

        // A separate app folder under roaming ApplicationData. It is preselected like this app's
        // other low-risk cache and log entries.
        yield return new CleanCategory
        {
            Key = "WeChatMiniProgramCache",
            Name = "微信小程序缓存",
            Description = "微信小程序下载的临时资源与离线缓存。",
            FileSource = "小程序缓存",
            RiskLevel = "低风险",
            RiskDescription = "清理后小程序会重新加载缓存内容。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tencent", "WeChatApp"),
            SampleFilesText = "Applet、FileStorage\\Applet",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE943",
            DefaultSelected = true
        };

        // Low risk and preselected, yet it shares the Documents root with this app's high-risk,
        // unselected media entries. In this data, only the SampleFilesText subfolder list
        // separates them.
        yield return new CleanCategory
        {
            Key = "WeChatEmojiCache",
            Name = "微信头像和表情缓存",
            Description = "微信头像、表情包与展示缩略图缓存。",
            FileSource = "头像和表情缓存",
            RiskLevel = "低风险",
            RiskDescription = "头像和表情会在需要时重新拉取。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WeChat Files"),
            SampleFilesText = "CustomEmotion、HeadImage、Avatar",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE77B",
            DefaultSelected = true
        };

        // Start of the second chat app's block, which mirrors the first. Images, videos and
        // received files share one Documents root and differ only in Key, text and SampleFilesText
        // subfolders.
        yield return new CleanCategory
        {
            Key = "QQChatImages",
            Name = "QQ聊天图片",
            Description = "QQ 或 TIM 聊天图片与图片缓存。",
            FileSource = "聊天图片",
            RiskLevel = "中风险",
            RiskDescription = "删除后可能无法在本机查看聊天图片，请确认已备份。",
            SuggestionAction = "建议检查",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Tencent Files"),
            SampleFilesText = "Image、Image\\C2C、Image\\Group2",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "需人工确认",
            IconGlyph = "\uE91B",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // Same root as QQChatImages but rated 高风险. It needs manual confirmation and starts
        // unselected.
        yield return new CleanCategory
        {
            Key = "QQChatVideos",
            Name = "QQ聊天视频",
            Description = "QQ 或 TIM 聊天视频和视频缓存文件。",
            FileSource = "聊天视频",
            RiskLevel = "高风险",
            RiskDescription = "删除后可能无法在本机查看聊天视频，请确认已备份。",
            SuggestionAction = "建议检查",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Tencent Files"),
            SampleFilesText = "Video、Video\\Group2",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "需人工确认",
            IconGlyph = "\uE714",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // Second entry with 建议迁移, matching the first app's received-files entry. It is high risk,
        // unselected and marked IsDeepClean.
        yield return new CleanCategory
        {
            Key = "QQReceivedFiles",
            Name = "QQ接收文件",
            Description = "QQ 或 TIM 接收的文件与传输目录。",
            FileSource = "接收文件",
            RiskLevel = "高风险",
            RiskDescription = "涉及个人聊天文件，删除后可能无法再次查看，请确认已备份。",
            SuggestionAction = "建议迁移",
            GroupName = "谨慎清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Tencent Files"),
            SampleFilesText = "FileRecv、GroupFile",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "需人工确认",
            IconGlyph = "\uE7C3",
            DefaultSelected = false,
            IsDeepClean = true
        };

        // Cache under LocalApplicationData, while the log entry below uses the roaming folder of
        // the same vendor and app names.
        yield return new CleanCategory
        {
            Key = "QQCacheFiles",
            Name = "QQ缓存文件",
            Description = "QQ 或 TIM 运行中产生的临时缓存。",
            FileSource = "缓存文件",
            RiskLevel = "低风险",
            RiskDescription = "缓存可重新生成，适合优先清理。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tencent", "QQ"),
            SampleFilesText = "Cache、Misc",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE8FD",
            DefaultSelected = true
        };

        // Roaming ApplicationData log folder. It is low risk and preselected like the cache entry
        // above.
        yield return new CleanCategory
        {
            Key = "QQLogFiles",
            Name = "QQ日志文件",
            Description = "QQ 或 TIM 运行日志与异常记录。",
            FileSource = "日志文件",
            RiskLevel = "低风险",
            RiskDescription = "日志清理后不影响日常使用。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tencent", "QQ"),
            SampleFilesText = "Logs",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE8A1",
            DefaultSelected = true
        };

        // Last entry yielded. Like the first app's emoji entry, it is preselected while sharing
        // the Documents root with the unselected chat media entries. New categories added after it
        // come last in every enumeration.
        yield return new CleanCategory
        {
            Key = "QQEmojiCache",
            Name = "QQ表情缓存",
            Description = "QQ 或 TIM 表情资源和头像缓存。",
            FileSource = "表情缓存",
            RiskLevel = "低风险",
            RiskDescription = "表情和头像会在需要时重新加载。",
            SuggestionAction = "建议清理",
            GroupName = "推荐清理",
            PrimaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Tencent Files"),
            SampleFilesText = "CustomFace、Image\\Face",
            AffectsLoginStateText = "否",
            AffectsRollbackText = "否",
            AutoCleanText = "可自动清理",
            IconGlyph = "\uE77B",
            DefaultSelected = true
        };
    }
}
