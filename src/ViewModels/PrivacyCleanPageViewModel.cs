/*
 * Backs a privacy-trace cleaning page: a scan fills Groups with found items, the user's ticks
 * drive the selection totals, and a clean sends the ticked items to the cleaner service and then
 * rescans. Busy state lives in IsScanning, IsCleaning and PageStatus, and their setters raise
 * change events for the computed properties and commands built on them. Item IsSelected events,
 * and the callback given to QuickSelection, both feed UpdateSelectionSummary, which recomputes
 * counts, sizes and status text. Cleaning asks the optional confirmation delegates in turn, and
 * any one of them can stop it before work starts.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Services.Cleaning;
using CPanCleaner.Services.Scanning;

namespace CPanCleaner.ViewModels;

public sealed class PrivacyCleanPageViewModel : INotifyPropertyChanged
{
    private readonly LogService _log;
    private readonly ICleanScanService _scanService;
    private readonly ICleanerService _cleanerService;
    private readonly Action<CleanHistoryRecord>? _historyCallback;
    private readonly RelayCommand _scanCommand;
    private readonly RelayCommand _cleanCommand;
    /// <summary>
    /// Starts as NotScanned, so ScanButtonText offers the first-scan label until a scan has begun.
    /// </summary>
    private PageWorkStatus _pageStatus = PageWorkStatus.NotScanned;
    private bool _isScanning;
    private bool _isCleaning;
    /// <summary>
    /// Set while a selection-summary refresh is queued on the dispatcher, so many IsSelected
    /// changes in one turn collapse into a single refresh.
    /// </summary>
    private bool _selectionUpdatePending;
    private long _totalFoundSize;
    private long _selectedSize;
    private int _foundItemCount;
    private int _selectedItemCount;
    private int _scanProgressValue;
    private string _currentScanPath = string.Empty;
    private string _statusText = "请先扫描，查看可处理项目";
    private string _headerSummaryText = "请先扫描，查看可释放空间";

    public event PropertyChangedEventHandler? PropertyChanged;

    public PrivacyCleanPageViewModel(LogService log, ICleanerService cleanerService, Action<CleanHistoryRecord>? historyCallback = null)
    {
        _log = log;
        _scanService = new PrivacyCleanScanService(log);
        _cleanerService = cleanerService;
        _historyCallback = historyCallback;
        Groups = new ObservableCollection<CleanFileGroup>();
        // Each command's CanExecute reads a computed flag, so RaiseCommandState or
        // RaiseCanExecuteChanged must run whenever the inputs to that flag change.
        _scanCommand = new RelayCommand(async _ => await ScanAsync(), _ => CanScan);
        _cleanCommand = new RelayCommand(async _ => await CleanAsync(), _ => CanCleanSelected);
        // QuickSelection receives lazy accessors rather than values, so it always sees the current
        // Groups and busy state; UpdateSelectionSummary is its route to refresh the totals.
        QuickSelection = new QuickCleanSelection(
            () => Groups,
            () => IsScanned && HasGroups && !ShowBusyIndicator,
            UpdateSelectionSummary);
        ScanCommand = _scanCommand;
        CleanCommand = _cleanCommand;
    }

    public ObservableCollection<CleanFileGroup> Groups { get; }
    public QuickCleanSelection QuickSelection { get; }
    /// <summary>
    /// Items, CleanSelectedCommand and SelectedCount repeat existing members under second names,
    /// and Items gets its own change event in ReplaceGroups.
    /// </summary>
    public ObservableCollection<CleanFileGroup> Items => Groups;
    public ICommand ScanCommand { get; }
    public ICommand CleanCommand { get; }
    public ICommand CleanSelectedCommand => CleanCommand;
    /// <summary>
    /// Optional hooks supplied by the view; when one is null the matching check in CleanAsync is
    /// skipped and cleaning goes on.
    /// </summary>
    public Func<IReadOnlyList<CleanFileItem>, bool>? ConfirmCleanRequest { get; set; }
    public Func<bool>? RequireFollowUnlockRequest { get; set; }
    public Func<string, bool>? ConfirmAppRunningRequest { get; set; }

    public PageWorkStatus PageStatus
    {
        get => _pageStatus;
        private set
        {
            // Computed properties that read PageStatus have no backing field, so they are raised
            // here, and only when SetField reports a real change.
            if (SetField(ref _pageStatus, value))
            {
                OnPropertyChanged(nameof(IsScanned));
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(MainTitle));
                OnPropertyChanged(nameof(Subtitle));
                OnPropertyChanged(nameof(RiskHintText));
                OnPropertyChanged(nameof(ScanButtonText));
                QuickSelection.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            if (SetField(ref _isScanning, value))
            {
                RaiseCommandState();
                OnPropertyChanged(nameof(ShowBusyIndicator));
                OnPropertyChanged(nameof(ShowScanProgress));
                OnPropertyChanged(nameof(CanScan));
                OnPropertyChanged(nameof(CanCleanSelected));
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
    public bool CanScan => !IsScanning && !IsCleaning;
    public bool CanCleanSelected => !IsScanning && !IsCleaning && SelectedItemCount > 0;
    /// <summary>
    /// Completed counts as scanned, so after a clean the page keeps showing results rather than the
    /// pre-scan prompts.
    /// </summary>
    public bool IsScanned => PageStatus is PageWorkStatus.Scanned or PageWorkStatus.Completed;
    public bool HasGroups => Groups.Count > 0;
    public bool ShowEmptyState => !HasGroups && !IsScanning;
    public string MainTitle => IsScanning ? "正在扫描隐私痕迹..." : IsScanned ? $"发现 {FoundItemCount} 项隐私痕迹" : "请先扫描隐私痕迹";
    public string Subtitle => IsScanned ? "已选择 " + SelectedSizeText + "，清理浏览记录和 Cookies 前请确认风险。" : "清理浏览痕迹可能影响登录状态，请谨慎勾选。";
    public string RiskHintText => IsScanned ? "隐私痕迹可能包含浏览记录、Cookies、会话数据和系统最近使用记录，清理前请确认。" : "建议先关闭浏览器和相关应用，再扫描隐私痕迹。";
    public string TotalFoundSizeText => DiskScannerService.FormatSize(TotalFoundSize);
    public string SelectedSizeText => DiskScannerService.FormatSize(SelectedSize);
    public int SelectedCount => SelectedItemCount;
    public int ScanProgressValue { get => _scanProgressValue; private set => SetField(ref _scanProgressValue, value); }
    public string CurrentScanPath { get => _currentScanPath; private set => SetField(ref _currentScanPath, value); }
    public long TotalFoundSize { get => _totalFoundSize; private set => SetField(ref _totalFoundSize, value); }
    public long SelectedSize { get => _selectedSize; private set => SetField(ref _selectedSize, value); }
    public int FoundItemCount { get => _foundItemCount; private set => SetField(ref _foundItemCount, value); }
    public int SelectedItemCount { get => _selectedItemCount; private set => SetField(ref _selectedItemCount, value); }
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }
    public string HeaderSummaryText { get => _headerSummaryText; private set => SetField(ref _headerSummaryText, value); }
    public string ScanButtonText => PageStatus != PageWorkStatus.NotScanned ? "重新扫描" : "扫描隐私痕迹";

    private async Task ScanAsync()
    {
        IsScanning = true;
        PageStatus = PageWorkStatus.Scanning;
        ScanProgressValue = 0;
        CurrentScanPath = "准备扫描隐私痕迹";
        StatusText = "正在扫描，请稍候...";
        HeaderSummaryText = "正在扫描，请稍候...";
        try
        {
            var context = new CleanScanContext
            {
                ModuleName = "PrivacyClean",
                DriveLetter = "C",
                IncludeRiskItems = true,
                IncludeUserFiles = false,
                MinFileAgeHours = 24,
                CurrentUserProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };
            // A Progress created on the UI thread posts its callback back to that thread, which
            // lets the handler set bound properties directly; a Percent of 42.6 rounds to 43.
            var result = await _scanService.ScanAsync(context, new Progress<ScanProgressInfo>(info =>
            {
                ScanProgressValue = (int)Math.Round(info.Percent);
                CurrentScanPath = info.CurrentPath;
                if (!string.IsNullOrWhiteSpace(info.CurrentMessage))
                {
                    StatusText = info.CurrentMessage;
                }
            }), CancellationToken.None);
            // Groups are replaced before PageStatus becomes Scanned, so the summary that follows
            // counts the new items and can write the header text.
            ReplaceGroups(result.Groups);
            TotalFoundSize = result.TotalSizeBytes;
            FoundItemCount = result.TotalItemCount;
            PageStatus = PageWorkStatus.Scanned;
            UpdateSelectionSummary();
        }
        catch (Exception ex)
        {
            // Exceptions are turned into status text rather than rethrown, so a caller awaiting
            // ScanAsync, including CleanAsync, is not interrupted by a scan failure.
            PageStatus = PageWorkStatus.Failed;
            HeaderSummaryText = "扫描失败，请重新扫描";
            StatusText = UserFacingMessage.FromException(ex, "扫描未完成，请稍后重试。");
        }
        finally
        {
            CurrentScanPath = string.Empty;
            IsScanning = false;
            // Raised again here so the button label is refreshed even on paths where PageStatus
            // did not change.
            OnPropertyChanged(nameof(ScanButtonText));
        }
    }

    private async Task CleanAsync()
    {
        // Selection is read from the items themselves, not from SelectedItemCount, so a refresh
        // still queued on the dispatcher cannot leave this list stale.
        var selectedItems = Groups.SelectMany(group => group.Items).Where(item => item.IsSelected).ToList();
        // A null unlock delegate yields null, which is not false, so only an explicit false from
        // the view stops the clean here.
        if (selectedItems.Count == 0 || RequireFollowUnlockRequest?.Invoke() == false) return;
        if (ConfirmAppRunningRequest is not null)
        {
            // Source apps are compared case-insensitively, so the user is asked about each app at
            // most once; declining any running app cancels the whole clean.
            foreach (var app in selectedItems.Select(item => item.SourceApp).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Apps missing from the catalog, or with no running process, are not asked about
                // at all.
                if (BrowserProfileCatalog.ProcessNames.TryGetValue(app, out var processName) &&
                    IsBrowserRunning(processName) &&
                    !ConfirmAppRunningRequest(app))
                {
                    StatusText = "已取消清理";
                    return;
                }
            }
        }

        // An item needs detailed confirmation if any one of these four conditions holds; if none
        // qualify, or no confirm delegate is set, cleaning goes ahead without that dialog.
        var detailedItems = selectedItems.Where(item => item.NeedConfirm || item.IsPrivacyRelated || !item.CanAutoClean || item.RiskLevel == CleanRiskLevel.High).ToList();
        if (detailedItems.Count > 0 && ConfirmCleanRequest is not null && !ConfirmCleanRequest(detailedItems))
        {
            StatusText = "已取消清理";
            return;
        }
        // Busy state is set only after every confirmation has passed, so cancelling leaves the
        // page usable with its status text changed.
        IsCleaning = true;
        PageStatus = PageWorkStatus.Cleaning;
        StatusText = "正在清理，请勿关闭程序...";
        try
        {
            var result = await _cleanerService.CleanAsync(selectedItems, new CleanExecuteContext
            {
                ModuleName = "PrivacyClean",
                RequireConfirmation = true,
                SkipRecentModifiedHours = 24,
                MoveToRecycleBinForUserFiles = true
            }, new Progress<CleanProgressInfo>(info => StatusText = string.IsNullOrWhiteSpace(info.CurrentMessage) ? "正在清理，请勿关闭程序..." : info.CurrentMessage), CancellationToken.None);
            // The history record counts every selected item, while moved, skipped and failed come
            // from the result; success chooses between the two outcome labels.
            _historyCallback?.Invoke(new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = "隐私清理",
                ReleasedBytes = result.ReleasedBytes,
                CDriveFreeSpaceChangeBytes = result.CDriveFreeSpaceChangeBytes,
                ItemCount = selectedItems.Count,
                MovedCount = result.MovedFileCount,
                SkippedCount = result.SkippedFileCount,
                FailedCount = result.FailedFileCount,
                IssueSummary = CleanResultFormatter.BuildIssueSummary(result),
                Result = result.Success ? "已完成" : "部分完成"
            });
            PageStatus = PageWorkStatus.Completed;
            StatusText = CleanResultFormatter.BuildCompactStatus(result);
            // The rescan runs while IsCleaning is still true, so the busy indicator stays on and
            // scanning cannot be triggered again until the finally block clears it.
            await ScanAsync();
        }
        catch (Exception ex)
        {
            PageStatus = PageWorkStatus.Failed;
            HeaderSummaryText = "清理失败，请重新扫描";
            StatusText = UserFacingMessage.FromException(ex, "清理未完成，请查看诊断日志后重试。");
            _log.Error(ex.Message);
        }
        finally
        {
            IsCleaning = false;
            RaiseCommandState();
        }
    }

    /// <summary>
    /// Old items are unsubscribed before the collection is cleared, so discarded results no longer
    /// raise selection refreshes or keep this view model referenced.
    /// </summary>
    private void ReplaceGroups(IEnumerable<CleanFileGroup> groups)
    {
        foreach (var group in Groups)
        {
            UnhookGroup(group);
        }
        Groups.Clear();
        foreach (var group in QuickCleanSelection.PrepareScanResults(groups))
        {
            HookGroup(group);
            Groups.Add(group);
        }
        OnPropertyChanged(nameof(Items));
        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    private void HookGroup(CleanFileGroup group)
    {
        // The group is prepared before its items are subscribed, so selection changes made during
        // that refresh do not queue an update; ScanAsync calls UpdateSelectionSummary itself after
        // replacing the groups.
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

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Three cases are ignored: changes made while QuickSelection is applying a batch,
        // properties other than IsSelected, and changes arriving while a refresh is already
        // queued.
        if (QuickSelection.IsApplying || e.PropertyName != nameof(CleanFileItem.IsSelected) || _selectionUpdatePending)
        {
            return;
        }

        _selectionUpdatePending = true;
        // CurrentDispatcher is the dispatcher of the thread raising the event; the pending flag is
        // cleared inside the queued work, before the summary runs, so later changes can queue
        // again.
        Dispatcher.CurrentDispatcher.InvokeAsync(() =>
        {
            _selectionUpdatePending = false;
            UpdateSelectionSummary();
        });
    }

    private static bool IsBrowserRunning(string processName)
    {
        // Each returned Process holds an OS handle, so all of them are disposed in finally once
        // the count has been read, whatever the result.
        var processes = Process.GetProcessesByName(processName);
        try
        {
            return processes.Length > 0;
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// The totals are recounted over all items on every call rather than adjusted by each change,
    /// so they cannot drift from the ticks; for example, three ticked 1 MB items give a count of 3
    /// and a size of 3 MB.
    /// </summary>
    private void UpdateSelectionSummary()
    {
        SelectedItemCount = Groups.SelectMany(group => group.Items).Count(item => item.IsSelected);
        SelectedSize = Groups.SelectMany(group => group.Items).Where(item => item.IsSelected).Sum(item => item.SizeBytes);
        // Header and status text are rewritten only in a scanned or completed state, so scanning,
        // cleaning or failure messages are not replaced while the counts still update.
        if (PageStatus is PageWorkStatus.Scanned or PageWorkStatus.Completed)
        {
            HeaderSummaryText = FoundItemCount == 0
                ? "未发现明显可释放项目"
                : "发现 " + DiskScannerService.FormatSize(TotalFoundSize) + " 可释放，已勾选 " + DiskScannerService.FormatSize(SelectedSize);
            // Text is chosen in order: selected items first, then nothing found, then the found
            // count with its total size.
            StatusText = SelectedItemCount > 0
                ? $"已选择 {SelectedItemCount} 项，已选中 {DiskScannerService.FormatSize(SelectedSize)}"
                : FoundItemCount == 0
                    ? "未发现可释放项目"
                    : $"已发现 {FoundItemCount} 项，可释放 {DiskScannerService.FormatSize(TotalFoundSize)}";
        }
        OnPropertyChanged(nameof(CanCleanSelected));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedSizeText));
        OnPropertyChanged(nameof(TotalFoundSizeText));
        OnPropertyChanged(nameof(MainTitle));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(RiskHintText));
        _cleanCommand.RaiseCanExecuteChanged();
    }
    /// <summary>
    /// Run whenever the busy flags change, since all three command sources read them in their
    /// CanExecute checks.
    /// </summary>
    private void RaiseCommandState()
    {
        _scanCommand.RaiseCanExecuteChanged();
        _cleanCommand.RaiseCanExecuteChanged();
        QuickSelection.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged, which lets callers such as
    /// PageStatus skip raising their dependent properties.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
