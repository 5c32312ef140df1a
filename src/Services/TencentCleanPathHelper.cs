/*
 * Turns a WeChat or QQ cleanup rule key into a list of candidate folders, and checks scanned files
 * against those folders before they are cleaned. Each list combines fixed folders under Documents,
 * Roaming and Local AppData with subfolders found under each account folder. For WeChat, the
 * modern Tencent\xwechat and xwechat_files layout is added, limited to one drive.
 * GetApprovedChatTargets rebuilds the lists with the same path methods at check time, so a file is
 * approved only when a current root is one of its ancestors. All folder enumeration goes through
 * EnumerateDirectories, which skips reparse points.
 */
using System.IO;
using CPanCleaner.Models;


namespace CPanCleaner.Services;

/// <summary>
/// 解析微信/QQ 数据目录。
/// 微信 4.x 附件位于 DocumentsDir/xwechat_files，
/// 运行原始数据在 AppData/Tencent/xwechat，日志位于 AppData/Tencent/xwechat/log。
/// 旧版微信、QQ NT 与 TIM 继续保留经典目录结构。
/// </summary>
public static class TencentCleanPathHelper
{
    /// <summary>
    /// Builds the list from three sources in order: the legacy table below, legacy MsgAttach image
    /// folders (images only) and the modern layout filtered to driveLetter. An unknown key gives an
    /// empty legacy part, but the modern part is still consulted, which is how "WeChatModernLogs"
    /// gets its folder.
    /// </summary>
    public static IReadOnlyList<string> GetWeChatPaths(string key, string driveLetter = "C")
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var roamingData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var legacyFilesRoot = Path.Combine(documents, "WeChat Files");
        var legacyWeChatData = Path.Combine(roamingData, "Tencent", "WeChat");
        var legacyWeChatAppData = Path.Combine(roamingData, "Tencent", "WeChatApp");
        var legacyWeChatLocalData = Path.Combine(localData, "Tencent", "WeChat");

        // A tuple names a root whose immediate subfolders (one per account) each get the listed
        // relative folders appended; the second list holds fixed folders used as they are, whether
        // or not they exist.
        var paths = key switch
        {
            "WeChatChatImages" => ExpandRelativeFolders([
                (legacyFilesRoot, ["FileStorage\\Image", "Image"])], []),
            "WeChatChatVideos" => ExpandRelativeFolders([
                (legacyFilesRoot, ["FileStorage\\Video", "Video"])], []),
            "WeChatReceivedFiles" => ExpandRelativeFolders([
                (legacyFilesRoot, ["FileStorage\\File", "Files"])], []),
            "WeChatCacheFiles" => ExpandRelativeFolders([],
            [
                Path.Combine(legacyWeChatData, "Cache"),
                Path.Combine(legacyWeChatData, "XPlugin"),
                Path.Combine(legacyWeChatLocalData, "Cache"),
                Path.Combine(legacyWeChatLocalData, "XPlugin"),
                Path.Combine(legacyWeChatLocalData, "Temp")
            ]),
            "WeChatLogFiles" => ExpandRelativeFolders([],
            [
                Path.Combine(legacyWeChatData, "Logs"),
                Path.Combine(legacyWeChatData, "log"),
                Path.Combine(legacyWeChatLocalData, "Logs"),
                Path.Combine(legacyWeChatLocalData, "log")
            ]),
            "WeChatMiniProgramCache" => ExpandRelativeFolders([
                (legacyFilesRoot, ["Applet", "FileStorage\\Applet"])],
            [
                legacyWeChatAppData,
                Path.Combine(legacyWeChatData, "Applet"),
                Path.Combine(legacyWeChatLocalData, "Applet")
            ]),
            "WeChatEmojiCache" => ExpandRelativeFolders([
                (legacyFilesRoot, ["FileStorage\\CustomEmotion", "FileStorage\\HeadImage", "Avatar"])],
            [
                Path.Combine(legacyWeChatData, "Avatar"),
                Path.Combine(legacyWeChatLocalData, "Avatar")
            ]),
            _ => []
        };
        IEnumerable<string> legacyAttachments = key == "WeChatChatImages"
            ? GetLegacyWeChatAttachmentImages(legacyFilesRoot)
            : [];

