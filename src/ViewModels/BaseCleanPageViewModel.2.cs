using System.ComponentModel;
using System.Windows.Input;
using CPanCleaner.Models;
using CPanCleaner.Services;

namespace CPanCleaner.ViewModels;

/// <summary>
/// Shared base for cleaning pages: busy and scan flags come from MainViewModel, while sizes and
/// counts come from each subclass.
/// </summary>
public abstract class BaseCleanPageViewModel : INotifyPropertyChanged
{
    private readonly MainViewModel _source;

    protected BaseCleanPageViewModel(MainViewModel source)
    {
        _source = source;
        // The subscription is never removed, so the page lives as long as the source keeps raising
        // events.
        _source.PropertyChanged += Source_PropertyChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public MainViewModel Source => _source;

    public abstract string PageKey { get; }

    /// <summary>
    /// Pages that do not override these reuse the global rescan and safe-clean commands.
    /// </summary>
    public virtual ICommand ScanCommand => _source.RescanCommand;
    public virtual ICommand CleanCommand => _source.SafeCleanCommand;

    public bool IsScanning => _source.IsScanning;
    public bool IsCleaning => _source.IsCleaning;
    public bool HasScanned => _source.HasScanned;
    public bool HasFailed => _source.HasFailed;
    /// <summary>
    /// A positive release count stays hidden while cleaning runs, so an old result never shows
    /// mid-clean.
    /// </summary>
    public bool HasReleasedResult => _source.LastReleasedBytes > 0 && !IsCleaning;
    public PageWorkStatus PageStatus => GetPageStatus();
    public bool CanScan => !IsScanning && !IsCleaning;
    /// <summary>
    /// Both HasScanned and SelectedItemCount are needed, because the selection can be stale before
    /// any scan has run.
    /// </summary>
    public bool CanCleanSelected => !IsScanning && !IsCleaning && HasScanned && SelectedItemCount > 0 && HasCleanableResults;
    public bool ShowBusyIndicator => IsScanning || IsCleaning;
    public abstract long TotalFoundSize { get; }
    public abstract long SelectedSize { get; }
    public abstract int FoundItemCount { get; }
    public abstract int SelectedItemCount { get; }

    protected virtual string ScanVerb => "扫描";

    public virtual string ScanButtonText => HasScanned ? "重新扫描" : ScanVerb;
    public virtual string HeaderSummaryText => BuildHeaderSummaryText();
    public virtual string StatusText => BuildStatusText();

    protected abstract bool HasCleanableResults { get; }
    protected abstract bool HasMeaningfulResults { get; }
    protected abstract string PageDisplayName { get; }

    /// <summary>
    /// Order matters: busy states win, a failure with no usable results comes next, and a finished
    /// clean outranks a plain scanned state.
    /// </summary>
    protected virtual PageWorkStatus GetPageStatus()
    {
        if (IsScanning) return PageWorkStatus.Scanning;
        if (IsCleaning) return PageWorkStatus.Cleaning;
        // A failure that still left results falls through, so partial findings stay visible.
        if (HasFailed && !HasMeaningfulResults) return PageWorkStatus.Failed;
        if (HasReleasedResult) return PageWorkStatus.Completed;
        if (!HasScanned) return PageWorkStatus.NotScanned;
        return PageWorkStatus.Scanned;
    }

    protected virtual string BuildHeaderSummaryText()
    {
        // Cleaning has no case of its own here and falls to the size summary or the no-results
        // text.
        return PageStatus switch
        {
            PageWorkStatus.NotScanned => "请先扫描，查看可释放空间",
            PageWorkStatus.Scanning => "正在扫描，请稍候...",
            PageWorkStatus.Failed => "扫描失败，请重新扫描",
            _ when !HasMeaningfulResults => "未发现明显可释放项目",
            _ => $"发现 {DiskScannerService.FormatSize(TotalFoundSize)} 可释放，已勾选 {DiskScannerService.FormatSize(SelectedSize)}"
        };
    }

    protected virtual string BuildStatusText()
    {
        return PageStatus switch
        {
            PageWorkStatus.NotScanned => "请先扫描，查看可处理项目",
            PageWorkStatus.Scanning => "正在扫描，请稍候...",
            PageWorkStatus.Cleaning => "正在清理，请勿关闭程序...",
            PageWorkStatus.Failed => "扫描失败，请重新扫描",
            PageWorkStatus.Completed => $"本次已释放 {DiskScannerService.FormatSize(_source.LastReleasedBytes)}",
            _ when !HasMeaningfulResults => "未发现可释放项目",
            _ when SelectedItemCount > 0 => $"已选择 {SelectedItemCount} 项，已选中 {DiskScannerService.FormatSize(SelectedSize)}",
            _ => $"已发现 {FoundItemCount} 项，可释放 {DiskScannerService.FormatSize(TotalFoundSize)}"
        };
    }

    /// <summary>
    /// Any change on the source re-raises every derived property, whatever the property name.
    /// Overrides should call the base or RaiseCommonState so the shared bindings stay current.
    /// </summary>
    protected virtual void OnSourcePropertyChanged(string? propertyName)
    {
        RaiseCommonState();
    }

    /// <summary>
    /// Raises the names one by one because the values are computed getters with no backing fields
    /// to raise them when set.
    /// </summary>
    protected void RaiseCommonState()
    {
        OnPropertyChanged(nameof(IsScanning));
        OnPropertyChanged(nameof(IsCleaning));
        OnPropertyChanged(nameof(HasScanned));
        OnPropertyChanged(nameof(HasFailed));
        OnPropertyChanged(nameof(HasReleasedResult));
        OnPropertyChanged(nameof(PageStatus));
        OnPropertyChanged(nameof(CanScan));
        OnPropertyChanged(nameof(CanCleanSelected));
        OnPropertyChanged(nameof(ShowBusyIndicator));
        OnPropertyChanged(nameof(TotalFoundSize));
        OnPropertyChanged(nameof(SelectedSize));
        OnPropertyChanged(nameof(FoundItemCount));
        OnPropertyChanged(nameof(SelectedItemCount));
        OnPropertyChanged(nameof(ScanButtonText));
        OnPropertyChanged(nameof(HeaderSummaryText));
        OnPropertyChanged(nameof(StatusText));
    }

    private void Source_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnSourcePropertyChanged(e.PropertyName);
    }

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
