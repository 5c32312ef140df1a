/*
 * Drives a chat-cleaning page with separate WeChat and QQ tabs. A scan fills two group collections
 * by matching each group's category. A clean processes the checked items of the current tab, but
 * only after VIP, running-app and risk confirmations pass. UpdateSelectionSummary recomputes the
 * totals, header and status text when the tab changes, when a scan finishes, or when an item's
 * IsSelected changes. It learns of item changes through handlers hooked onto every item in the
 * groups it holds. The busy flags gate both commands, and each clean ends with a rescan so the
 * lists show what remains.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Services.Cleaning;
using CPanCleaner.Services.Scanning;

namespace CPanCleaner.ViewModels;

public sealed class ChatCleanPageViewModel : INotifyPropertyChanged
{
    private readonly LogService _log;
    private readonly ICleanScanService _scanService;
    private readonly ICleanerService _cleanerService;
    /// <summary>
    /// Optional sink that gets one record for each clean call that returns without throwing; when
    /// it is null, no history is produced.
    /// </summary>
    private readonly Action<CleanHistoryRecord>? _historyCallback;
    private readonly RelayCommand _scanCommand;
    private readonly RelayCommand _cleanCommand;

    /// <summary>
    /// Starts as NotScanned, which keeps ScanButtonText on its first-scan label and stops
    /// UpdateSelectionSummary from overwriting the initial header and status texts.
    /// </summary>
    private PageWorkStatus _pageStatus = PageWorkStatus.NotScanned;
    private bool _isScanning;
    private bool _isCleaning;
    private long _totalFoundSize;
    private long _selectedSize;
    private int _foundItemCount;
    private int _selectedItemCount;
    /// <summary>
    /// Zero selects the WeChat collection; any other value selects QQ.
    /// </summary>
    private int _selectedChatTabIndex;
    private string _statusText = "请先扫描，查看可处理项目";
    private string _headerSummaryText = "请先扫描，查看聊天文件占用情况";

    public ChatCleanPageViewModel(LogService log, ICleanerService cleanerService, Action<CleanHistoryRecord>? historyCallback = null)
    {
        _log = log;
        // The scan service is created here rather than passed in, so this page always scans
        // through ChatAppScanService, while the cleaner comes from the caller.
        _scanService = new ChatAppScanService(log);
        _cleanerService = cleanerService;
        _historyCallback = historyCallback;
        WeChatGroups = new ObservableCollection<CleanFileGroup>();
        QQGroups = new ObservableCollection<CleanFileGroup>();
        // Both CanExecute delegates read computed properties, so RaiseCommandState or
        // UpdateSelectionSummary must run whenever the busy flags or the selection change, or the
        // buttons will not refresh.
        _scanCommand = new RelayCommand(async _ => await ScanAsync(), _ => CanScan);
        _cleanCommand = new RelayCommand(async _ => await CleanAsync(), _ => CanCleanSelected);
        // QuickSelection gets getters rather than a list, so it always acts on the current tab's
        // Groups and is enabled only when idle with at least one group. Item_PropertyChanged
        // ignores changes while IsApplying is set, so the callback passed here is where the
        // summary is refreshed after a bulk change.
        QuickSelection = new QuickCleanSelection(() => Groups, () => !ShowBusyIndicator && Groups.Count > 0, UpdateSelectionSummary);
        ScanCommand = _scanCommand;
        CleanCommand = _cleanCommand;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public ObservableCollection<CleanFileGroup> WeChatGroups { get; }
    public ObservableCollection<CleanFileGroup> QQGroups { get; }
    public QuickCleanSelection QuickSelection { get; }
    public ICommand ScanCommand { get; }
    public ICommand CleanCommand { get; }
    /// <summary>
    /// CleanAsync treats a null ConfirmCleanRequest as a refusal, but treats a null
    /// ConfirmAppRunningRequest or RequireVipRequest as approval.
    /// </summary>
    public Func<IReadOnlyList<CleanFileItem>, bool>? ConfirmCleanRequest { get; set; }
    public Func<string, bool>? ConfirmAppRunningRequest { get; set; }
    public Func<Task<bool>>? RequireVipRequest { get; set; }

    public PageWorkStatus PageStatus
    {
        get => _pageStatus;
        private set => SetField(ref _pageStatus, value);
    }

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            // Dependent properties and command states are raised only when the flag actually
            // changes value.
            if (SetField(ref _isScanning, value))
            {
                RaiseCommandState();
                OnPropertyChanged(nameof(ShowBusyIndicator));
                OnPropertyChanged(nameof(CanScan));
                OnPropertyChanged(nameof(CanCleanSelected));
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

    public int SelectedChatTabIndex
    {
        get => _selectedChatTabIndex;
        set
        {
            // Switching tab changes what Groups returns, so every tab-dependent property is raised
            // and the totals are recomputed for the collection now visible.
            if (SetField(ref _selectedChatTabIndex, value))
            {
                OnPropertyChanged(nameof(HeaderSummaryText));
                OnPropertyChanged(nameof(Groups));
                OnPropertyChanged(nameof(CurrentChatTitle));
                UpdateSelectionSummary();
            }
        }
    }

    public bool ShowBusyIndicator => IsScanning || IsCleaning;
    public bool CanScan => !IsScanning && !IsCleaning;
    public bool CanCleanSelected => !IsScanning && !IsCleaning && SelectedItemCount > 0;
    public bool IsWeChatTab => SelectedChatTabIndex == 0;
    public ObservableCollection<CleanFileGroup> Groups => IsWeChatTab ? WeChatGroups : QQGroups;

    public long TotalFoundSize
    {
        get => _totalFoundSize;
        private set => SetField(ref _totalFoundSize, value);
    }

    public long SelectedSize
    {
        get => _selectedSize;
        private set => SetField(ref _selectedSize, value);
    }

    public int FoundItemCount
    {
        get => _foundItemCount;
        private set => SetField(ref _foundItemCount, value);
    }

    public int SelectedItemCount
    {
        get => _selectedItemCount;
        private set => SetField(ref _selectedItemCount, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string HeaderSummaryText
    {
        get => _headerSummaryText;
        private set => SetField(ref _headerSummaryText, value);
    }

    /// <summary>
    /// Sums group sizes for the visible tab only. Nothing notifies for it automatically, so it is
    /// raised by hand after scans and selection changes.
    /// </summary>
    public string CurrentChatTitle
        => IsWeChatTab
            ? $"微信占用 {DiskScannerService.FormatSize(WeChatGroups.Sum(group => group.TotalSizeBytes))}"
            : $"QQ占用 {DiskScannerService.FormatSize(QQGroups.Sum(group => group.TotalSizeBytes))}";

    public string ScanButtonText => PageStatus == PageWorkStatus.NotScanned ? "扫描聊天文件" : "重新扫描";

    /// <summary>
    /// Scans once and splits the results between the two tabs. If the scan service throws,
    /// ReplaceGroups is never reached and the previous groups stay. CleanAsync also calls this
    /// method, so every path must leave IsScanning false.
    /// </summary>
    private async Task ScanAsync()
    {
        IsScanning = true;
        PageStatus = PageWorkStatus.Scanning;
        StatusText = "正在扫描，请稍候...";
        HeaderSummaryText = "正在扫描，请稍候...";
        try
        {
            // Scans drive C under the current user's profile, including risk items and user files,
            // and passes a minimum file age of 24 hours to the scan service.
            var context = new CleanScanContext
            {
                ModuleName = "ChatClean",
                DriveLetter = "C",
                IncludeRiskItems = true,
                IncludeUserFiles = true,
                MinFileAgeHours = 24,
                CurrentUserProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };
            // Progress reports are discarded, and the scan cannot be cancelled.
            var result = await _scanService.ScanAsync(context, new Progress<ScanProgressInfo>(_ => { }), CancellationToken.None);
            // Groups are placed by substring match on Category. A category containing both names
            // lands in both collections, and one containing neither is dropped.
            ReplaceGroups(WeChatGroups, result.Groups.Where(group =>
                group.Category.Contains("微信", StringComparison.OrdinalIgnoreCase)
                || group.Category.Contains("WeChat", StringComparison.OrdinalIgnoreCase)));
            ReplaceGroups(QQGroups, result.Groups.Where(group =>
                group.Category.Contains("QQ", StringComparison.OrdinalIgnoreCase)));

            // These totals cover only the tab that is visible when the scan ends.
            TotalFoundSize = Groups.Sum(group => group.TotalSizeBytes);
            FoundItemCount = Groups.Sum(group => group.ItemCount);
            // Must be set before UpdateSelectionSummary, which writes the header and status text
            // only in the Scanned or Completed state.
            PageStatus = PageWorkStatus.Scanned;

            UpdateSelectionSummary();
            OnPropertyChanged(nameof(CurrentChatTitle));
            OnPropertyChanged(nameof(Groups));
        }
        catch (Exception ex)
        {
            PageStatus = PageWorkStatus.Failed;
            HeaderSummaryText = "扫描失败，请重新扫描";
            StatusText = UserFacingMessage.FromException(ex, "扫描未完成，请稍后重试。");
        }
        finally
        {
            IsScanning = false;
            // ScanButtonText depends on PageStatus but is raised only here, after the first scan
            // leaves NotScanned.
            OnPropertyChanged(nameof(ScanButtonText));
        }
    }

    /// <summary>
    /// Cleans the checked items of the tab that is visible when the call starts. It passes through
    /// a chain of gates, and each gate may return early with a status message. Only after all gates
    /// pass does it mark the page busy.
    /// </summary>
    private async Task CleanAsync()
    {
        // Captured before any await, so a tab switch during the VIP prompt can be detected and the
        // clean abandoned rather than run against the other tab's items.
        var isWeChat = IsWeChatTab;
        if (!CanCleanSelected)
        {
            return;
        }

        if (RequireVipRequest is not null && !await RequireVipRequest())
        {
            StatusText = "该清理功能为VIP权益，请开通后继续。";
            return;
        }

        // Checked again after the await because the user may have cleared the selection, started a
        // scan or switched tabs while the VIP prompt was open.
        if (!CanCleanSelected || isWeChat != IsWeChatTab)
        {
            return;
        }

        // Groups here is still the captured tab, because of the check above.
        var selectedItems = Groups
            .SelectMany(group => group.Items)
            .Where(item => item.IsSelected)
            .ToList();

        // If the chat client appears to be running, the user is asked to confirm; with no hook
        // set, the clean continues. A failed process lookup counts as not running.
        if (isWeChat && selectedItems.Count > 0 && IsAnyProcessRunning("WeChat", "Weixin", "WeChatAppEx"))
        {
            if (ConfirmAppRunningRequest is not null && !ConfirmAppRunningRequest("微信"))
            {
                StatusText = "已取消清理";
                return;
            }
        }

        if (!isWeChat && selectedItems.Count > 0 && IsAnyProcessRunning("QQ", "QQScLauncher", "TIM"))
        {
            if (ConfirmAppRunningRequest is not null && !ConfirmAppRunningRequest("QQ / TIM"))
            {
                StatusText = "已取消清理";
                return;
            }
        }

        // Items flagged for confirmation, privacy-related, not auto-cleanable or high risk must be
        // approved, and without a ConfirmCleanRequest hook such a selection is always cancelled.
        // For example, three selected items with one High-risk item give a one-item confirmItems
        // list and a prompt.
        var confirmItems = selectedItems
            .Where(item => item.NeedConfirm
                || item.IsPrivacyRelated
                || !item.CanAutoClean
                || item.RiskLevel == CleanRiskLevel.High)
            .ToList();
        if (confirmItems.Count > 0 && (ConfirmCleanRequest is null || !ConfirmCleanRequest(confirmItems)))
        {
            StatusText = "已取消清理";
            return;
        }
        IsCleaning = true;
        PageStatus = PageWorkStatus.Cleaning;
        StatusText = "正在清理，请勿关闭程序...";
        try
        {
            // The module name labels the clean and is also passed to TencentCleanPathHelper, which
            // builds the approved chat targets from the confirmed items.
            var moduleName = isWeChat ? "WeChatClean" : "QQClean";
            // The progress callback shows the cleaner's current message, falling back to the
            // default busy text when the message is blank.
            var result = await _cleanerService.CleanAsync(selectedItems, new CleanExecuteContext
            {
                ModuleName = moduleName,
                RequireConfirmation = true,
                SkipRecentModifiedHours = 24,
                MoveToRecycleBinForUserFiles = true,
                ApprovedChatTargets = TencentCleanPathHelper.GetApprovedChatTargets(confirmItems, moduleName)
            }, new Progress<CleanProgressInfo>(info => StatusText = string.IsNullOrWhiteSpace(info.CurrentMessage) ? "正在清理，请勿关闭程序..." : info.CurrentMessage), CancellationToken.None);
            // Reached only if the cleaner returns. The record marks the run as partial when the
            // cleaner reports Success false.
            _historyCallback?.Invoke(new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = isWeChat ? "微信清理" : "QQ清理",
                ReleasedBytes = result.ReleasedBytes,
                CDriveFreeSpaceChangeBytes = result.CDriveFreeSpaceChangeBytes,
                ItemCount = selectedItems.Count,
                MovedCount = result.MovedFileCount,
                SkippedCount = result.SkippedFileCount,
                FailedCount = result.FailedFileCount,
                IssueSummary = CleanResultFormatter.BuildIssueSummary(result),
                Result = result.Success ? "已完成" : "部分完成"
            });
            // The rescan refreshes groups and totals after the clean. ScanAsync catches its own
            // errors, so a failed rescan leaves PageStatus Failed and the clean summary below is
            // not shown.
            await ScanAsync();
            if (PageStatus == PageWorkStatus.Scanned)
            {
                // UpdateSelectionSummary treats Completed like Scanned, so later checkbox changes
                // keep updating the header and status.
                PageStatus = PageWorkStatus.Completed;
                StatusText = CleanResultFormatter.BuildCompactStatus(result);
            }
        }
        catch (Exception ex)
        {
            PageStatus = PageWorkStatus.Failed;
            HeaderSummaryText = "清理失败，请重新扫描";
            StatusText = UserFacingMessage.FromException(ex, "清理未完成，请查看诊断日志后重试。");
            // Only the exception message is logged; the user sees the friendly text set above.
            _log.Error(ex.Message);
        }
        finally
        {
            IsCleaning = false;
            RaiseCommandState();
        }
    }

    /// <summary>
    /// Unhooking before Clear stops removed items from keeping this view model's handler attached
    /// and triggering summary updates after a rescan.
    /// </summary>
    private void ReplaceGroups(ObservableCollection<CleanFileGroup> target, IEnumerable<CleanFileGroup> groups)
    {
        foreach (var existing in target)
        {
            UnhookGroup(existing);
        }

        target.Clear();
        foreach (var group in groups)
        {
            HookGroup(group);
            target.Add(group);
        }
    }

    private void HookGroup(CleanFileGroup group)
    {
        // Runs before any handler is attached, so this refresh cannot reach UpdateSelectionSummary
        // through this view model.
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
    /// Only IsSelected matters, and it is ignored while QuickSelection applies a bulk change, so
    /// the summary is not recomputed once per item.
    /// </summary>
    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!QuickSelection.IsApplying && e.PropertyName == nameof(CleanFileItem.IsSelected))
        {
            UpdateSelectionSummary();
        }
    }

    /// <summary>
    /// Recomputes every total by walking all items of the visible tab. The texts are rewritten only
    /// in the Scanned or Completed state and otherwise keep their last value. Example: 5 items
    /// found and none selected gives a status of 5 found with the TotalFoundSize; selecting 2
    /// switches it to 2 selected with their summed size.
    /// </summary>
    private void UpdateSelectionSummary()
    {
        TotalFoundSize = Groups.Sum(group => group.TotalSizeBytes);
        FoundItemCount = Groups.Sum(group => group.ItemCount);
        SelectedItemCount = Groups.SelectMany(group => group.Items).Count(item => item.IsSelected);
        SelectedSize = Groups.SelectMany(group => group.Items)
            .Where(item => item.IsSelected)
            .Sum(item => item.SizeBytes);
        if (PageStatus is PageWorkStatus.Scanned or PageWorkStatus.Completed)
        {
            HeaderSummaryText = FoundItemCount > 0
                ? $"{CurrentChatTitle}，已勾选 {DiskScannerService.FormatSize(SelectedSize)}"
                : "未发现明显可释放项目";
            StatusText = SelectedItemCount > 0
                ? $"已选择 {SelectedItemCount} 项，已选中 {DiskScannerService.FormatSize(SelectedSize)}"
                : FoundItemCount == 0
                    ? "未发现可释放项目"
                    : $"已发现 {FoundItemCount} 项，可释放 {DiskScannerService.FormatSize(TotalFoundSize)}";
        }
        // Raised unconditionally, because setting SelectedItemCount does not itself notify
        // CanCleanSelected or the clean command.
        OnPropertyChanged(nameof(CanCleanSelected));
        OnPropertyChanged(nameof(CurrentChatTitle));
        _cleanCommand.RaiseCanExecuteChanged();
        QuickSelection.RaiseCanExecuteChanged();
    }

    private void RaiseCommandState()
    {
        _scanCommand.RaiseCanExecuteChanged();
        _cleanCommand.RaiseCanExecuteChanged();
        QuickSelection.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns true at the first name with a matching process. A name whose lookup throws is
    /// skipped, so lookup errors count as not running.
    /// </summary>
    private static bool IsAnyProcessRunning(params string[] processNames)
    {
        foreach (var processName in processNames)
        {
            try
            {
                if (Process.GetProcessesByName(processName).Length > 0)
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Assigns and raises PropertyChanged only when the value differs under the default comparer.
    /// It returns whether it changed so callers raise dependent properties only on real changes.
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
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
