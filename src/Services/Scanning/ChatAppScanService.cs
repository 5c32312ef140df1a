/*
 * Scans local WeChat and QQ folders for chat media, received files, caches and logs, and produces
 * one file group per definition. Each app has a fixed list of definitions giving a display name, a
 * path key, a risk level, a suggested action and selection flags. TencentCleanPathHelper resolves
 * each key to folders, and the base class helpers turn the files found into items. WeChat groups
 * are built before QQ groups, and empty groups are removed before returning. The work runs on a
 * thread-pool task, and the cancellation token is checked before each definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CPanCleaner.Models;

namespace CPanCleaner.Services.Scanning;

public sealed class ChatAppScanService : CleanScanServiceBase
{
    public ChatAppScanService(LogService log) : base(log)
    {
    }

    protected override Task<IReadOnlyList<CleanFileGroup>> ExecuteScanAsync(CleanScanContext context, IProgress<ScanProgressInfo>? progress, CancellationToken cancellationToken)
    {
        // Task.Run keeps the synchronous file walking off the caller's thread. Passing the token
        // as well means a cancel that comes before the task starts keeps it from running.
        return Task.Run<IReadOnlyList<CleanFileGroup>>(() =>
        {
            var warnings = new List<string>();
            var groups = new List<CleanFileGroup>();
            // AddRange enumerates the lazy BuildTencentGroups iterator, so this is the point where
            // each definition's folders are actually scanned.
            groups.AddRange(BuildTencentGroups("微信专清", "WeChat", GetWeChatDefinitions(), progress, context, warnings, cancellationToken));
            groups.AddRange(BuildTencentGroups("QQ专清", "QQ", GetQqDefinitions(), progress, context, warnings, cancellationToken));
            // A definition that found no files still yields a group, just an empty one; such
            // groups are dropped here.
            return groups.Where(group => group.Items.Count > 0).ToList();
        }, cancellationToken);
    }

    /// <summary>
    /// This is an iterator that turns each definition into one group. Because it is lazy, nothing
    /// is scanned until the caller enumerates it, and path lookup and scanning happen one
    /// definition at a time.
    /// </summary>
    private IEnumerable<CleanFileGroup> BuildTencentGroups(
        string category,
        string sourceApp,
        IEnumerable<(string Name, string CleanItemKey, string FileType, CleanRiskLevel RiskLevel, CleanSuggestAction SuggestAction, bool DefaultSelected, bool IsUserFile, bool RequiresConfirmation, string WarningText)> definitions,
        IProgress<ScanProgressInfo>? progress,
        CleanScanContext context,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        foreach (var definition in definitions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The WeChat path lookup takes the scanned drive letter, while the QQ lookup uses only
            // the key, so the drive letter has no effect on QQ paths.
            var paths = sourceApp == "WeChat"
                ? TencentCleanPathHelper.GetWeChatPaths(definition.CleanItemKey, context.DriveLetter)
                : TencentCleanPathHelper.GetQQPaths(definition.CleanItemKey);

            // The file filter accepts every file except under the WeChatModernLogs key, where only
            // files with a .xlog extension in any letter case are kept. For example, run.XLOG is
            // kept and run.txt is skipped.
            var items = ScanPaths(
                paths,
                context,
                progress,
                file => definition.CleanItemKey != "WeChatModernLogs" || file.Extension.Equals(".xlog", StringComparison.OrdinalIgnoreCase),
                file =>
                {
                    var item = CreateItem(file.Name, file.FullName, definition.FileType, file.Length, file.LastWriteTime, definition.RiskLevel, definition.WarningText, definition.SuggestAction, definition.DefaultSelected, definition.RequiresConfirmation, definition.IsUserFile, false, sourceApp);
                    // CreateItem takes no key argument, so the definition key is set on the
                    // returned item afterwards.
                    item.CleanItemKey = definition.CleanItemKey;
                    return item;
                },
                warnings,
                cancellationToken);

            // The group's name and type both come from the definition name. Items are deduplicated
            // by full path, ignoring case, so a file reached through two resolved folders appears
            // only once in the group.
            yield return CreateGroup(
                definition.Name,
                category,
                definition.Name,
                definition.RiskLevel,
                definition.SuggestAction,
                items.DistinctBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase),
                expanded: false
            );
        }
    }

    /// <summary>
    /// There are eight WeChat definitions, scanned in this order. The high-risk entries (images,
    /// videos, received files) are marked as user files, are not selected by default and require
    /// confirmation. The cache, log, mini-program and emoji entries are selected by default.
    /// </summary>
    private static IEnumerable<(string Name, string CleanItemKey, string FileType, CleanRiskLevel RiskLevel, CleanSuggestAction SuggestAction, bool DefaultSelected, bool IsUserFile, bool RequiresConfirmation, string WarningText)> GetWeChatDefinitions()
    {
        yield return ("聊天图片", "WeChatChatImages", "聊天图片", CleanRiskLevel.High, CleanSuggestAction.建议检查, false, true, true, "删除聊天图片后可能无法在本机查看历史文件，请确认已备份。");
        yield return ("聊天视频", "WeChatChatVideos", "聊天视频", CleanRiskLevel.High, CleanSuggestAction.建议检查, false, true, true, "删除聊天视频后可能无法在本机查看历史文件，请确认已备份。");
        yield return ("文件接收", "WeChatReceivedFiles", "文件接收", CleanRiskLevel.High, CleanSuggestAction.建议迁移, false, true, true, "删除接收文件后可能无法在本机查看历史文件，请确认已备份。");
        yield return ("缓存文件", "WeChatCacheFiles", "缓存文件", CleanRiskLevel.Safe, CleanSuggestAction.建议清理, true, false, false, "缓存文件可优先处理。");
        yield return ("日志文件", "WeChatLogFiles", "日志文件", CleanRiskLevel.Safe, CleanSuggestAction.建议清理, true, false, false, "日志文件不影响日常聊天。");
        yield return ("新版微信日志", "WeChatModernLogs", "日志文件", CleanRiskLevel.Safe, CleanSuggestAction.建议清理, true, false, false, "只处理新版微信的运行日志。");
        yield return ("小程序缓存", "WeChatMiniProgramCache", "小程序缓存", CleanRiskLevel.Low, CleanSuggestAction.建议清理, true, false, false, "小程序缓存清理后会重新加载。");
        yield return ("头像和表情缓存", "WeChatEmojiCache", "头像和表情缓存", CleanRiskLevel.Low, CleanSuggestAction.建议清理, true, false, false, "头像和表情会在需要时重新拉取。");
    }

    /// <summary>
    /// The six QQ definitions follow the same pattern as WeChat's but have no modern-log entry, so
    /// no extension filter applies to any QQ key.
    /// </summary>
    private static IEnumerable<(string Name, string CleanItemKey, string FileType, CleanRiskLevel RiskLevel, CleanSuggestAction SuggestAction, bool DefaultSelected, bool IsUserFile, bool RequiresConfirmation, string WarningText)> GetQqDefinitions()
    {
        yield return ("聊天图片", "QQChatImages", "聊天图片", CleanRiskLevel.High, CleanSuggestAction.建议检查, false, true, true, "删除聊天图片后可能无法在本机查看历史文件，请确认已备份。");
        yield return ("聊天视频", "QQChatVideos", "聊天视频", CleanRiskLevel.High, CleanSuggestAction.建议检查, false, true, true, "删除聊天视频后可能无法在本机查看历史文件，请确认已备份。");
        yield return ("接收文件", "QQReceivedFiles", "接收文件", CleanRiskLevel.High, CleanSuggestAction.建议迁移, false, true, true, "删除接收文件后可能无法在本机查看历史文件，请确认已备份。");
        yield return ("缓存文件", "QQCacheFiles", "缓存文件", CleanRiskLevel.Safe, CleanSuggestAction.建议清理, true, false, false, "缓存文件可优先处理。");
        yield return ("日志文件", "QQLogFiles", "日志文件", CleanRiskLevel.Safe, CleanSuggestAction.建议清理, true, false, false, "日志文件不影响日常使用。");
        yield return ("表情缓存", "QQEmojiCache", "表情缓存", CleanRiskLevel.Low, CleanSuggestAction.建议清理, true, false, false, "表情和头像会在需要时重新加载。");
    }
}
