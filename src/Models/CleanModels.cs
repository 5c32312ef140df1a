/*
 * Enums for scan and page status, risk level, suggested action and issue kind; declaration order
 * fixes each member's integer value, starting at zero.
 */
namespace CPanCleaner.Models;

public enum ScanStatus
{
    NotScanned,
    Scanning,
    Completed,
    Failed,
    Empty
}

public enum PageWorkStatus
{
    NotScanned,
    Scanning,
    Scanned,
    Cleaning,
    Completed,
    Failed
}

public enum CleanRiskLevel
{
    Safe,
    Low,
    Medium,
    High
}

public enum CleanSuggestAction
{
    建议清理,
    建议检查,
    建议迁移,
    谨慎处理,
    不建议删除
}

public enum CleanIssueKind
{
    Skipped,
    Failed
}
