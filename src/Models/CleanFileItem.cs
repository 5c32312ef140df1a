/*
 * Holds one scanned file or folder entry for a cleanup list. Only IsSelected raises
 * PropertyChanged; every other property is a plain value set by the scanner. The read-only text
 * properties are recomputed on each read from size, times, risk and scan status, and nothing
 * notifies the view when those inputs change.
 */
using System.ComponentModel;
using CPanCleaner.Services;

namespace CPanCleaner.Models;

public sealed class CleanFileItem : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for IsSelected, the one member that raises PropertyChanged.
    /// </summary>
    private bool _isSelected;

    public string Name { get; set; } = string.Empty;

    public string CleanItemKey { get; set; } = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    internal bool AllowDirectoryContents { get; init; }

    public long SizeBytes { get; set; }

    public bool HasScannedSize { get; set; }

    public ScanStatus ScanStatus { get; set; }

    public string ScanDisplayText { get; set; } = "待扫描";

    public string FullPath { get; set; } = string.Empty;

    public string DisplayPath { get; set; } = string.Empty;

    public DateTime LastModifiedTime { get; set; }

    public DateTime? LastUsedTime { get; set; }

    public string FileType { get; set; } = string.Empty;

    public CleanRiskLevel RiskLevel { get; set; }

    public CleanSuggestAction SuggestAction { get; set; }

    public bool CanAutoClean { get; set; }

    public bool NeedConfirm { get; set; }

    public string RiskMessage { get; set; } = string.Empty;

    /// <summary>
    /// Uses the normalized FullPath when one is set; otherwise falls back to key and name, so key
    /// "temp" and name "a" give "temp:a".
    /// </summary>
    internal string TargetIdentity =>
        !string.IsNullOrWhiteSpace(FullPath)
            ? FileSafetyHelper.NormalizePath(FullPath)
            : CleanItemKey + ":" + Name;

    public bool IsPrivacyRelated { get; set; }

    public bool IsSystemProtected { get; set; }

    /// <summary>
    /// True only for privacy-related items that also need confirmation or whose risk message
    /// triggers AffectsLogin.
    /// </summary>
    public bool IsSeverePrivacyRisk => IsPrivacyRelated && (NeedConfirm || AffectsLogin);

    public string SourceApp { get; set; } = string.Empty;

    public bool AffectsLogin =>
        RiskMessage.Contains("登录", StringComparison.OrdinalIgnoreCase)
        || RiskMessage.Contains("重新登录", StringComparison.OrdinalIgnoreCase);

    public string RiskTag { get; set; } = string.Empty;

    /// <summary>
    /// Thresholds are binary units: 1 GiB and above is Large, 500 MiB up to just under 1 GiB is
    /// Medium. For example, 600 MiB (629,145,600 bytes) is Medium.
    /// </summary>
    public string SizeLevel =>
        SizeBytes switch
        {
            >= 1024L * 1024 * 1024 => "Large",
            >= 500L * 1024 * 1024 => "Medium",
            _ => "Normal"
        };

    public string LastModifiedText =>
        LastModifiedTime == default ? "-" : LastModifiedTime.ToString("yyyy-MM-dd HH:mm");

    public string LastUsedText =>
        LastUsedTime?.ToString("yyyy-MM-dd HH:mm") ?? "-";

    /// <summary>
    /// Shows only the modified time when no last-used time exists; otherwise shows both, separated
    /// by a slash.
    /// </summary>
    public string DisplayTimeText =>
        LastUsedTime is null ? LastModifiedText : $"{LastModifiedText} / {LastUsedText}";

    /// <summary>
    /// Precedence runs system-protected first, then NeedConfirm or Medium risk, then Low. Any other
    /// risk level falls through to the final text.
    /// </summary>
    public string RiskTagText =>
        IsSystemProtected
            ? "不建议自动处理"
            : NeedConfirm || RiskLevel is CleanRiskLevel.Medium
                ? "需确认"
                : RiskLevel == CleanRiskLevel.Low ? "低风险" : "安全";

    public string SuggestActionText =>
        SuggestAction switch
        {
            CleanSuggestAction.建议清理 => "建议清理",
            CleanSuggestAction.建议检查 => "建议检查",
            CleanSuggestAction.建议迁移 => "建议迁移",
            CleanSuggestAction.谨慎处理 => "谨慎处理",
            _ => "不建议自动处理"
        };

    /// <summary>
    /// A Completed item shows a formatted size only when a size was scanned and is above zero.
    /// Otherwise it shows ScanDisplayText, which starts out as the not-scanned text, so that text
    /// stays visible until the caller replaces it.
    /// </summary>
    public string SizeDisplayText =>
        ScanStatus switch
        {
            ScanStatus.NotScanned => "待扫描",
            ScanStatus.Scanning => "扫描中...",
            ScanStatus.Failed => "扫描失败",
            ScanStatus.Empty => "未发现",
            ScanStatus.Completed when HasScannedSize && SizeBytes > 0 => DiskScannerService.FormatSize(SizeBytes),
            ScanStatus.Completed when !string.IsNullOrWhiteSpace(ScanDisplayText) => ScanDisplayText,
            _ => "未发现"
        };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Skips the event when the value is unchanged; CallerMemberName fills in the calling
    /// property's name.
    /// </summary>
    private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
