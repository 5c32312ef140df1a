/*
 * Scans for files with a DownloadsInstallPackageScanService and lets the user clean the selected
 * ones through an injected ICleanerService. ScanAsync fills Items, and ReplaceItems hooks each
 * item's PropertyChanged so that toggling IsSelected recomputes the counts, sizes and texts in
 * UpdateSelectionSummary. FileSelection works on the same Items, the same category filter and the
 * same busy flag. CleanAsync first passes an optional VIP check and an optional confirmation for
 * risky items, then runs the cleaner, reports a history record and rescans. IsScanning and
 * IsCleaning decide which commands can run.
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
/// Property changes go through SetField, so the UI is notified only when a value actually changes.
/// </summary>
public sealed class DownloadsCleanPageViewModel : INotifyPropertyChanged
{
    private readonly LogService _log;
    private readonly ICleanScanService _scanService;
    private readonly ICleanerService _cleanerService;
    private readonly Action<CleanHistoryRecord>? _historyCallback;
    private readonly RelayCommand _scanCommand;
    private readonly RelayCommand _cleanCommand;
    private readonly RelayCommand _selectCategoryCommand;
    private PageWorkStatus _pageStatus;
    private bool _isScanning;
    private bool _isCleaning;
    private long _totalFoundSize;
    private long _selectedSize;
    private int _foundItemCount;
    private int _selectedItemCount;
    private string _statusText = "请先扫描，查看可处理项目";
    private string _headerSummaryText = "请先扫描，查看可释放空间";
    /// <summary>
    /// "全部" is the category that IsInSelectedCategory matches against every item.
    /// </summary>
    private string _selectedCategory = "全部";

    public DownloadsCleanPageViewModel(
        LogService log,
        ICleanerService cleanerService,
        Action<CleanHistoryRecord>? historyCallback = null)
    {
        _log = log;
        // The scan service is built here from the log, while the cleaner service is supplied by
        // the caller.
        _scanService = new DownloadsInstallPackageScanService(log);
        _cleanerService = cleanerService;
        _historyCallback = historyCallback;
        Items = new ObservableCollection<CleanFileItem>();
        // SelectCategory accepts only these values, and the first one acts as the wildcard.
        Categories = new ObservableCollection<string>
        {
            "全部",
            "安装包",
            "压缩包",
            "镜像",
            "临时下载",
            "隐私提醒"
        };
        // The canExecute predicates are evaluated again only when RaiseCanExecuteChanged is
        // called, so every state change must go through RaiseCommandState or
        // UpdateSelectionSummary.
        _scanCommand = new RelayCommand(async _ => await ScanAsync(), _ => CanScan);
        _cleanCommand = new RelayCommand(async _ => await CleanAsync(), _ => CanCleanSelected);
        _selectCategoryCommand = new RelayCommand(parameter => SelectCategory(parameter as string));
        // The busy flag is passed as a lambda so FileSelection reads the current value each time.
        // The last argument lets FileSelection trigger a summary refresh.
        FileSelection = new FileListSelection(
            Items,
            IsInSelectedCategory,
            () => ShowBusyIndicator,
            UpdateSelectionSummary);
        ScanCommand = _scanCommand;
        CleanCommand = _cleanCommand;
        SelectCategoryCommand = _selectCategoryCommand;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<CleanFileItem> Items { get; }

    public FileListSelection FileSelection { get; }

    public ObservableCollection<string> Categories { get; }

    public ICommand ScanCommand { get; }

    public ICommand CleanCommand { get; }

    public ICommand SelectCategoryCommand { get; }

    /// <summary>
    /// If this is null, risky items are cleaned without asking. If it returns false, the clean is
    /// cancelled.
    /// </summary>
    public Func<IReadOnlyList<CleanFileItem>, bool>? ConfirmCleanRequest { get; set; }

    /// <summary>
    /// If this is null, the VIP check is skipped entirely.
    /// </summary>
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
            // ShowBusyIndicator, CanScan and CanCleanSelected are computed, so they have to be
            // announced by hand when this flag changes.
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

    public bool ShowBusyIndicator => IsScanning || IsCleaning;

    public bool CanScan => !IsScanning && !IsCleaning;

    public bool CanCleanSelected => !IsScanning && !IsCleaning && SelectedItemCount > 0;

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
    /// The PageStatus setter does not raise this property, so ScanAsync raises it in its finally
    /// block.
    /// </summary>
    public string ScanButtonText => PageStatus == PageWorkStatus.NotScanned ? "扫描下载目录" : "重新扫描";

    public string SelectedCategory
    {
        get => _selectedCategory;
        private set
        {
            // The select-all scope of FileSelection depends on the filter, so its commands are
            // requeried when the category changes.
            if (SetField(ref _selectedCategory, value))
            {
                OnPropertyChanged(nameof(FilteredItems));
                FileSelection.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The result is rebuilt on every enumeration rather than stored, so bound views refresh only
    /// when a PropertyChanged for FilteredItems is raised.
    /// </summary>
    public IEnumerable<CleanFileItem> FilteredItems => Items
        .Where(IsInSelectedCategory)
        .OrderByDescending(item => item.SizeBytes);

    private bool IsInSelectedCategory(CleanFileItem item)
    {
        // Matching uses exact string equality against FileType.
        return SelectedCategory == "全部" || item.FileType == SelectedCategory;
    }

    private async Task ScanAsync()
    {
        // The busy flags are set before the await, so the commands are disabled while the scan
        // runs.
        IsScanning = true;
        PageStatus = PageWorkStatus.Scanning;
        StatusText = "正在扫描，请稍候...";
        HeaderSummaryText = "正在扫描，请稍候...";

        try
        {
            // Only files older than 24 hours are considered, and risky items and user files are
            // both included.
            var context = new CleanScanContext
            {
                ModuleName = "DownloadsClean",
                DriveLetter = "C",
                IncludeRiskItems = true,
                IncludeUserFiles = true,
                MinFileAgeHours = 24,
                CurrentUserProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };

            // Progress reports are discarded and the scan cannot be cancelled.
            var result = await _scanService.ScanAsync(context, new Progress<ScanProgressInfo>(_ => { }), CancellationToken.None);
            // The groups are flattened and sorted by size, largest first. For example, items of 5
            // MB and 20 MB become 20, then 5.
            ReplaceItems(result.Groups.SelectMany(group => group.Items).OrderByDescending(item => item.SizeBytes));
            // The totals come from the scan result, not from counting Items.
            TotalFoundSize = result.TotalSizeBytes;
            FoundItemCount = result.TotalItemCount;
            PageStatus = PageWorkStatus.Scanned;
            // This call comes after PageStatus is set to Scanned; otherwise the status check in
            // UpdateSelectionSummary would skip rewriting the texts.
            UpdateSelectionSummary();
            OnPropertyChanged(nameof(FilteredItems));
        }
        catch (Exception ex)
        {
            // On failure, Items keeps the contents of the previous scan.
            PageStatus = PageWorkStatus.Failed;
            HeaderSummaryText = "扫描失败，请重新扫描";
            StatusText = UserFacingMessage.FromException(ex, "扫描未完成，请稍后重试。");
        }
        finally
        {
            IsScanning = false;
            OnPropertyChanged(nameof(ScanButtonText));
        }
    }

    private async Task CleanAsync()
    {
        // The check is repeated after the awaited VIP callback, because scanning or deselection
        // may happen while it is pending.
        if (!CanCleanSelected)
        {
            return;
        }

        if (RequireVipRequest != null && !await RequireVipRequest())
        {
            StatusText = "该清理功能为VIP权益，请开通后继续。";
            return;
        }

        if (!CanCleanSelected)
        {
            return;
        }

        // Items is used here rather than FilteredItems, so selected items in hidden categories are
        // cleaned too.
        var selectedItems = Items.Where(item => item.IsSelected).ToList();
        // An item counts as risky if any one of these flags holds, even when the others look
        // harmless.
        var riskyItems = selectedItems
            .Where(item => item.NeedConfirm || item.IsPrivacyRelated || !item.CanAutoClean || item.RiskLevel == CleanRiskLevel.High)
            .ToList();
        if (riskyItems.Count > 0 && ConfirmCleanRequest != null && !ConfirmCleanRequest(riskyItems))
        {
            StatusText = "已取消清理";
            return;
        }

        IsCleaning = true;
        PageStatus = PageWorkStatus.Cleaning;
        StatusText = "正在清理，请勿关闭程序...";

        try
        {
            // TransferRootPath is reloaded from settings on each clean.
            var cleanResult = await _cleanerService.CleanAsync(
                selectedItems,
                new CleanExecuteContext
                {
                    ModuleName = "DownloadsClean",
                    RequireConfirmation = true,
                    SkipRecentModifiedHours = 24,
                    MoveToRecycleBinForUserFiles = true,
                    MoveToTransferFolderForUserFiles = true,
                    TransferRootPath = new CleanExclusionSettingsService(_log).Load().TransferRootPath
                },
                new Progress<CleanProgressInfo>(info =>
                {
                    // Each progress report replaces the status text, and a blank message falls
                    // back to the generic cleaning text.
                    StatusText = string.IsNullOrWhiteSpace(info.CurrentMessage)
                        ? "正在清理，请勿关闭程序..."
                        : info.CurrentMessage;
                }),
                CancellationToken.None);

            // ItemCount is the number of selected items, not the number actually removed. When
            // Success is false, the result is recorded as partial.
            _historyCallback?.Invoke(new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = "下载与安装包",
                ReleasedBytes = cleanResult.ReleasedBytes,
                CDriveFreeSpaceChangeBytes = cleanResult.CDriveFreeSpaceChangeBytes,
                ItemCount = selectedItems.Count,
                MovedCount = cleanResult.MovedFileCount,
                SkippedCount = cleanResult.SkippedFileCount,
                FailedCount = cleanResult.FailedFileCount,
                IssueSummary = CleanResultFormatter.BuildIssueSummary(cleanResult),
                Result = cleanResult.Success ? "已完成" : "部分完成"
            });
            PageStatus = PageWorkStatus.Completed;
            StatusText = CleanResultFormatter.BuildCompactStatus(cleanResult);
            // The rescan runs while IsCleaning is still true, so the busy indicator stays on and
            // the scan command stays disabled. The rescan's own status texts replace the compact
            // status set just above.
            await ScanAsync();
        }
        catch (Exception exception)
        {
            // ScanAsync handles its own exceptions, so this catches failures from the cleaner or
            // the history callback.
            PageStatus = PageWorkStatus.Failed;
            HeaderSummaryText = "清理失败，请重新扫描";
            StatusText = UserFacingMessage.FromException(exception, "清理未完成，请查看诊断日志后重试。");
            _log.Error(exception.Message);
        }
        finally
        {
            IsCleaning = false;
            RaiseCommandState();
        }
    }

    private void SelectCategory(string? category)
    {
        // Null, blank or unknown categories are ignored, which keeps the current filter.
        if (string.IsNullOrWhiteSpace(category) || !Categories.Contains(category))
        {
            return;
        }

        SelectedCategory = category;
    }

    private void ReplaceItems(IEnumerable<CleanFileItem> items)
    {
        // Handlers are detached from the old items so that stale items no longer trigger summary
        // updates.
        foreach (var item in Items)
        {
            item.PropertyChanged -= Item_PropertyChanged;
        }

        Items.Clear();
        foreach (var item in items)
        {
            item.PropertyChanged += Item_PropertyChanged;
            Items.Add(item);
        }
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Per-item updates are skipped while FileSelection is applying a bulk change, and changes
        // to any property other than IsSelected are ignored.
        if (FileSelection.IsApplying || e.PropertyName != nameof(CleanFileItem.IsSelected))
        {
            return;
        }

        UpdateSelectionSummary();
    }

    /// <summary>
    /// Selection is counted across all Items, whatever the category. For example, selecting items
    /// of 10 MB, 5 MB and 1 MB gives a count of 3 and a size of 16 MB.
    /// </summary>
    private void UpdateSelectionSummary()
    {
        SelectedItemCount = Items.Count(item => item.IsSelected);
        SelectedSize = Items.Where(item => item.IsSelected).Sum(item => item.SizeBytes);
        // In the Scanning, Cleaning or Failed states the texts keep their current messages, and
        // only the counts and command states refresh.
        if (PageStatus is PageWorkStatus.Scanned or PageWorkStatus.Completed)
        {
            HeaderSummaryText = FoundItemCount == 0
                ? "未发现明显可释放项目"
                : $"发现 {FoundItemCount} 个下载/安装包文件，共 {DiskScannerService.FormatSize(TotalFoundSize)}";
            StatusText = SelectedItemCount > 0
                ? $"已选择 {SelectedItemCount} 项，已选中 {DiskScannerService.FormatSize(SelectedSize)}"
                : FoundItemCount == 0
                    ? "未发现可释放项目"
                    : $"已发现 {FoundItemCount} 个下载/安装包文件，可释放 {DiskScannerService.FormatSize(TotalFoundSize)}";
        }

        OnPropertyChanged(nameof(CanCleanSelected));
        _cleanCommand.RaiseCanExecuteChanged();
        FileSelection.RaiseCanExecuteChanged();
    }

    private void RaiseCommandState()
    {
        _scanCommand.RaiseCanExecuteChanged();
        _cleanCommand.RaiseCanExecuteChanged();
        FileSelection.RaiseCanExecuteChanged();
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false and raise no notification, which lets callers such as
        // IsScanning skip their dependent updates.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is given.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
