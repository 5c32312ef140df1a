using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Services.Cleaning;
using CPanCleaner.Services.Scanning;

namespace CPanCleaner.ViewModels
{
    /// <summary>
    /// 下载与安装包页面状态管理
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

        /// <summary>
        /// 页面工作状态
        /// </summary>
        private PageWorkStatus _pageStatus;

        /// <summary>
        /// 是否正在扫描
        /// </summary>
        private bool _isScanning;

        /// <summary>
        /// 是否正在清理
        /// </summary>
        private bool _isCleaning;

        /// <summary>
        /// 总发现大小
        /// </summary>
        private long _totalFoundSize;

        /// <summary>
        /// 选中大小
        /// </summary>
        private long _selectedSize;

        /// <summary>
        /// 发现项目数
        /// </summary>
        private int _foundItemCount;

        /// <summary>
        /// 选中项目数
        /// </summary>
        private int _selectedItemCount;

        /// <summary>
        /// 状态文本
        /// </summary>
        private string _statusText = "请先扫描，查看可处理项目";

        /// <summary>
        /// 头部摘要文本
        /// </summary>
        private string _headerSummaryText = "请先扫描，查看可释放空间";

        /// <summary>
        /// 筛选分类
        /// </summary>
        private string _selectedCategory = "全部";

        public DownloadsCleanPageViewModel(LogService log, ICleanerService cleanerService, Action<CleanHistoryRecord>? historyCallback = null)
        {
            _log = log;
            // The scan service is built here rather than injected, so this page always scans with
            // the downloads/install-package scanner regardless of what the caller supplies.
            _scanService = new DownloadsInstallPackageScanService(log);
            _cleanerService = cleanerService;
            _historyCallback = historyCallback;

            Items = new ObservableCollection<CleanFileItem>();
            // These strings must match CleanFileItem.FileType exactly, because FilteredItems
            // compares by string equality; "全部" is the only entry treated as no filter.
            Categories = new ObservableCollection<string>
            {
                "全部",
                "安装包",
                "压缩包",
                "镜像",
                "临时下载",
                "隐私提醒"
            };

            // CanExecute reads CanScan, so scanning is blocked while either a scan or a clean is
            // running; RaiseCommandState must be called whenever those flags change.
            _scanCommand = new RelayCommand(async _ => await ScanAsync(), _ => CanScan);
            _cleanCommand = new RelayCommand(async _ => await CleanAsync(), _ => CanCleanSelected);
            _selectCategoryCommand = new RelayCommand(parameter => SelectCategory(parameter as string));
            ScanCommand = _scanCommand;
            CleanCommand = _cleanCommand;
            SelectCategoryCommand = _selectCategoryCommand;
        }

        /// <summary>
        /// 属性变更事件
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<CleanFileItem> Items { get; }

        public ObservableCollection<string> Categories { get; }

        public ICommand ScanCommand { get; }

        public ICommand CleanCommand { get; }

        public ICommand SelectCategoryCommand { get; }

        /// <summary>
        /// Called with only the risky subset of the selection; returning false cancels the whole
        /// clean. If left null, risky items are cleaned without asking.
        /// </summary>
        public Func<IReadOnlyList<CleanFileItem>, bool>? ConfirmCleanRequest { get; set; }

        /// <summary>
        /// Awaited before anything else in a clean; when set and it returns false, nothing is
        /// cleaned. When null the check is skipped entirely.
        /// </summary>
        public Func<Task<bool>>? RequireVipRequest { get; set; }

        /// <summary>
        /// 页面工作状态
        /// </summary>
        public PageWorkStatus PageStatus
        {
            get => _pageStatus;
            private set => SetField(ref _pageStatus, value);
        }

        /// <summary>
        /// 是否正在扫描
        /// </summary>
        public bool IsScanning
        {
            get => _isScanning;
            private set
            {
                // Dependent properties and command states are refreshed only when the flag
                // actually changes, since SetField returns false for an equal value.
                if (SetField(ref _isScanning, value))
                {
                    RaiseCommandState();
                    OnPropertyChanged(nameof(ShowBusyIndicator));
                    OnPropertyChanged(nameof(CanScan));
                    OnPropertyChanged(nameof(CanCleanSelected));
                }
            }
        }

        /// <summary>
        /// 是否正在清理
        /// </summary>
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

        /// <summary>
        /// 总发现大小
        /// </summary>
        public long TotalFoundSize
        {
            get => _totalFoundSize;
            private set => SetField(ref _totalFoundSize, value);
        }

        /// <summary>
        /// 选中大小
        /// </summary>
        public long SelectedSize
        {
            get => _selectedSize;
            private set => SetField(ref _selectedSize, value);
        }

        /// <summary>
        /// 发现项目数
        /// </summary>
        public int FoundItemCount
        {
            get => _foundItemCount;
            private set => SetField(ref _foundItemCount, value);
        }

        /// <summary>
        /// 选中项目数
        /// </summary>
        public int SelectedItemCount
        {
            get => _selectedItemCount;
            private set => SetField(ref _selectedItemCount, value);
        }

