using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Services.Cleaning;
using CPanCleaner.Services.Scanning;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CPanCleaner.ViewModels;

public sealed class LargeFilePageViewModel : INotifyPropertyChanged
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
    private string _selectedCategory = "全部";

    public LargeFilePageViewModel(
        LogService log,
        ICleanerService cleanerService,
        Action<CleanHistoryRecord>? historyCallback = null)
    {
        _log = log;
        _scanService = new LargeFileScanService(log);
        _cleanerService = cleanerService;
        _historyCallback = historyCallback;
        Items = new ObservableCollection<CleanFileItem>();
        Categories = new ObservableCollection<string>
        {
            "全部", "视频", "文档", "图片", "压缩包", "安装包", "镜像", "其他"
        };

        // The CanExecute delegates read the busy flags and the selection count. RaiseCommandState
        // must run whenever any of these change, or the buttons keep a stale enabled state.
        _scanCommand = new RelayCommand(async _ => await ScanAsync(), _ => CanScan);
        _cleanCommand = new RelayCommand(async _ => await CleanAsync(), _ => CanCleanSelected);
        _selectCategoryCommand = new RelayCommand(parameter => SelectCategory(parameter as string));
        ScanCommand = _scanCommand;
        CleanCommand = _cleanCommand;
        SelectCategoryCommand = _selectCategoryCommand;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public ObservableCollection<CleanFileItem> Items { get; }
    public ObservableCollection<string> Categories { get; }
    public ICommand ScanCommand { get; }
    public ICommand CleanCommand { get; }
    public ICommand SelectCategoryCommand { get; }

    public Func<IReadOnlyList<CleanFileItem>, bool>? ConfirmCleanRequest { get; set; }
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
            // SetField returns false when the value is unchanged, so command state and dependent
            // properties are raised only on a real transition.
            if (!SetField(ref _isScanning, value))
            {
                return;
            }

            RaiseCommandState();
            OnPropertyChanged(nameof(ShowBusyIndicator));
            OnPropertyChanged(nameof(CanScan));
            OnPropertyChanged(nameof(CanCleanSelected));
        }
    }

    public bool IsCleaning
    {
        get => _isCleaning;
        private set
        {
            if (!SetField(ref _isCleaning, value))
            {
                return;
            }

            RaiseCommandState();
            OnPropertyChanged(nameof(ShowBusyIndicator));
            OnPropertyChanged(nameof(CanScan));
            OnPropertyChanged(nameof(CanCleanSelected));
        }
    }

    public bool ShowBusyIndicator => IsScanning || IsCleaning;
    public bool CanScan => !IsScanning && !IsCleaning;
    public bool CanCleanSelected => !IsScanning && !IsCleaning && SelectedItemCount > 0;
    public long TotalFoundSize { get => _totalFoundSize; private set => SetField(ref _totalFoundSize, value); }
    public long SelectedSize { get => _selectedSize; private set => SetField(ref _selectedSize, value); }
    public int FoundItemCount { get => _foundItemCount; private set => SetField(ref _foundItemCount, value); }
    public int SelectedItemCount { get => _selectedItemCount; private set => SetField(ref _selectedItemCount, value); }
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }
    public string HeaderSummaryText { get => _headerSummaryText; private set => SetField(ref _headerSummaryText, value); }
    public string ScanButtonText => PageStatus == PageWorkStatus.NotScanned ? "扫描大文件" : "重新扫描";
    public string SelectedCategory
    {
        get => _selectedCategory;
        private set
        {
            if (SetField(ref _selectedCategory, value))
            {
                OnPropertyChanged(nameof(FilteredItems));
            }
        }
    }

    /// <summary>
    /// A new sorted sequence is built on every read. Callers raise FilteredItems after changes to
    /// Items, selection or category so the view re-reads it.
    /// </summary>
    public IEnumerable<CleanFileItem> FilteredItems
    {
        get
        {
            // "全部" must match the first entry in Categories. Any other category filters by exact
            // FileType equality.
            if (SelectedCategory == "全部")
            {
                return Items.OrderByDescending(item => item.SizeBytes);
            }

            return Items.Where(item => item.FileType == SelectedCategory)
                .OrderByDescending(item => item.SizeBytes);
        }
    }

    private async Task ScanAsync()
    {
        IsScanning = true;
        PageStatus = PageWorkStatus.Scanning;
        StatusText = "正在扫描，请稍候...";
        HeaderSummaryText = "正在扫描，请稍候...";

        try
        {
            // Files modified within the last 24 hours are excluded from the scan.
            // SkipRecentModifiedHours applies the same window again when cleaning.
            var scanContext = new CleanScanContext
            {
                ModuleName = "LargeFiles",
                DriveLetter = "C",
                IncludeRiskItems = true,
                IncludeUserFiles = true,
                MinFileAgeHours = 24,
                CurrentUserProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };

            var result = await _scanService.ScanAsync(
                scanContext,
                new Progress<ScanProgressInfo>(_ => { }),
                CancellationToken.None);

            // Items from all groups are flattened and ordered largest first. ReplaceItems also
            // rewires each item's PropertyChanged handler.
            ReplaceItems(result.Groups.SelectMany(group => group.Items).OrderByDescending(item => item.SizeBytes));
            TotalFoundSize = result.TotalSizeBytes;
            FoundItemCount = result.TotalItemCount;
            PageStatus = PageWorkStatus.Scanned;
            UpdateSelectionSummary();
            OnPropertyChanged(nameof(FilteredItems));
        }
        catch (Exception exception)
        {
            PageStatus = PageWorkStatus.Failed;
            HeaderSummaryText = "扫描失败，请重新扫描";
            StatusText = $"扫描失败：{exception.Message}";
        }
        finally
        {
            // The finally block clears IsScanning even after a failure, so the scan button is
            // re-enabled. ScanButtonText changes to "重新扫描" once PageStatus leaves NotScanned.
            IsScanning = false;
            OnPropertyChanged(nameof(ScanButtonText));
        }
    }

    private async Task CleanAsync()
    {
        // The selection is copied to a list here so that the prompt, the cleaner call and the
        // history ItemCount all use the same set, even if checkboxes change while awaiting.
        var selectedItems = Items.Where(item => item.IsSelected).ToList();
        if (selectedItems.Count == 0)
        {
            return;
        }

        // A null RequireVipRequest means there is no tier gate. When set, it is awaited before the
        // risk prompt, so unpaid users never see the confirmation.
        if (RequireVipRequest != null && !await RequireVipRequest())
        {
            StatusText = "该清理功能为VIP权益，请开通后继续。";
            return;
        }

        // An item counts as risky if any one of these flags holds. Such items go to
        // ConfirmCleanRequest, but the cleaner still receives the full selection.
        var riskyItems = selectedItems
            .Where(item => item.NeedConfirm
                || item.IsPrivacyRelated
                || !item.CanAutoClean
                || item.RiskLevel == CleanRiskLevel.High)
            .ToList();
        // The prompt is shown only when at least one risky item is selected and a handler is
        // attached. With no handler the clean goes ahead without asking. A false return cancels
        // before any busy flag is set.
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
            var result = await _cleanerService.CleanAsync(
                selectedItems,
                new CleanExecuteContext
                {
                    ModuleName = "LargeFiles",
                    RequireConfirmation = true,
                    SkipRecentModifiedHours = 24,
                    MoveToRecycleBinForUserFiles = true,
                    MoveToTransferFolderForUserFiles = true
                },
                new Progress<CleanProgressInfo>(info => StatusText = string.IsNullOrWhiteSpace(info.CurrentMessage)
                    ? "正在清理，请勿关闭程序..."
                    : info.CurrentMessage),
                CancellationToken.None);

            // The history record is written before the rescan. Result is "部分完成" whenever
            // result.Success is false, even if some bytes were released.
            _historyCallback?.Invoke(new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = "大文件专清",
                ReleasedBytes = result.ReleasedBytes,
                ItemCount = selectedItems.Count,
                MovedCount = result.MovedFileCount,
                SkippedCount = result.SkippedFileCount,
                FailedCount = result.FailedFileCount,
                IssueSummary = CleanResultFormatter.BuildIssueSummary(result),
                Result = result.Success ? "已完成" : "部分完成"
            });

            PageStatus = PageWorkStatus.Completed;
            StatusText = CleanResultFormatter.BuildCompactStatus(result);
            // Rescanning here resets the page afterwards. ScanAsync sets PageStatus to Scanned and
            // rewrites StatusText, so the compact clean result set just above is replaced once the
            // scan finishes. ScanAsync catches its own exceptions, so a failed rescan shows as a
            // scan failure and never reaches the clean catch below.
            await ScanAsync();
        }
        catch (Exception exception)
        {
            PageStatus = PageWorkStatus.Failed;
            HeaderSummaryText = "清理失败，请重新扫描";
            StatusText = $"清理失败：{exception.Message}";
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
        // Null, blank or unknown category names are ignored, leaving the current filter unchanged.
        if (string.IsNullOrWhiteSpace(category) || !Categories.Contains(category))
        {
            return;
        }

        SelectedCategory = category;
    }

    /// <summary>
    /// Handlers are detached from the previous scan's items so that toggling a stale item can no
    /// longer change the selection summary.
    /// </summary>
    private void ReplaceItems(IEnumerable<CleanFileItem> items)
    {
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
        if (e.PropertyName == nameof(CleanFileItem.IsSelected))
        {
            UpdateSelectionSummary();
        }
    }

    private void UpdateSelectionSummary()
    {
        SelectedItemCount = Items.Count(item => item.IsSelected);
        SelectedSize = Items.Where(item => item.IsSelected).Sum(item => item.SizeBytes);
        // The summary texts are rewritten only in Scanned or Completed. This is why ScanAsync sets
        // PageStatus to Scanned before calling this. During scanning or cleaning, the texts set by
        // those methods stay visible.
        if (PageStatus is PageWorkStatus.Scanned or PageWorkStatus.Completed)
        {
            // Header and status use the scan result's totals, not a sum over Items. FoundItemCount
            // 0 gives the empty-state texts.
            HeaderSummaryText = FoundItemCount == 0
                ? "未发现明显可处理项目"
                : $"发现 {FoundItemCount} 个大文件，共 {DiskScannerService.FormatSize(TotalFoundSize)}";
            StatusText = SelectedItemCount > 0
                ? $"已选择 {SelectedItemCount} 项，已选中 {DiskScannerService.FormatSize(SelectedSize)}"
                : FoundItemCount == 0
                    ? "未发现可处理项目"
                    : $"已发现 {FoundItemCount} 个大文件，可释放 {DiskScannerService.FormatSize(TotalFoundSize)}";
        }

        OnPropertyChanged(nameof(CanCleanSelected));
        OnPropertyChanged(nameof(FilteredItems));
        _cleanCommand.RaiseCanExecuteChanged();
    }

    private void RaiseCommandState()
    {
        _scanCommand.RaiseCanExecuteChanged();
        _cleanCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// This returns true only when the value actually changed, and only then raises PropertyChanged
    /// for the calling property.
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
