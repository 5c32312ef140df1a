/*
 * Finds large files on drive C, shows them as one size-sorted list that can be filtered by
 * category, and cleans the selected ones. ScanAsync fills Items and the totals. Item selection
 * changes feed UpdateSelectionSummary, which recomputes counts, sizes and texts and refreshes
 * command states. CleanAsync asks for optional VIP and risk confirmation, runs the cleaner,
 * reports a history record and then rescans. IsScanning and IsCleaning are shared gates: while
 * either is true, the scan, clean and bulk-selection commands are disabled.
 */
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Services.Cleaning;
using CPanCleaner.Services.Scanning;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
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
        // The scan service is built here with the log, not passed in, so this page always uses the
        // large-file scanner.
        _scanService = new LargeFileScanService(log);
        _cleanerService = cleanerService;
        _historyCallback = historyCallback;
        Items = new ObservableCollection<CleanFileItem>();
        Categories = new ObservableCollection<string>
        {
            "全部", "视频", "文档", "图片", "压缩包", "安装包", "镜像", "其他"
        };

        _scanCommand = new RelayCommand(async _ => await ScanAsync(), _ => CanScan);
        _cleanCommand = new RelayCommand(async _ => await CleanAsync(), _ => CanCleanSelected);
        _selectCategoryCommand = new RelayCommand(parameter => SelectCategory(parameter as string));
        // Bulk selection works on all Items but treats only the selected category as the current
        // list. It is disabled while scanning or cleaning, and it refreshes the summary once after
        // each bulk change.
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
    /// When this is null, items that need confirmation are cleaned without asking. When it returns
    /// false, the clean is cancelled.
    /// </summary>
    public Func<IReadOnlyList<CleanFileItem>, bool>? ConfirmCleanRequest { get; set; }

    /// <summary>
    /// When this is null, the VIP gate is skipped entirely.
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
            // Dependent properties and command states are refreshed only when the value actually
            // changes.
            if (!SetField(ref _isScanning, value)) return;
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
            if (!SetField(ref _isCleaning, value)) return;
            RaiseCommandState();
            OnPropertyChanged(nameof(ShowBusyIndicator));
            OnPropertyChanged(nameof(CanScan));
            OnPropertyChanged(nameof(CanCleanSelected));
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
    /// PageStatus does not raise this property, so ScanAsync raises it explicitly in its finally
    /// block.
    /// </summary>
    public string ScanButtonText =>
        PageStatus != PageWorkStatus.NotScanned
            ? "重新扫描"
            : "扫描大文件";

    public string SelectedCategory
    {
        get => _selectedCategory;
        private set
        {
            if (!SetField(ref _selectedCategory, value)) return;
            // A category change alters which items select-all may pick, so the selection commands
            // must re-query CanExecute.
            OnPropertyChanged(nameof(FilteredItems));
            FileSelection.RaiseCanExecuteChanged();
        }
    }

    public IEnumerable<CleanFileItem> FilteredItems
        => Items.Where(IsInSelectedCategory).OrderByDescending(item => item.SizeBytes);

    /// <summary>
    /// The "全部" entry matches every item. Any other category must equal the item's FileType
    /// exactly.
    /// </summary>
    private bool IsInSelectedCategory(CleanFileItem item)
        => SelectedCategory == "全部" || item.FileType == SelectedCategory;

    private async Task ScanAsync()
    {
        // Raising IsScanning first disables the commands before any await, so a second scan or a
        // clean cannot start mid-scan.
        IsScanning = true;
        PageStatus = PageWorkStatus.Scanning;
        StatusText = "正在扫描，请稍候...";
        HeaderSummaryText = "正在扫描，请稍候...";
        try
        {
            var context = new CleanScanContext
            {
                ModuleName = "LargeFiles",
                DriveLetter = "C",
                IncludeRiskItems = true,
                IncludeUserFiles = true,
                MinFileAgeHours = 24,
                CurrentUserProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };

            var result = await _scanService.ScanAsync(
                context,
                new Progress<ScanProgressInfo>(_ => { }),
                CancellationToken.None);

            // Groups are flattened into a single list, largest file first.
            ReplaceItems(result.Groups
                .SelectMany(group => group.Items)
                .OrderByDescending(item => item.SizeBytes));
            // The totals come from the scan result rather than from Items, so they follow the
            // scanner's own counts.
            TotalFoundSize = result.TotalSizeBytes;
            FoundItemCount = result.TotalItemCount;
            PageStatus = PageWorkStatus.Scanned;
            // This call comes after PageStatus becomes Scanned, because the header and status
            // texts are only rewritten in the Scanned or Completed state.
            UpdateSelectionSummary();
            OnPropertyChanged(nameof(FilteredItems));
        }
        catch (Exception ex)
        {
            // On failure Items keeps its previous contents, and only the status and texts report
            // the error.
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
        // The check is repeated after the awaited VIP prompt, because the selection or busy state
        // may have changed while it was open.
        if (!CanCleanSelected) return;

        if (RequireVipRequest is not null && !await RequireVipRequest())
        {
            StatusText = "该清理功能为VIP权益，请开通后继续。";
            return;
        }

        if (!CanCleanSelected) return;

        var selectedItems = Items.Where(item => item.IsSelected).ToList();
        // An item is high-risk if it needs confirmation, touches privacy, cannot be cleaned
        // automatically or has a High risk level; any one of these is enough.
        var highRiskItems = selectedItems.Where(item =>
            item.NeedConfirm ||
            item.IsPrivacyRelated ||
            !item.CanAutoClean ||
            item.RiskLevel == CleanRiskLevel.High).ToList();
        if (highRiskItems.Count > 0 && ConfirmCleanRequest is not null &&
            !ConfirmCleanRequest(highRiskItems))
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
                    MoveToTransferFolderForUserFiles = true,
                    TransferRootPath = new CleanExclusionSettingsService(_log).Load().TransferRootPath
                },
                new Progress<CleanProgressInfo>(info =>
                {
                    // A blank progress message falls back to the generic cleaning text.
                    StatusText = string.IsNullOrWhiteSpace(info.CurrentMessage)
                        ? "正在清理，请勿关闭程序..."
                        : info.CurrentMessage;
                }),
                CancellationToken.None);

            // ItemCount is the number of items selected for cleaning, which can differ from the
            // moved, skipped and failed counts the cleaner reports.
            _historyCallback?.Invoke(new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = "大文件专清",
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
            // The rescan replaces the compact result text and sets PageStatus back to Scanned.
            // ScanAsync catches its own exceptions, so a failed rescan does not reach the catch
            // below. IsCleaning stays true throughout, which keeps the commands disabled.
            await ScanAsync();
        }
        catch (Exception exception)
        {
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
        // A blank name or one not in Categories is ignored, so the filter can only hold a listed
        // value.
        if (string.IsNullOrWhiteSpace(category) || !Categories.Contains(category)) return;
        SelectedCategory = category;
    }

    private void ReplaceItems(IEnumerable<CleanFileItem> items)
    {
        // Handlers are removed from the old items first, so replaced items no longer trigger
        // summary updates.
        foreach (var old in Items)
            old.PropertyChanged -= Item_PropertyChanged;

        Items.Clear();
        foreach (var item in items)
        {
            item.PropertyChanged += Item_PropertyChanged;
            Items.Add(item);
        }
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // During a bulk select or clear, each item would otherwise recompute the summary;
        // FileListSelection calls it once when it finishes.
        if (FileSelection.IsApplying || e.PropertyName != nameof(CleanFileItem.IsSelected))
            return;

        UpdateSelectionSummary();
    }

    private void UpdateSelectionSummary()
    {
        // The counts cover all Items, not just the filtered view. For example, with files of 100
        // and 200 bytes selected in another category, SelectedItemCount is 2 and SelectedSize is
        // 300.
        SelectedItemCount = Items.Count(item => item.IsSelected);
        SelectedSize = Items.Where(item => item.IsSelected).Sum(item => item.SizeBytes);
        // The texts are left alone while scanning, cleaning or after a failure, so those messages
        // are not overwritten.
        if (PageStatus is PageWorkStatus.Scanned or PageWorkStatus.Completed)
        {
            HeaderSummaryText = FoundItemCount == 0
                ? "未发现明显可处理项目"
                : $"发现 {FoundItemCount} 个大文件，共 {DiskScannerService.FormatSize(TotalFoundSize)}";
            StatusText = SelectedItemCount > 0
                ? $"已选择 {SelectedItemCount} 项，已选中 {DiskScannerService.FormatSize(SelectedSize)}"
                : FoundItemCount == 0
                    ? "未发现可处理项目"
                    : $"已发现 {FoundItemCount} 个大文件，可释放 {DiskScannerService.FormatSize(TotalFoundSize)}";
        }
        // CanCleanSelected depends on SelectedItemCount but is not raised by its setter, so it is
        // raised here together with the command states.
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
        // An equal value raises no notification and returns false, which lets callers skip
        // dependent updates.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
