/*
 * Drives the system-clean page: ScanAsync runs SystemCleanScanService over drive C, replaces
 * Groups with the prepared results and subscribes to each item, and CleanAsync gathers the
 * selected items, asks the host through RequireFollowUnlockRequest and ConfirmCleanRequest, calls
 * the injected ICleanerService, records history and rescans. IsScanning and IsCleaning gate both
 * commands, so neither can start while the other is running. PageStatus moves through Scanning,
 * Scanned, Cleaning, Completed or Failed and decides which texts are shown. UpdateSelectionSummary
 * recomputes selected count and size from item IsSelected changes and rewrites header and status
 * text. Setters raise change notifications for the derived properties that depend on them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Services.Cleaning;
using CPanCleaner.Services.Scanning;

namespace CPanCleaner.ViewModels;

/// <summary>
/// 系统清理页。
/// 这个 ViewModel 负责本页的扫描、勾选、风险二次确认和真实清理调用。
/// </summary>
public sealed class SystemCleanPageViewModel : INotifyPropertyChanged
{
    private readonly LogService _log;
    private readonly ICleanScanService _scanService;
    private readonly ICleanerService _cleanerService;
    /// <summary>
    /// Optional; invoked once after each clean that returns a result.
    /// </summary>
    private readonly Action<CleanHistoryRecord>? _historyCallback;
    private readonly RelayCommand _scanCommand;
    private readonly RelayCommand _cleanCommand;
    private PageWorkStatus _pageStatus = PageWorkStatus.NotScanned;
    private bool _isScanning;
    private bool _isCleaning;
    private long _totalFoundSize;
    private long _selectedSize;
    private int _foundItemCount;
    private int _selectedItemCount;
    private int _scanProgressValue;
    private string _currentScanPath = string.Empty;
    private string _statusText = "请先扫描，查看可处理项目";
    private string _headerSummaryText = "请先扫描，查看可释放空间";

    /// <summary>
    /// The scan service is built here from the log, while the cleaner is injected; the commands'
    /// CanExecute read CanScan and CanCleanSelected.
    /// </summary>
    public SystemCleanPageViewModel(LogService log, ICleanerService cleanerService, Action<CleanHistoryRecord>? historyCallback = null)
    {
        _log = log;
        _scanService = new SystemCleanScanService(log);
        _cleanerService = cleanerService;
        _historyCallback = historyCallback;
        Groups = new ObservableCollection<CleanFileGroup>();
        _scanCommand = new RelayCommand(async _ => await ScanAsync(), _ => CanScan);
        _cleanCommand = new RelayCommand(async _ => await CleanAsync(), _ => CanCleanSelected);
        // Groups is passed as an accessor so QuickSelection always sees the current collection; it
        // is enabled only after a scan that produced groups and while nothing is busy, and
        // UpdateSelectionSummary is its callback.
        QuickSelection = new QuickCleanSelection(
            () => Groups,
            () => IsScanned && HasGroups && !ShowBusyIndicator,
            UpdateSelectionSummary);
        ScanCommand = _scanCommand;
        CleanCommand = _cleanCommand;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<CleanFileGroup> Groups { get; }
    public QuickCleanSelection QuickSelection { get; }
    public ObservableCollection<CleanFileGroup> Items => Groups;
    public ICommand ScanCommand { get; }
    public ICommand CleanCommand { get; }
    public ICommand CleanSelectedCommand => CleanCommand;
    /// <summary>
    /// Receives the items that need confirmation; only an explicit true lets cleaning go on, so a
    /// null delegate declines whenever such items exist.
    /// </summary>
    public Func<IReadOnlyList<CleanFileItem>, bool>? ConfirmCleanRequest { get; set; }
    /// <summary>
    /// Only an explicit false stops cleaning; a null delegate or true lets it continue.
    /// </summary>
    public Func<bool>? RequireFollowUnlockRequest { get; set; }

    /// <summary>
    /// Notifies the texts derived from the status and refreshes QuickSelection, whose enablement
    /// depends on IsScanned.
    /// </summary>
    public PageWorkStatus PageStatus
    {
        get => _pageStatus;
        private set
        {
            if (SetField(ref _pageStatus, value))
            {
                OnPropertyChanged(nameof(IsScanned));
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(MainTitle));
                OnPropertyChanged(nameof(Subtitle));
                OnPropertyChanged(nameof(ScanButtonText));
                QuickSelection.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Changes command availability and the busy, progress, title and empty-state bindings.
    /// </summary>
    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            if (SetField(ref _isScanning, value))
            {
                RaiseCommandState();
                OnPropertyChanged(nameof(ShowBusyIndicator));
                OnPropertyChanged(nameof(CanScan));
                OnPropertyChanged(nameof(CanCleanSelected));
                OnPropertyChanged(nameof(ShowScanProgress));
                OnPropertyChanged(nameof(MainTitle));
                OnPropertyChanged(nameof(ShowEmptyState));
            }
        }
    }

    public bool IsCleaning
    {
        get => _isCleaning;
        private set
        {
            if (SetField(ref _isCleaning, value))
            {
                RaiseCommandState();
                OnPropertyChanged(nameof(ShowBusyIndicator));
                OnPropertyChanged(nameof(CanScan));
                OnPropertyChanged(nameof(CanCleanSelected));
            }
        }
    }

    public bool ShowBusyIndicator => IsScanning || IsCleaning;
    public bool ShowScanProgress => IsScanning;
    // 功能隔离：同一时间只允许扫描或清理其中一个动作。
    public bool CanScan => !IsScanning && !IsCleaning;
    public bool CanCleanSelected => !IsScanning && !IsCleaning && SelectedItemCount > 0;
    /// <summary>
    /// Failed, Scanning and Cleaning all count as not scanned, so Subtitle and QuickSelection
    /// revert to their pre-scan state then.
    /// </summary>
    public bool IsScanned => PageStatus is PageWorkStatus.Scanned or PageWorkStatus.Completed;
    public bool HasGroups => Groups.Count > 0;
    /// <summary>
    /// Shown only when no groups exist and no scan is running, including after a scan that found
    /// nothing.
    /// </summary>
    public bool ShowEmptyState => !HasGroups && !IsScanning;
    public string MainTitle => IsScanning
        ? "正在扫描系统和软件清理项..."
        : IsScanned ? $"发现项目大小 {TotalFoundSizeText}" : "请先扫描清理项";
    public string Subtitle => IsScanned
        ? $"已选择 {SelectedSizeText}，建议优先处理低风险缓存和临时文件。"
        : "扫描 Windows 临时文件、回收站、更新下载和已安装软件的缓存。";
    public string TotalFoundSizeText => DiskScannerService.FormatSize(TotalFoundSize);
    public string SelectedSizeText => DiskScannerService.FormatSize(SelectedSize);
    public int SelectedCount => SelectedItemCount;
    public int ScanProgressValue
    {
        get => _scanProgressValue;
        private set => SetField(ref _scanProgressValue, value);
    }
    public string CurrentScanPath
    {
        get => _currentScanPath;
        private set => SetField(ref _currentScanPath, value);
    }

    public long TotalFoundSize { get => _totalFoundSize; private set => SetField(ref _totalFoundSize, value); }
    public long SelectedSize { get => _selectedSize; private set => SetField(ref _selectedSize, value); }
    public int FoundItemCount { get => _foundItemCount; private set => SetField(ref _foundItemCount, value); }
    public int SelectedItemCount { get => _selectedItemCount; private set => SetField(ref _selectedItemCount, value); }
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }
    public string HeaderSummaryText { get => _headerSummaryText; private set => SetField(ref _headerSummaryText, value); }
    /// <summary>
    /// Any status other than NotScanned, including Failed, shows the rescan label.
    /// </summary>
    public string ScanButtonText => PageStatus == PageWorkStatus.NotScanned ? "扫描清理项" : "重新扫描";

    private async Task ScanAsync()
    {
        // IsScanning is set before PageStatus, so MainTitle raised by the PageStatus setter already
        // sees the scan as running.
        IsScanning = true;
        PageStatus = PageWorkStatus.Scanning;
        // Progress and path are reset so a rescan does not start from the previous run's values.
        ScanProgressValue = 0;
        CurrentScanPath = "准备扫描系统清理项";
        StatusText = "正在扫描，请稍候...";
        HeaderSummaryText = "正在扫描，请稍候...";
        try
        {
            // Scans drive C including risk items, excluding user files, with a 24-hour minimum
            // file age.
            var context = new CleanScanContext
            {
                ModuleName = "SystemClean",
                DriveLetter = "C",
                IncludeRiskItems = true,
                IncludeUserFiles = false,
                MinFileAgeHours = 24,
                CurrentUserProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };
            // Progress posts callbacks to the synchronization context captured here, so bound
            // properties are set on the thread that started the scan. Math.Round rounds to even:
            // 42.5 becomes 42, 42.6 becomes 43. A blank message keeps the previous StatusText.
            var progress = new Progress<ScanProgressInfo>(info =>
            {
                ScanProgressValue = (int)Math.Round(info.Percent);
                CurrentScanPath = info.CurrentPath;
                if (!string.IsNullOrWhiteSpace(info.CurrentMessage))
                {
                    StatusText = info.CurrentMessage;
                }
            });

            // No token is passed in, so a running scan cannot be cancelled from this page.
            var result = await _scanService.ScanAsync(context, progress, CancellationToken.None);
            ReplaceGroups(result.Groups);
            TotalFoundSize = result.TotalSizeBytes;
            FoundItemCount = result.TotalItemCount;
            // The status must become Scanned before UpdateSelectionSummary, which writes header
            // and status text only in Scanned or Completed.
            PageStatus = PageWorkStatus.Scanned;
            UpdateSelectionSummary();
        }
        catch (Exception ex)
        {
            // Groups and totals from an earlier scan stay in place when a scan fails.
            PageStatus = PageWorkStatus.Failed;
            HeaderSummaryText = "扫描失败，请重新扫描";
            StatusText = UserFacingMessage.FromException(ex, "扫描未完成，请稍后重试。");
        }
        finally
        {
            // Runs on success and failure alike; ScanButtonText is raised even if PageStatus did
            // not change.
            CurrentScanPath = string.Empty;
            IsScanning = false;
            OnPropertyChanged(nameof(ScanButtonText));
        }
    }

    private async Task CleanAsync()
    {
        // Items are deduplicated case-insensitively by TargetIdentity, so a target listed in two
        // groups is cleaned once, and the count matches UpdateSelectionSummary.
        var selectedItems = Groups.SelectMany(group => group.Items)
            .Where(item => item.IsSelected)
            .DistinctBy(item => item.TargetIdentity, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (selectedItems.Count == 0)
        {
            return;
        }

        if (RequireFollowUnlockRequest?.Invoke() == false)
        {
            return;
        }

        // An item needs confirmation if it asks for it, touches privacy, cannot be cleaned
        // automatically, or is high risk.
        var confirmItems = selectedItems
            .Where(item => item.NeedConfirm || item.IsPrivacyRelated || !item.CanAutoClean || item.RiskLevel == CleanRiskLevel.High)
            .ToList();
        // On a decline only StatusText changes; IsCleaning and PageStatus are never touched.
        if (confirmItems.Count > 0 && ConfirmCleanRequest?.Invoke(confirmItems) != true)
        {
            StatusText = "已取消清理";
            return;
        }

        IsCleaning = true;
        PageStatus = PageWorkStatus.Cleaning;
        StatusText = "正在清理，请勿关闭程序...";
        try
        {
            // Cleaning skips files modified within 24 hours and moves user files to the Recycle
            // Bin.
            var context = new CleanExecuteContext
            {
                ModuleName = "SystemClean",
                RequireConfirmation = true,
                SkipRecentModifiedHours = 24,
                MoveToRecycleBinForUserFiles = true
            };
            // A blank progress message falls back to the default cleaning text.
            var progress = new Progress<CleanProgressInfo>(info => StatusText = string.IsNullOrWhiteSpace(info.CurrentMessage) ? "正在清理，请勿关闭程序..." : info.CurrentMessage);
            var result = await _cleanerService.CleanAsync(selectedItems, context, progress, CancellationToken.None);
            // ItemCount is the deduplicated selection count, while the moved, skipped and failed
            // counts come from the cleaner's result.
            _historyCallback?.Invoke(new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = "系统清理",
                ReleasedBytes = result.ReleasedBytes,
                CDriveFreeSpaceChangeBytes = result.CDriveFreeSpaceChangeBytes,
                ItemCount = selectedItems.Count,
                MovedCount = result.MovedFileCount,
                SkippedCount = result.SkippedFileCount,
                FailedCount = result.FailedFileCount,
                IssueSummary = CleanResultFormatter.BuildIssueSummary(result),
                Result = result.Success ? "已完成" : "部分完成"
            });
            // The rescan runs while IsCleaning is still true, so both commands stay disabled; it
            // sets Scanning and then Scanned or Failed, and catches its own errors, which never
            // reach the catch below.
            PageStatus = PageWorkStatus.Completed;
            await ScanAsync();
            // The clean summary replaces the header and status texts the rescan just wrote, even
            // if the rescan failed.
            StatusText = CleanResultFormatter.BuildCompactStatus(result);
            HeaderSummaryText = StatusText;
        }
        catch (Exception ex)
        {
            PageStatus = PageWorkStatus.Failed;
            StatusText = UserFacingMessage.FromException(ex, "清理未完成，请查看诊断日志后重试。");
            HeaderSummaryText = "清理失败，请重新扫描";
            _log.Error(ex.Message);
        }
        finally
        {
            IsCleaning = false;
            RaiseCommandState();
        }
    }

    /// <summary>
    /// Old items are unsubscribed before the collection is cleared, so items from earlier scans no
    /// longer update the summary.
    /// </summary>
    private void ReplaceGroups(IEnumerable<CleanFileGroup> groups)
    {
        foreach (var group in Groups)
        {
            UnhookGroup(group);
        }

        Groups.Clear();
        // Results pass through QuickCleanSelection.PrepareScanResults before being hooked and
        // added.
        foreach (var group in QuickCleanSelection.PrepareScanResults(groups))
        {
            HookGroup(group);
            Groups.Add(group);
        }

        // Items is the same collection as Groups, so both names are notified.
        OnPropertyChanged(nameof(Items));
        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    /// <summary>
    /// Enables manual selection, syncs the group's own selection state from its items, then
    /// subscribes to each item.
    /// </summary>
    private void HookGroup(CleanFileGroup group)
    {
        group.AllowManualSelection = true;
        group.RefreshSelectionFromItems();
        foreach (var item in group.Items)
        {
            item.PropertyChanged += Item_PropertyChanged;
        }
    }

    private void UnhookGroup(CleanFileGroup group)
    {
        foreach (var item in group.Items)
        {
            item.PropertyChanged -= Item_PropertyChanged;
        }
    }

    /// <summary>
    /// While QuickSelection.IsApplying is true the per-item recalculation is skipped.
    /// </summary>
    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!QuickSelection.IsApplying && e.PropertyName == nameof(CleanFileItem.IsSelected))
        {
            UpdateSelectionSummary();
        }
    }

    /// <summary>
    /// Example: a 100 MB item and a 50 MB item are selected, and the 50 MB target appears in two
    /// groups; after deduplication the count is 2 and the size 150 MB. Count and size always
    /// update, but header and status text only change in Scanned or Completed.
    /// </summary>
    private void UpdateSelectionSummary()
    {
        var selectedItems = Groups
            .SelectMany(group => group.Items)
            .Where(item => item.IsSelected)
            .DistinctBy(item => item.TargetIdentity, StringComparer.OrdinalIgnoreCase)
            .ToList();
        SelectedItemCount = selectedItems.Count;
        SelectedSize = selectedItems.Sum(item => item.SizeBytes);
        if (PageStatus is PageWorkStatus.Scanned or PageWorkStatus.Completed)
        {
            HeaderSummaryText = FoundItemCount == 0
                ? "未发现明显可释放项目"
                : $"发现项目大小 {DiskScannerService.FormatSize(TotalFoundSize)}，已勾选 {DiskScannerService.FormatSize(SelectedSize)}";
            // With nothing selected, the status shows either that nothing was found or the found
            // count and total size.
            StatusText = SelectedItemCount > 0
                ? $"已选择 {SelectedItemCount} 项，已选中 {DiskScannerService.FormatSize(SelectedSize)}"
                : FoundItemCount == 0 ? "未发现可释放项目" : $"已发现 {FoundItemCount} 项，项目大小 {DiskScannerService.FormatSize(TotalFoundSize)}";
        }
        OnPropertyChanged(nameof(CanCleanSelected));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedSizeText));
        OnPropertyChanged(nameof(TotalFoundSizeText));
        OnPropertyChanged(nameof(MainTitle));
        OnPropertyChanged(nameof(Subtitle));
        _cleanCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Refreshes CanExecute for scan, clean and quick selection together whenever a busy flag
    /// changes.
    /// </summary>
    private void RaiseCommandState()
    {
        _scanCommand.RaiseCanExecuteChanged();
        _cleanCommand.RaiseCanExecuteChanged();
        QuickSelection.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns false without notifying when the value is unchanged; callers raise their dependent
    /// properties only on a true result.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
