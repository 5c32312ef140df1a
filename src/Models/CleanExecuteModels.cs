/*
 * Holds the settings passed into a clean run and the totals it produces. The context carries a
 * confirmation flag, an hours threshold, recycle-bin and transfer-folder options, a log path and
 * internal sets of approved targets. The result collects success, byte and file counts, and lists
 * of messages, errors and issues.
 */
namespace CPanCleaner.Models;

/// <summary>
/// 清理执行参数。
/// </summary>
public sealed class CleanExecuteContext
{
    public string ModuleName { get; set; } = string.Empty;
    public bool RequireConfirmation { get; set; } = true;
    public int SkipRecentModifiedHours { get; set; } = 24;
    public bool MoveToRecycleBinForUserFiles { get; set; } = true;
    public bool MoveToTransferFolderForUserFiles { get; set; }
    public string TransferRootPath { get; set; } = "D:\\清理转移区";
    public string LogPath { get; set; } = string.Empty;
    /// <summary>
    /// Both approval sets start empty and match entries case-insensitively, so two spellings of one
    /// path that differ only in case count as the same target.
    /// </summary>
    internal IReadOnlySet<string> ApprovedChatTargets { get; set; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal IReadOnlySet<string> ApprovedDuplicateTargets { get; set; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Optional callback that stays null unless a caller assigns one.
    /// </summary>
    internal Func<string, bool>? VerifyDuplicateTarget { get; set; }
    /// <summary>
    /// Files within these paths stay where they are.
    /// </summary>
    internal IReadOnlyList<string> ExcludedPaths { get; set; } = [];
}

/// <summary>
/// 清理执行结果。
/// </summary>
public sealed class CleanExecuteResult
{
    public bool Success { get; set; }
    public long ReleasedBytes { get; set; }
    /// <summary>
    /// Nullable, unlike ReleasedBytes, so a change that was never measured can be told apart from a
    /// measured zero.
    /// </summary>
    public long? CDriveFreeSpaceChangeBytes { get; set; }
    public long MovedBytes { get; set; }
    public int DeletedFileCount { get; set; }
    public int MovedFileCount { get; set; }
    public int SkippedFileCount { get; set; }
    public int FailedFileCount { get; set; }
    /// <summary>
    /// The three lists are get-only and created empty, so callers append to them rather than
    /// replacing them.
    /// </summary>
    public List<string> Messages { get; } = [];
    public List<string> Errors { get; } = [];
    public List<CleanIssueDetail> Issues { get; } = [];
}