        // Distinct keeps the first occurrence of paths that differ only in case, so the spelling
        // from the earlier source is the one returned.
        return paths.Concat(legacyAttachments)
            .Concat(GetModernWeChatPaths(key, documents, roamingData, driveLetter))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Only these six keys count as chat attachments, so cache, log, emoji and mini-program items
    /// are never approved by GetApprovedChatTargets.
    /// </summary>
    internal static bool IsChatAttachmentRule(string key) =>
        key is "WeChatChatImages" or "WeChatChatVideos" or "WeChatReceivedFiles"
            or "QQChatImages" or "QQChatVideos" or "QQReceivedFiles";

    /// <summary>
    /// 按候选内容所属微信/QQ 模块缓存批准目录，并返回实时重扫仍位于所批准目录内的条目。
    /// 候选来源必须与当前模块一致；文件名、聊天 ID 等数据不参与判断，用户改名后仍可清理。
    /// </summary>
    internal static IReadOnlySet<string> GetApprovedChatTargets(IEnumerable<CleanFileItem> items,
        string moduleName)
    {
        // Caches each rule key's normalized roots for this call, so a key's folders are enumerated
        // once however many items share it.
        var approvedRoots = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var matches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            // An item is considered only when its source app belongs to the module being cleaned:
            // WeChat items under "WeChatClean", QQ items under "QQClean".
            if (!((item.SourceApp == "WeChat" && moduleName == "WeChatClean") ||
                (item.SourceApp == "QQ" && moduleName == "QQClean")))
            {
                continue;
            }

            // Items are also skipped when not marked NeedConfirm, when system-protected, when the
            // key is not an attachment rule or its prefix differs from SourceApp (a "QQChatImages"
            // key on a WeChat item), when the path is relative, or when the file no longer exists.
            if (item is not { NeedConfirm: true, IsSystemProtected: false } || !IsChatAttachmentRule(item.CleanItemKey) ||
                !item.CleanItemKey.StartsWith(item.SourceApp, StringComparison.Ordinal) ||
                !Path.IsPathFullyQualified(item.FullPath) || !File.Exists(item.FullPath))
            {
                continue;
            }
            if (!approvedRoots.TryGetValue(item.CleanItemKey, out var roots))
            {
                // GetWeChatPaths is called without a drive letter here, so its default "C" decides
                // which modern xwechat_files roots are included.
                var paths = item.SourceApp == "WeChat"
                    ? GetWeChatPaths(item.CleanItemKey)
                    : GetQQPaths(item.CleanItemKey);
                roots = paths.Select(FileSafetyHelper.NormalizePath)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                approvedRoots.Add(item.CleanItemKey, roots);
            }

            // Target and roots pass through the same NormalizePath, so the ancestor comparison
            // below compares equal forms.
            var target = FileSafetyHelper.NormalizePath(item.FullPath);
            // 相对路径枚举会把子目录一并载入清单；重扫时也只接受其父目录仍是所批准根目录的条目。
            for (var parent = Path.GetDirectoryName(target); parent is not null; parent = Path.GetDirectoryName(parent))
            {
                // Example: with root ...\WeChat Files\<account>\FileStorage\Image, a file at
                // ...\Image\sub\a.dat matches at its grandparent; a file whose ancestors never hit
                // a root is left out of the result.
                if (roots.Contains(parent))
                {
                    matches.Add(target);
                    break;
                }
            }
        }

