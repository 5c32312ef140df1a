using CPanCleaner.Models;

namespace CPanCleaner.Services.Scanning;

/// <summary>
/// 微信与 QQ 专清扫描服务，按白名单固定目录处理聊天缓存与接收文件。
/// </summary>
public sealed class ChatAppScanService : CleanScanServiceBase
{
    public ChatAppScanService(LogService log)
        : base(log)
    {
    }

    protected override Task<IReadOnlyList<CleanFileGroup>> ExecuteScanAsync(
        CleanScanContext context,
        IProgress<ScanProgressInfo> progress,
        CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var groups = new List<CleanFileGroup>();

        groups.AddRange(BuildTencentGroups("微信专清", "WeChat", GetWeChatDefinitions(), progress, context, warnings, cancellationToken));
        groups.AddRange(BuildTencentGroups("QQ专清", "QQ", GetQqDefinitions(), progress, context, warnings, cancellationToken));
        // Definitions whose folders yield no files are dropped, so the user sees only categories
        // with something to clean.
        return Task.FromResult<IReadOnlyList<CleanFileGroup>>(groups.Where(group => group.Items.Count > 0).ToList());
    }

    /// <summary>
    /// Groups are produced lazily, one per definition, and each folder is scanned only when
    /// AddRange enumerates that group.
    /// </summary>
    private IEnumerable<CleanFileGroup> BuildTencentGroups(
        string category,
        string sourceApp,
        IEnumerable<(string Name, string Kind, string Description, CleanRiskLevel RiskLevel, CleanSuggestAction SuggestedAction, bool SelectedByDefault, bool RequiresExtraConfirmation, bool NeedsManualConfirm, string Note)> definitions,
        IProgress<ScanProgressInfo> progress,
        CleanScanContext context,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        foreach (var definition in definitions)
        {
            // Any sourceApp other than "WeChat" resolves through the QQ path table, so callers
            // must pass exactly "WeChat" or "QQ".
            var pathSet = sourceApp == "WeChat"
                ? TencentCleanPathHelper.GetWeChatPaths(definition.Kind)
                : TencentCleanPathHelper.GetQQPaths(definition.Kind);
            var items = ScanPaths(
                pathSet,
                context,
                progress,
                _ => true,
                file => CreateItem(
                    file.Name,
                    file.FullName,
                    definition.Description,
                    file.Length,
                    file.LastWriteTime,
                    definition.RiskLevel,
                    definition.Note,
                    definition.SuggestedAction,
                    definition.SelectedByDefault,
                    definition.RequiresExtraConfirmation,
                    definition.NeedsManualConfirm,
                    false,
                    sourceApp),
                warnings,
                cancellationToken);

            yield return CreateGroup(definition.Name, category, definition.Name, definition.RiskLevel, definition.SuggestedAction, items, true);
        }
    }

    private static IEnumerable<(string Name, string Kind, string Description, CleanRiskLevel RiskLevel, CleanSuggestAction SuggestedAction, bool SelectedByDefault, bool RequiresExtraConfirmation, bool NeedsManualConfirm, string Note)> GetWeChatDefinitions()
    {
        // Pictures, videos and received files are High risk: never pre-selected, and they require
        // extra plus manual confirmation. Deleting them can lose the only local copy of chat
        // history.
        yield return ("聊天图片", "WeChatChatImages", "聊天图片", CleanRiskLevel.High, CleanSuggestAction.建议检查, false, true, true, "删除聊天图片后可能无法在本机查看历史文件，请确认已备份。");
        yield return ("聊天视频", "WeChatChatVideos", "聊天视频", CleanRiskLevel.High, CleanSuggestAction.建议检查, false, true, true, "删除聊天视频后可能无法在本机查看历史文件，请确认已备份。");
        // Received files suggest migration instead of inspection, since they are often user
        // documents worth keeping.
        yield return ("文件接收", "WeChatReceivedFiles", "文件接收", CleanRiskLevel.High, CleanSuggestAction.建议迁移, false, true, true, "删除接收文件后可能无法在本机查看历史文件，请确认已备份。");
        // Safe and Low entries are pre-selected with no confirmation, because the app rebuilds or
        // re-fetches that content.
        yield return ("缓存文件", "WeChatCacheFiles", "缓存文件", CleanRiskLevel.Safe, CleanSuggestAction.建议清理, true, false, false, "缓存文件可优先处理。");
        yield return ("日志文件", "WeChatLogFiles", "日志文件", CleanRiskLevel.Safe, CleanSuggestAction.建议清理, true, false, false, "日志文件不影响日常聊天。");
        yield return ("小程序缓存", "WeChatMiniProgramCache", "小程序缓存", CleanRiskLevel.Low, CleanSuggestAction.建议清理, true, false, false, "小程序缓存清理后会重新加载。");
        yield return ("头像和表情缓存", "WeChatEmojiCache", "头像和表情缓存", CleanRiskLevel.Low, CleanSuggestAction.建议清理, true, false, false, "头像和表情会在需要时重新拉取。");
    }

    private static IEnumerable<(string Name, string Kind, string Description, CleanRiskLevel RiskLevel, CleanSuggestAction SuggestedAction, bool SelectedByDefault, bool RequiresExtraConfirmation, bool NeedsManualConfirm, string Note)> GetQqDefinitions()
    {
        // Kind values must match keys known to TencentCleanPathHelper.GetQQPaths. QQ has no
        // mini-program entry, so it has six definitions against WeChat's seven.
        yield return ("聊天图片", "QQChatImages", "聊天图片", CleanRiskLevel.High, CleanSuggestAction.建议检查, false, true, true, "删除聊天图片后可能无法在本机查看历史文件，请确认已备份。");
        yield return ("聊天视频", "QQChatVideos", "聊天视频", CleanRiskLevel.High, CleanSuggestAction.建议检查, false, true, true, "删除聊天视频后可能无法在本机查看历史文件，请确认已备份。");
        yield return ("接收文件", "QQReceivedFiles", "接收文件", CleanRiskLevel.High, CleanSuggestAction.建议迁移, false, true, true, "删除接收文件后可能无法在本机查看历史文件，请确认已备份。");
        yield return ("缓存文件", "QQCacheFiles", "缓存文件", CleanRiskLevel.Safe, CleanSuggestAction.建议清理, true, false, false, "缓存文件可优先处理。");
        yield return ("日志文件", "QQLogFiles", "日志文件", CleanRiskLevel.Safe, CleanSuggestAction.建议清理, true, false, false, "日志文件不影响日常使用。");
        yield return ("表情缓存", "QQEmojiCache", "表情缓存", CleanRiskLevel.Low, CleanSuggestAction.建议清理, true, false, false, "表情和头像会在需要时重新加载。");
    }
}
