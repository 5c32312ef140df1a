/*
 * Bindable group of file items for the UI, deriving size, risk and advice text from its own
 * properties. Only IsExpanded and IsSelected raise PropertyChanged; every other property is plain,
 * so the UI is not notified when those change. Setting IsSelected pushes the value down to each
 * selectable item. RefreshSelectionFromItems pulls the state back up from the items and uses a
 * suppression flag so that nothing is pushed down again.
 */
using System.Collections.ObjectModel;
using CPanCleaner.Services;

namespace CPanCleaner.Models;

public sealed class CleanFileGroup : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isExpanded;
    private bool _isSelected;
    /// <summary>
    /// True only while RefreshSelectionFromItems runs, so the IsSelected setter leaves the items
    /// alone during that time.
    /// </summary>
    private bool _suppressSelectionSync;

    public string GroupName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string PrimaryPath { get; set; } = string.Empty;
    public string DisplayPath { get; set; } = string.Empty;
    public long TotalSizeBytes { get; set; }
    public int ItemCount { get; set; }
    public bool HasScannedSize { get; set; }
    public ScanStatus ScanStatus { get; set; }
    public string ScanDisplayText { get; set; } = "待扫描";
    public string Description { get; set; } = string.Empty;
    public string RiskMessage { get; set; } = string.Empty;
    public string AdviceText { get; set; } = string.Empty;
    public string RiskTag { get; set; } = string.Empty;
    public CleanRiskLevel RiskLevel { get; set; }
    public CleanSuggestAction SuggestAction { get; set; }
    public bool CanAutoClean { get; set; }
    internal bool AllowManualSelection { get; set; }
    /// <summary>
    /// Evaluated on every read, and false for an empty group.
    /// </summary>
    public bool CanSelect => Items.Any(CanSelectItem);
    public bool NeedConfirm { get; set; }
    public ObservableCollection<CleanFileItem> Items { get; set; } = [];
    /// <summary>
    /// Falls back to RiskLevelText when RiskTag is blank.
    /// </summary>
    public string DisplayRiskTag => string.IsNullOrWhiteSpace(RiskTag) ? RiskLevelText : RiskTag;
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returns early when the value is unchanged (no event is raised) or while syncing up
            // from items. Otherwise only selectable items take the new value, and protected ones
            // keep theirs.
            if (!SetField(ref _isSelected, value) || _suppressSelectionSync)
            {
                return;
            }

            foreach (var item in Items.Where(CanSelectItem))
            {
                item.IsSelected = value;
            }
        }
    }
    /// <summary>
    /// A count of zero or less shows the "needs system assessment" text instead of a number. For
    /// example, 1234 shows as 1,234.
    /// </summary>
    public string FileCountText => ItemCount > 0 ? $"{ItemCount:N0}" : "需系统评估";
    public string RiskLevelText => RiskLevel switch
    {
        CleanRiskLevel.Safe => "安全",
        CleanRiskLevel.Low => "低风险",
        CleanRiskLevel.Medium => "需确认",
        _ => "不建议自动处理"
    };
    /// <summary>
    /// Medium and every higher level share the cautious label.
    /// </summary>
    public string RiskLabel => RiskLevel switch
    {
        CleanRiskLevel.Safe => "放心清理",
        CleanRiskLevel.Low => "建议清理",
        _ => "谨慎确认"
    };
    public string SuggestActionText
    {
        get
        {
            // Non-blank AdviceText overrides the mapping from the enum.
            if (!string.IsNullOrWhiteSpace(AdviceText))
            {
                return AdviceText;
            }

            return SuggestAction switch
            {
                CleanSuggestAction.建议清理 => "建议清理",
                CleanSuggestAction.建议检查 => "建议检查",
                CleanSuggestAction.建议迁移 => "建议迁移",
                CleanSuggestAction.谨慎处理 => "谨慎处理",
                _ => "不建议自动处理"
            };
        }
    }

    /// <summary>
    /// Arms are checked in order. A completed scan shows the formatted size only when a size was
    /// scanned and the total is positive. Otherwise it shows non-blank ScanDisplayText, and failing
    /// that the "not found" text.
    /// </summary>
    public string SizeDisplayText => ScanStatus switch
    {
        ScanStatus.NotScanned => "待扫描",
        ScanStatus.Scanning => "扫描中...",
        ScanStatus.Failed => string.IsNullOrWhiteSpace(ScanDisplayText) ? "需系统评估" : ScanDisplayText,
        ScanStatus.Empty => "未发现",
        ScanStatus.Completed when HasScannedSize && TotalSizeBytes > 0 => DiskScannerService.FormatSize(TotalSizeBytes),
        ScanStatus.Completed when !string.IsNullOrWhiteSpace(ScanDisplayText) => ScanDisplayText,
        _ => "未发现"
    };

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Sets IsSelected to whether any item is selected, so individual item choices are not
    /// overwritten. The finally block clears the flag even if a PropertyChanged handler throws.
    /// </summary>
    public void RefreshSelectionFromItems()
    {
        _suppressSelectionSync = true;
        try
        {
            IsSelected = Items.Any(item => item.IsSelected);
        }
        finally
        {
            _suppressSelectionSync = false;
        }
    }

    /// <summary>
    /// System-protected items are never selectable. Other items need CanAutoClean or the group's
    /// AllowManualSelection.
    /// </summary>
    internal bool CanSelectItem(CleanFileItem item)
    {
        return !item.IsSystemProtected && (item.CanAutoClean || AllowManualSelection);
    }

    /// <summary>
    /// Assigns the value and raises PropertyChanged with the calling property's name, but only when
    /// the default comparer finds the values different. The return value tells IsSelected whether
    /// anything changed.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        return true;
    }
}