        return matches;
    }

    /// <summary>微信 4.x 在 CEF profile 下保存缓存，聊天图片/视频/文件位于 xwechat_files 下各账号的 msg 目录。</summary>
    private static IEnumerable<string> GetModernWeChatPaths(string key, string documents,
        string appData, string driveLetter)
    {
        var xwechatData = Path.Combine(appData, "Tencent", "xwechat");
        // Accepts "C" or "C:"; both become "C:\", the form Path.GetPathRoot returns for a path on
        // that drive.
        var driveRoot = driveLetter.TrimEnd(':') + ":\\";
        if (key == "WeChatCacheFiles")
        {
            // Each CEF profile folder under radium\web\profiles contributes three cache folders,
            // and this key stops here without reaching the attachment logic.
            var profilesRoot = Path.Combine(xwechatData, "radium", "web", "profiles");
            foreach (var profilePath in EnumerateDirectories(profilesRoot))
            {
                yield return Path.Combine(profilePath, "Cache");
                yield return Path.Combine(profilePath, "Code Cache");
                yield return Path.Combine(profilePath, "GPUCache");
            }
            yield break;
        }

        if (key == "WeChatModernLogs")
        {
            yield return Path.Combine(xwechatData, "log");
            yield break;
        }

        if (!IsChatAttachmentRule(key))
        {
            yield break;
        }

        string? storageSetting = ReadModernStorageSetting(xwechatData);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roots = new[] { documents, userProfile, storageSetting }
            .Where(folder => Path.IsPathFullyQualified(folder) &&
                string.Equals(Path.GetPathRoot(folder), driveRoot, StringComparison.OrdinalIgnoreCase))
            .Select(folder =>
                Path.GetFileName(Path.TrimEndingDirectorySeparator(folder))
                    .Equals("xwechat_files", StringComparison.OrdinalIgnoreCase)
                ? folder
                : Path.Combine(folder, "xwechat_files"))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var filesRoot in roots)
        {
            foreach (var accountPath in EnumerateDirectories(filesRoot))
            {
                var msgRoot = Path.Combine(accountPath, "msg");
                // A subfolder counts as an account only when it holds both db_storage and msg, so
                // other folders under xwechat_files yield nothing.
                if (!Directory.Exists(Path.Combine(accountPath, "db_storage")) ||
                    !Directory.Exists(msgRoot))
                {
                    continue;
                }

                if (key == "WeChatReceivedFiles")
                {
                    yield return Path.Combine(msgRoot, "file");
                }
                else if (key == "WeChatChatVideos")
                {
                    yield return Path.Combine(msgRoot, "video");
                }
                else if (key == "WeChatChatImages")
                {
                    // 图片位于 attach/<聊天标识>/<子目录>/Img。
                    foreach (var attachRoot in EnumerateDirectories(Path.Combine(msgRoot, "attach")))
                    {
                        foreach (var conversationPath in EnumerateDirectories(attachRoot))
                        {
                            // Img is yielded for every second-level folder under attach without
                            // checking that it exists.
                            yield return Path.Combine(conversationPath, "Img");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// 读取当前微信存储目录设置；它仍可能是用户指定的任意磁盘路径。
    /// </summary>
    private static string ReadModernStorageSetting(string settingsRoot)
    {
        var settingPath = Path.Combine(settingsRoot, "config",
            "51a1fffea11325a1e4104c6b3de47af7.ini");
        try
        {
            var info = new FileInfo(settingPath);
            // The file is read only when it exists, is at most 4096 bytes and has no reparse point
            // on its path. Whitespace is trimmed first and then the surrounding double quotes, so
            // a quoted D:\Data followed by a newline becomes D:\Data.
            if (info.Exists && info.Length <= 4096 && !FileSafetyHelper.HasReparsePointInPath(settingPath))
            {
                return File.ReadAllText(settingPath).Trim().Trim('"');
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // A missing, oversized or unreadable setting, and IO or access errors, all give an empty
        // string, which the drive filter in GetModernWeChatPaths rejects.
        return string.Empty;
    }

    /// <summary>补充兼容旧版微信图片附件目录。</summary>
    private static IEnumerable<string> GetLegacyWeChatAttachmentImages(string weChatFilesRoot)
    {
        // Both MsgAttach locations are tried for each account folder, and every conversation
        // folder under them yields both Image and Img, whether or not they exist.
        foreach (var accountPath in EnumerateDirectories(weChatFilesRoot))
        {
            string[] attachRoots =
            [
                Path.Combine(accountPath, "MsgAttach"),
                Path.Combine(accountPath, "FileStorage", "MsgAttach")
            ];
            foreach (var attachRoot in attachRoots)
            {
                foreach (var conversationPath in EnumerateDirectories(attachRoot))
                {
                    yield return Path.Combine(conversationPath, "Image");
                    yield return Path.Combine(conversationPath, "Img");
                }
            }
        }
    }

    /// <summary>
    /// Builds the QQ and TIM list in the same two-part form as the WeChat table. There is no modern
    /// layout or drive filter, and an unknown key returns an empty list.
    /// </summary>
    public static IReadOnlyList<string> GetQQPaths(string key)
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var roamingData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var tencentFilesRoot = Path.Combine(documents, "Tencent Files");
        var qqData = Path.Combine(roamingData, "Tencent", "QQ");
        var localQqData = Path.Combine(localData, "Tencent", "QQ");
        var timData = Path.Combine(roamingData, "Tencent", "TIM");
        var localTimData = Path.Combine(localData, "Tencent", "TIM");

        return key switch
        {
            "QQChatImages" => ExpandRelativeFolders([
                (tencentFilesRoot, ["Image", "Image\\C2C", "Image\\Group2"])], []),
            "QQChatVideos" => ExpandRelativeFolders([
                (tencentFilesRoot, ["Video", "Video\\Group2"])], []),
            "QQReceivedFiles" => ExpandRelativeFolders([
                (tencentFilesRoot, ["FileRecv", "FileRecv\\C2C", "FileRecv\\GroupFile"])], []),
            "QQCacheFiles" => ExpandRelativeFolders([],
            [
                Path.Combine(qqData, "Cache"),
                Path.Combine(qqData, "Misc"),
                Path.Combine(localQqData, "Cache"),
                Path.Combine(localQqData, "Misc"),
                Path.Combine(timData, "Cache"),
                Path.Combine(timData, "Misc"),
                Path.Combine(localTimData, "Cache"),
                Path.Combine(localTimData, "Misc")
            ]),
            "QQLogFiles" => ExpandRelativeFolders([],
            [
                Path.Combine(qqData, "Logs"),
                Path.Combine(localQqData, "Logs"),
                Path.Combine(timData, "Logs"),
                Path.Combine(localTimData, "Logs")
            ]),
            "QQEmojiCache" => ExpandRelativeFolders([
                (tencentFilesRoot, ["CustomFace", "Image\\Face"])],
            [
                Path.Combine(qqData, "CustomFace"),
                Path.Combine(localQqData, "CustomFace"),
                Path.Combine(timData, "CustomFace"),
                Path.Combine(localTimData, "CustomFace")
            ]),
            _ => []
        };
    }

    private static IReadOnlyList<string> ExpandRelativeFolders(
        IEnumerable<(string Root, string[] RelativeFolders)> rootsWithRelativeFolders,
        IEnumerable<string> directFolders)
    {
        // The set is case-insensitive: blank direct folders are dropped and duplicates collapse,
        // so no two returned entries differ only in case.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directFolder in directFolders)
        {
            if (!string.IsNullOrWhiteSpace(directFolder))
            {
                paths.Add(directFolder);
            }
        }

        foreach (var (root, relativeFolders) in rootsWithRelativeFolders)
        {
            // Relative folders are appended only under account folders that exist at call time; a
            // missing root adds nothing.
            foreach (var accountPath in EnumerateDirectories(root))
            {
                foreach (var relativeFolder in relativeFolders)
                {
                    paths.Add(Path.Combine(accountPath, relativeFolder));
                }
            }
        }

        return paths.ToList();
    }

    private static IEnumerable<string> EnumerateDirectories(string root)
    {
        // A missing root, or one with a reparse point anywhere on its path, gives an empty
        // sequence instead of an exception. Only immediate subfolders are listed, because
        // recursion stays off.
        if (!Directory.Exists(root) || FileSafetyHelper.HasReparsePointInPath(root))
        {
            return [];
        }

        return Directory.EnumerateDirectories(root, "*", new EnumerationOptions
        {
            IgnoreInaccessible = true,
            // 路径可指向用户自选磁盘；枚举时到达的符号链接/目录联接也不能用于聊天缓存清理。
            AttributesToSkip = FileAttributes.ReparsePoint
        });
    }
}