        /// <summary>
        /// 状态文本
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            private set => SetField(ref _statusText, value);
        }

        /// <summary>
        /// 头部摘要文本
        /// </summary>
        public string HeaderSummaryText
        {
            get => _headerSummaryText;
            private set => SetField(ref _headerSummaryText, value);
        }

        public string ScanButtonText => PageStatus == PageWorkStatus.Idle ? "扫描下载目录" : "重新扫描";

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
        /// Recomputed on every read and never cached, so each change to Items or selection must
        /// raise FilteredItems for the view to refresh. Items are listed largest first.
        /// </summary>
        public IEnumerable<CleanFileItem> FilteredItems
        {
            get
            {
                if (SelectedCategory == "全部")
                {
                    return Items.OrderByDescending(item => item.SizeBytes);
                }

                return Items.Where(item => item.FileType == SelectedCategory).OrderByDescending(item => item.SizeBytes);
            }
        }

        /// <summary>
        /// Item counts and sizes come from the scan result totals, not from Items, so
        /// TotalFoundSize and FoundItemCount can differ from what the list shows if the service
        /// reports them differently.
        /// </summary>
        private async Task ScanAsync()
        {
            IsScanning = true;
            PageStatus = PageWorkStatus.Scanning;
            StatusText = "正在扫描，请稍候...";
            HeaderSummaryText = "正在扫描，请稍候...";

            try
            {
                // Only files older than 24 hours are considered, and risky and user files are
                // included so they can be shown with confirmation rather than hidden.
                var context = new CleanScanContext
                {
                    ModuleName = "DownloadsClean",
                    DriveLetter = "C",
                    IncludeRiskItems = true,
                    IncludeUserFiles = true,
                    MinFileAgeHours = 24,
                    CurrentUserProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                };

                // Progress is discarded and the scan cannot be cancelled; the page just shows a
                // fixed busy message until it finishes.
                var result = await _scanService.ScanAsync(context, new Progress<ScanProgressInfo>(_ => { }), CancellationToken.None);
                var items = result.Groups
                    .SelectMany(group => group.Items)
                    .OrderByDescending(item => item.SizeBytes);
                ReplaceItems(items);
                TotalFoundSize = result.TotalSizeBytes;
                FoundItemCount = result.TotalItemCount;
                // PageStatus must become Scanned before UpdateSelectionSummary, which only
                // rewrites the header and status text in the Scanned or Completed states.
                PageStatus = PageWorkStatus.Scanned;
                UpdateSelectionSummary();
                OnPropertyChanged(nameof(FilteredItems));
            }
            catch (Exception ex)
            {
                PageStatus = PageWorkStatus.Failed;
                HeaderSummaryText = "扫描失败，请重新扫描";
                StatusText = $"扫描失败：{ex.Message}";
            }
            finally
            {
                // Runs on both success and failure so the scan button re-enables and its text
                // switches from the initial label to the rescan label.
                IsScanning = false;
                OnPropertyChanged(nameof(ScanButtonText));
            }
        }

        private async Task CleanAsync()
        {
            // Selection is taken from all items, not just the filtered view, so hidden categories'
            // selections are cleaned too.
            var selectedItems = Items.Where(item => item.IsSelected).ToList();
            if (selectedItems.Count == 0)
            {
                return;
            }

            if (RequireVipRequest is not null && !await RequireVipRequest())
            {
                StatusText = "该清理功能为VIP权益，请开通后继续。";
                return;
            }

            // An item counts as risky if any one of these flags holds; only these are shown for
            // confirmation, but the full selection is cleaned once confirmed.
            var riskyItems = selectedItems.Where(item =>
                    item.NeedConfirm || item.IsPrivacyRelated || !item.CanAutoClean || item.RiskLevel == CleanRiskLevel.High)
                .ToList();
            if (riskyItems.Count > 0 && ConfirmCleanRequest is not null && !ConfirmCleanRequest(riskyItems))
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
                        ModuleName = "DownloadsClean",
                        RequireConfirmation = true,
                        SkipRecentModifiedHours = 24,
                        MoveToRecycleBinForUserFiles = true,
                        MoveToTransferFolderForUserFiles = true
                    },
                    new Progress<CleanProgressInfo>(info =>
                    {
                        StatusText = string.IsNullOrWhiteSpace(info.CurrentMessage) ? "正在清理，请勿关闭程序..." : info.CurrentMessage;
                    }),
                    CancellationToken.None);
                // ItemCount records how many were selected, not how many were removed; moved,
                // skipped and failed counts come from the result. A result with Success false is
                // stored as partly done.
                _historyCallback?.Invoke(new CleanHistoryRecord
                {
                    Time = DateTime.Now,
                    CleanType = "下载与安装包",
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
                // Rescans to show what remains. Because ScanAsync catches its own errors and
                // IsCleaning is still true here, the scan runs while both busy flags are set;
                // PageStatus ends as Scanned or Failed, not Completed.
                await ScanAsync();
            }
            catch (Exception ex)
            {
                PageStatus = PageWorkStatus.Failed;
                HeaderSummaryText = "清理失败，请重新扫描";
                StatusText = $"清理失败：{ex.Message}";
                _log.Error(ex.Message);
            }
            finally
            {
                IsCleaning = false;
                RaiseCommandState();
            }
        }

        private void SelectCategory(string? category)
        {
            // Unknown or blank category names are ignored so the filter can never hold a value
            // that matches no list entry besides the known ones.
            if (string.IsNullOrWhiteSpace(category) || !Categories.Contains(category))
            {
                return;
            }

            SelectedCategory = category;
        }

        /// <summary>
        /// Handlers are detached from the old items before clearing, otherwise discarded items
        /// would keep updating the selection summary and stay referenced by this view model.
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

        /// <summary>
        /// Called for every single IsSelected change, so selecting many items re-sums the whole
        /// list each time; with none selected the text falls back to the found totals.
        /// </summary>
        private void UpdateSelectionSummary()
        {
            SelectedItemCount = Items.Count(item => item.IsSelected);
            SelectedSize = Items.Where(item => item.IsSelected).Sum(item => item.SizeBytes);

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
            OnPropertyChanged(nameof(FilteredItems));
            _cleanCommand.RaiseCanExecuteChanged();
        }

        private void RaiseCommandState()
        {
            _scanCommand.RaiseCanExecuteChanged();
            _cleanCommand.RaiseCanExecuteChanged();
        }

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
}
