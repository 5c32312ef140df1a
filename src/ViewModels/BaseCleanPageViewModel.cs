/*
 * Base for cleaning pages that show the scan and clean state held by a shared MainViewModel. The
 * constructor subscribes to the source's PropertyChanged, and by default any source change,
 * whatever its name, re-raises every derived property so bindings re-read them. Derived pages
 * supply the found and selected sizes and counts and the two result flags, while GetPageStatus
 * picks one PageWorkStatus that both summary texts switch on.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CPanCleaner.Models;
using CPanCleaner.Services;

namespace CPanCleaner.ViewModels;

public abstract class BaseCleanPageViewModel : INotifyPropertyChanged
{
    private readonly MainViewModel _source;

    protected BaseCleanPageViewModel(MainViewModel source)
    {
        _source = source;
        _source.PropertyChanged += Source_PropertyChanged;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public MainViewModel Source => _source;

    public abstract string PageKey { get; }

    /// <summary>
    /// These default to the source's shared commands, and a page can override them with its own.
    /// </summary>
    public virtual ICommand ScanCommand => _source.RescanCommand;

    public virtual ICommand CleanCommand => _source.SafeCleanCommand;

    public bool IsScanning => _source.IsScanning;

    public bool IsCleaning => _source.IsCleaning;

    public bool HasScanned => _source.HasScanned;

    public bool HasFailed => _source.HasFailed;

    /// <summary>
    /// Needs a positive LastReleasedBytes and no cleaning in progress, so an earlier release is not
    /// reported while a new clean runs.
    /// </summary>
    public bool HasReleasedResult => _source.LastReleasedBytes > 0 && !IsCleaning;

    public PageWorkStatus PageStatus => GetPageStatus();

    public bool CanScan => !IsScanning && !IsCleaning;

    /// <summary>
    /// Cleaning is offered only after a scan, with something selected and the page reporting
    /// cleanable results, and never while either operation runs.
    /// </summary>
    public bool CanCleanSelected =>
        !IsScanning &&
        !IsCleaning &&
        HasScanned &&
        SelectedItemCount > 0 &&
        HasCleanableResults;

    public bool ShowBusyIndicator => IsScanning || IsCleaning;

    public abstract long TotalFoundSize { get; }

    public abstract long SelectedSize { get; }

    public abstract int FoundItemCount { get; }

    public abstract int SelectedItemCount { get; }

    protected virtual string ScanVerb => "扫描";

    public virtual string ScanButtonText
    {
        get
        {
            if (!HasScanned) return ScanVerb;
            return "重新扫描";
        }
    }

    public virtual string HeaderSummaryText => BuildHeaderSummaryText();

    public virtual string StatusText => BuildStatusText();

    /// <summary>
    /// Checks run in priority order: an active scan wins over cleaning, a failure shows only when
    /// no meaningful results remain, and a released result counts as Completed before HasScanned is
    /// checked.
    /// </summary>
    protected virtual PageWorkStatus GetPageStatus()
    {
        if (IsScanning) return PageWorkStatus.Scanning;
        if (IsCleaning) return PageWorkStatus.Cleaning;
        if (HasFailed && !HasMeaningfulResults) return PageWorkStatus.Failed;
        if (HasReleasedResult) return PageWorkStatus.Completed;
        if (!HasScanned) return PageWorkStatus.NotScanned;
        return PageWorkStatus.Scanned;
    }

    protected virtual string BuildHeaderSummaryText()
    {
        switch (PageStatus)
        {
            case PageWorkStatus.NotScanned:
                return "请先扫描，查看可释放空间";
            case PageWorkStatus.Scanning:
                return "正在扫描，请稍候...";
            case PageWorkStatus.Failed:
                return "扫描失败，请重新扫描";
            // Cleaning, Completed and Scanned all land here, so the header keeps showing found and
            // selected sizes during and after a clean.
            default:
                if (!HasMeaningfulResults) return "未发现明显可释放项目";
                return "发现 " + DiskScannerService.FormatSize(TotalFoundSize) +
                       " 可释放，已勾选 " + DiskScannerService.FormatSize(SelectedSize);
        }
    }

    protected virtual string BuildStatusText()
    {
        switch (PageStatus)
        {
            case PageWorkStatus.NotScanned:
                return "请先扫描，查看可处理项目";
            case PageWorkStatus.Scanning:
                return "正在扫描，请稍候...";
            case PageWorkStatus.Cleaning:
                return "正在清理，请勿关闭程序...";
            case PageWorkStatus.Failed:
                return "扫描失败，请重新扫描";
            case PageWorkStatus.Completed:
                return "本次已释放 " + DiskScannerService.FormatSize(_source.LastReleasedBytes);
            default:
                if (!HasMeaningfulResults) return "未发现可释放项目";
                // In the Scanned state a selection takes precedence, so the text reports the
                // selected count and size instead of the totals.
                if (SelectedItemCount > 0)
                {
                    return "已选择 " + SelectedItemCount + " 项，已选中 " +
                           DiskScannerService.FormatSize(SelectedSize);
                }
                return "已发现 " + FoundItemCount + " 项，可释放 " +
                       DiskScannerService.FormatSize(TotalFoundSize);
        }
    }

    protected abstract bool HasCleanableResults { get; }

    protected abstract bool HasMeaningfulResults { get; }

    protected abstract string PageDisplayName { get; }

    /// <summary>
    /// The default ignores which property changed and refreshes everything; an override that skips
    /// the base call leaves the common properties stale.
    /// </summary>
    protected virtual void OnSourcePropertyChanged(string propertyName)
    {
        RaiseCommonState();
    }

    /// <summary>
    /// HeaderSummaryText and StatusText are included because they are computed from PageStatus and
    /// the counts and raise no change of their own.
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

    private void Source_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        OnSourcePropertyChanged(e.PropertyName);
    }

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
