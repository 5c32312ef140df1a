/*
 * Backs the system-drive slimming page: it scans for reclaimable files, shows them as selectable
 * groups, and cleans the selected items. The scan and clean commands run ScanAsync and
 * CleanSelectedAsync. A scan fills Groups and hooks every group and item, so each selection change
 * runs RefreshSelection, which recomputes the selected count and size. The IsScanning, IsCleaning
 * and IsScanned flags decide which commands are enabled, and RaiseState re-announces them after
 * every change. A finished clean adds a history record to the MainViewModel and then starts a
 * rescan.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Services.Scanning;

namespace CPanCleaner.ViewModels;

public sealed class CDiskSlimViewModel : INotifyPropertyChanged
{
    private readonly MainViewModel _source;
    private readonly LogService _log;
    private readonly CDiskSlimScanService _scanService;
    private readonly CleanerService _cleanerService;
    private readonly RelayCommand _scanCommand;
    private readonly RelayCommand _cleanSelectedCommand;
    private readonly RelayCommand _openLocationCommand;
    private readonly RelayCommand _toggleDetailsCommand;
    private readonly RelayCommand _openModuleCommand;
    /// <summary>
    /// Each scan or clean run gets a fresh source, and any previous one is cancelled first. The
    /// scan source is also what a second press of the scan command cancels.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _cleanCts;
    private bool _isScanned;
    private bool _isScanning;
    private bool _isCleaning;
    private long _totalFoundSizeBytes;
    private long _selectedSizeBytes;
    private int _selectedCount;
    private int _scanProgressValue;
    private DateTime? _lastScanAt;
    private DiskStatusInfo _diskStatus;
    /// <summary>
    /// Shown only until the first scan. After a scan, RefreshSelection replaces it with a selection
    /// or found-size summary.
    /// </summary>
    private string _statusText = "点击右侧“开始扫描”，查看 C 盘可释放的空间";
    private string _currentScanPath = string.Empty;
    private string _lastResultText = string.Empty;

    public CDiskSlimViewModel(MainViewModel source, LogService log)
    {
        _source = source;
        _log = log;
        _cleanerService = new CleanerService(_log);
        // All five scanners share the same log instance and are combined into one scan service.
        _scanService = new CDiskSlimScanService(new SystemCleanScanService(_log), new PrivacyCleanScanService(_log), new LargeFileScanService(_log), new ChatAppScanService(_log), new DownloadsInstallPackageScanService(_log));
        // Read once at construction, so the disk header shows sizes before any scan has run.
        _diskStatus = GetDiskStatus();
        Groups = new ObservableCollection<CleanFileGroup>();
        // Keeps HasGroups, ShowEmptyState, FoundGroupCount and the selection totals in step with
        // every Add and Clear on Groups.
        Groups.CollectionChanged += Groups_CollectionChanged;

        // CanScan does not check IsScanning, so the command stays enabled during a scan, and
        // ScanAsync treats that second press as a cancel request.
        _scanCommand = new RelayCommand(async _ => await ScanAsync(), _ => CanScan);
        _cleanSelectedCommand = new RelayCommand(async _ => await CleanSelectedAsync(), _ => CanCleanSelected);
        _openLocationCommand = new RelayCommand(OpenLocation);
        _toggleDetailsCommand = new RelayCommand(ToggleDetails);
        _openModuleCommand = new RelayCommand(OpenModule);
        // QuickSelection gets delegates instead of snapshots, so it always reads the current
        // Groups and state. It is usable only after a scan that found groups, and only while
        // nothing is running.
        QuickSelection = new QuickCleanSelection(() => Groups, () => IsScanned && HasGroups && !IsScanning && !IsCleaning, RefreshSelection);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<CleanFileGroup> Groups { get; }
    public QuickCleanSelection QuickSelection { get; }
    public ICommand ScanCommand => _scanCommand;
    public ICommand CleanSelectedCommand => _cleanSelectedCommand;
    public ICommand OpenLocationCommand => _openLocationCommand;
    public ICommand ToggleDetailsCommand => _toggleDetailsCommand;
    public ICommand OpenModuleCommand => _openModuleCommand;

    public DiskStatusInfo DiskStatus
    {
        get => _diskStatus;
        private set
        {
            // SetField returns true only when the value actually changed, so the three derived
            // disk texts are raised only then.
            if (SetField(ref _diskStatus, value))
            {
                OnPropertyChanged(nameof(DiskTotalText));
                OnPropertyChanged(nameof(DiskUsedText));
                OnPropertyChanged(nameof(DiskFreeText));
            }
        }
    }

    public bool IsScanned
    {
        get => _isScanned;
        private set
        {
            if (SetField(ref _isScanned, value)) RaiseState();
        }
    }

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            if (SetField(ref _isScanning, value))
            {
                RaiseState();
                OnPropertyChanged(nameof(ShowScanProgress));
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
                RaiseState();
            }
        }
    }

    /// <summary>
    /// Example: during a clean, CanScan is false; during a scan it stays true so the same button
    /// can cancel.
    /// </summary>
    public bool CanScan => !IsCleaning;
    /// <summary>
    /// Needs a finished scan, no work running, and at least one selected item that can be cleaned
    /// automatically, as counted by RefreshSelection.
    /// </summary>
    public bool CanCleanSelected => IsScanned && !IsScanning && !IsCleaning && SelectedCount > 0;
    public bool HasGroups => Groups.Count > 0;
    /// <summary>
    /// Hidden while scanning, so an empty list during a scan shows progress instead of the "not
    /// scanned" panel.
    /// </summary>
    public bool ShowEmptyState => !HasGroups && !IsScanning;
    public bool ShowScanProgress => IsScanning;
    public long TotalFoundSizeBytes
    {
        get => _totalFoundSizeBytes;
        private set { if (SetField(ref _totalFoundSizeBytes, value)) { OnPropertyChanged(nameof(TotalFoundSizeText)); OnPropertyChanged(nameof(HeaderMainText)); } }
    }

    public long SelectedSizeBytes
    {
        get => _selectedSizeBytes;
        private set { if (SetField(ref _selectedSizeBytes, value)) { OnPropertyChanged(nameof(SelectedSizeText)); OnPropertyChanged(nameof(HeaderMainText)); OnPropertyChanged(nameof(FooterSelectionText)); } }
    }

    public int SelectedCount
    {
        get => _selectedCount;
        private set { if (SetField(ref _selectedCount, value)) { OnPropertyChanged(nameof(SelectedCountText)); OnPropertyChanged(nameof(FooterSelectionText)); } }
    }

    public int ScanProgressValue { get => _scanProgressValue; private set => SetField(ref _scanProgressValue, value); }
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }
    public string CurrentScanPath { get => _currentScanPath; private set => SetField(ref _currentScanPath, value); }
    public string HeaderTitleText => "C盘瘦身";
    public string HeaderDescriptionText => "扫描系统临时文件、浏览器缓存、缩略图缓存、错误报告、应用缓存等可处理项目。";
    public string HeaderMainText => IsScanned ? $"可清理 {TotalFoundSizeText}，已选 {SelectedSizeText}" : "开始扫描后即可查看可释放的空间";
    public string TotalFoundSizeText => DiskScannerService.FormatSize(TotalFoundSizeBytes);
    public string SelectedSizeText => DiskScannerService.FormatSize(SelectedSizeBytes);
    /// <summary>
    /// Three states: cancel while scanning, rescan after a completed scan, and the plain scan label
    /// before that.
    /// </summary>
    public string ScanButtonText => IsScanning ? "取消扫描" : IsScanned ? "重新扫描" : "扫描 C盘";
    public string DiskTotalText => DiskScannerService.FormatSize(DiskStatus.TotalBytes);
    public string DiskUsedText => DiskScannerService.FormatSize(DiskStatus.UsedBytes);
    public string DiskFreeText => DiskScannerService.FormatSize(DiskStatus.FreeBytes);
    public string EmptyStateTitle => "尚未扫描";
    public string EmptyStateText => "点击“扫描 C盘”，查找可安全释放的缓存和临时文件。";
    public string SelectedCountText => $"已选择 {SelectedCount} 项";
    public string FooterSelectionText => $"已选择 {SelectedCount} 项，文件大小 {SelectedSizeText}";
    public string FooterSafetyText => "首页只默认选择低风险缓存；聊天文件、下载文件和大文件请到对应页面确认后处理。";
    /// <summary>
    /// Stays null until a scan finishes without being cancelled or throwing.
    /// </summary>
    public string LastScanText => _lastScanAt?.ToString("yyyy-MM-dd HH:mm") ?? "尚未扫描";
    public string LastResultText => _lastResultText;
    public int FoundGroupCount => Groups.Count;
    private async Task ScanAsync()
    {
        // Re-entry while a scan is running only cancels it. The running call then catches the
        // cancellation and reports it.
        if (IsScanning)
        {
            _scanCts?.Cancel();
            StatusText = "正在取消扫描...";
            return;
        }

        // Blocks scanning while a clean is running. CleanSelectedAsync clears IsCleaning before
        // its own rescan so that this check passes.
        if (!CanScan) return;
        _scanCts?.Cancel();
        _scanCts = new CancellationTokenSource();
        CleanScanResult? result = null;

        try
        {
            IsScanning = true;
            // IsScanned is cleared first so the RefreshSelection below leaves the status text
            // alone; it only rewrites status when scanned and idle.
            IsScanned = false;
            ScanProgressValue = 0;
            CurrentScanPath = string.Empty;
            StatusText = "正在快速扫描系统缓存和浏览器缓存...";
            _lastResultText = string.Empty;
            OnPropertyChanged(nameof(LastResultText));
            // Handlers are removed before clearing, so items from the old result no longer trigger
            // selection refreshes.
            ClearGroups();
            RefreshSelection();
            RefreshDiskStatus();

            // The scan skips user files and treats files touched within the last 24 hours as too
            // recent (MinFileAgeHours = 24).
            var context = new CleanScanContext
            {
                ModuleName = "CDiskSlim",
                DriveLetter = "C",
                IncludeRiskItems = true,
                IncludeUserFiles = false,
                MinFileAgeHours = 24,
                CurrentUserProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };

            // Progress<T> posts callbacks to the synchronization context it was created on, so
            // these property updates run on the UI thread. Math.Round uses banker's rounding, so
            // 42.6 becomes 43 and 42.5 becomes 42.
            var progress = new Progress<ScanProgressInfo>(info =>
            {
                ScanProgressValue = (int)Math.Round(info.Percent);
                CurrentScanPath = info.CurrentPath;
                StatusText = string.IsNullOrWhiteSpace(info.CurrentMessage) ? "正在快速扫描系统缓存和浏览器缓存..." : info.CurrentMessage;
            });

            result = await _scanService.ScanAsync(context, progress, _scanCts.Token);
            // Keeps only groups that have bytes to free or that failed, so failures stay visible
            // while empty successful groups are dropped. Each group is hooked before it is added,
            // so its current selection is counted.
            foreach (var group in QuickCleanSelection.PrepareScanResults(result.Groups.Where(group => group.TotalSizeBytes > 0 || group.ScanStatus == ScanStatus.Failed)))
            {
                HookGroup(group);
                Groups.Add(group);
            }

            // The total comes from the service result, not from a sum over the groups kept above.
            TotalFoundSizeBytes = result.TotalSizeBytes;
            IsScanned = true;
            _lastScanAt = DateTime.Now;
            OnPropertyChanged(nameof(LastScanText));
            StatusText = result.Success ? $"已发现 {FoundGroupCount} 组，可清理项大小 {TotalFoundSizeText}" : "扫描已完成一部分，有些位置暂时无法访问。详细信息已记录到诊断日志。";
            UpdateNavigationBadge(TotalFoundSizeBytes);
        }
        catch (OperationCanceledException)
        {
            StatusText = "扫描已取消";
        }
        catch (Exception ex)
        {
            _log.Error("C盘瘦身扫描失败: " + ex.Message);
            StatusText = UserFacingMessage.FromException(ex, "扫描未完成，请稍后重试。");
        }
        finally
        {
            // Runs after success, cancel or failure, so the page always returns to idle with
            // progress reset. A partly failed scan keeps its warning over the selection summary.
            var statusText = StatusText;
            IsScanning = false;
            ScanProgressValue = 0;
            CurrentScanPath = string.Empty;
            // After a successful scan this replaces the "found N groups" text with the selection
            // summary. After a cancel or error, IsScanned is still false, so the status is left
            // unchanged.
            RefreshSelection();
            if (result is { Success: false }) StatusText = statusText;
            RefreshDiskStatus();
        }
    }

    private async Task CleanSelectedAsync()
    {
        // Returns early unless cleaning is currently allowed and the MainViewModel's check passes.
        if (!CanCleanSelected || !_source.EnsureFollowUnlockedForBasicClean()) return;

        _cleanCts?.Cancel();
        _cleanCts = new CancellationTokenSource();
        try
        {
            IsCleaning = true;
            StatusText = "正在清理选中项...";
            // Uses the same filter as RefreshSelection, so the number cleaned matches the number
            // shown. Items whose TargetIdentity differs only in letter case count once.
            var selectedItems = Groups
                .SelectMany(group => group.Items)
                .Where(item => item.IsSelected && item.CanAutoClean)
                .DistinctBy(item => item.TargetIdentity, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Files changed in the last 24 hours are skipped, and user files go to the recycle bin
            // rather than being deleted.
            var context = new CleanExecuteContext
            {
                ModuleName = "CDiskSlim",
                RequireConfirmation = true,
                SkipRecentModifiedHours = 24,
                MoveToRecycleBinForUserFiles = true
            };
            var progress = new Progress<CleanProgressInfo>(info =>
            {
                StatusText = string.IsNullOrWhiteSpace(info.CurrentMessage) ? "正在清理选中项..." : info.CurrentMessage;
            });
            var result = await _cleanerService.CleanAsync(selectedItems, context, progress, _cleanCts.Token);
            _lastResultText = CleanResultFormatter.BuildCompactStatus(result);
            OnPropertyChanged(nameof(LastResultText));

            // ItemCount is the deduplicated list size, which can be lower than the number of
            // ticked rows.
            _source.AddCleanHistoryRecord(new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = "C盘瘦身",
                ReleasedBytes = result.ReleasedBytes,
                CDriveFreeSpaceChangeBytes = result.CDriveFreeSpaceChangeBytes,
                ItemCount = selectedItems.Count,
                MovedCount = result.MovedFileCount,
                SkippedCount = result.SkippedFileCount,
                FailedCount = result.FailedFileCount,
                IssueSummary = CleanResultFormatter.BuildIssueSummary(result),
                Result = result.Success ? "已完成" : "部分完成"
            });

            // The await lasts until the message box is dismissed, so the rescan starts only after
            // the user closes it.
            await Application.Current.Dispatcher.InvokeAsync(() => MessageBox.Show(_lastResultText, "C盘瘦身", MessageBoxButton.OK, MessageBoxImage.Information));
            StatusText = _lastResultText;
            // The clean is over, so the rescan is allowed (CanScan is false while cleaning).
            IsCleaning = false;
            // ScanAsync catches its own exceptions, so a failed rescan never reaches the catches
            // below. It also clears LastResultText and replaces the status text, so afterwards the
            // clean summary remains only in the message box and the history record.
            await ScanAsync();
        }
        catch (OperationCanceledException)
        {
            StatusText = "清理已取消";
        }
        catch (Exception ex)
        {
            _log.Error("C盘瘦身清理失败: " + ex.Message);
            StatusText = UserFacingMessage.FromException(ex, "清理未完成，请查看诊断日志后重试。");
        }
        finally
        {
            // Needed when an exception skipped the earlier reset. On the success path IsCleaning
            // is already false and SetField does nothing.
            IsCleaning = false;
            RefreshDiskStatus();
        }
    }

    private void OpenLocation(object? parameter)
    {
        // Accepts a group, an item or a raw path string; any other parameter becomes empty and is
        // ignored.
        var path = parameter switch { CleanFileGroup group => group.PrimaryPath, CleanFileItem item => item.FullPath, string text => text, _ => string.Empty };
        // Empty values and any text containing " / " are not opened as paths.
        if (string.IsNullOrWhiteSpace(path) || path.Contains(" / ", StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            var fullPath = FileSafetyHelper.NormalizePath(path);
            // For an existing file, Explorer opens its folder with the file selected. Anything
            // else is opened directly as a folder.
            var argument = File.Exists(fullPath) ? $"/select,\"{fullPath}\"" : $"\"{fullPath}\"";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", argument) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Warn("打开位置失败: " + ex.Message);
            _log.Warn($"无法打开位置: {ex}");
            MessageBox.Show("无法打开这个位置，请检查文件或文件夹是否仍然存在。", "C盘瘦身", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Does nothing when the parameter is not a group.
    /// </summary>
    private static void ToggleDetails(object? parameter)
    {
        if (parameter is CleanFileGroup group)
        {
            group.IsExpanded = !group.IsExpanded;
        }
    }

    private void Groups_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RefreshSelection();
        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(FoundGroupCount));
    }

    private void HookGroup(CleanFileGroup group)
    {
        group.PropertyChanged += Group_PropertyChanged;
        foreach (var item in group.Items)
        {
            item.PropertyChanged += Item_PropertyChanged;
        }

        // Syncs the group's own selection state from its items once the handlers are attached.
        group.RefreshSelectionFromItems();
    }

    private void UnhookGroup(CleanFileGroup group)
    {
        group.PropertyChanged -= Group_PropertyChanged;
        foreach (var item in group.Items)
        {
            item.PropertyChanged -= Item_PropertyChanged;
        }
    }

    private void ClearGroups()
    {
        foreach (var group in Groups)
        {
            UnhookGroup(group);
        }

        Groups.Clear();
    }

    private void Group_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Skips recalculation while QuickSelection reports it is applying, so a bulk change does
        // not run one refresh per group.
        if (!QuickSelection.IsApplying && e.PropertyName == nameof(CleanFileGroup.IsSelected))
        {
            RefreshSelection();
        }
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (QuickSelection.IsApplying || e.PropertyName != nameof(CleanFileItem.IsSelected) || sender is not CleanFileItem changedItem) return;
        // An item may belong to more than one group. Each group that contains it re-syncs its
        // selection from its items.
        foreach (var group in Groups.Where(group => group.Items.Contains(changedItem)))
        {
            group.RefreshSelectionFromItems();
        }

        RefreshSelection();
    }

    private void RefreshSelection()
    {
        var selectedItems = Groups
            .SelectMany(group => group.Items)
            .Where(item => item.IsSelected && item.CanAutoClean)
            .DistinctBy(item => item.TargetIdentity, StringComparer.OrdinalIgnoreCase)
            .ToList();
        SelectedCount = selectedItems.Count;
        // Example: items of 3 MB and 2 MB are selected, plus a 3 MB item with the same
        // TargetIdentity as the first. The result is a count of 2 and 5 MB.
        SelectedSizeBytes = selectedItems.Sum(item => item.SizeBytes);
        // The status text is only rewritten when a scan has finished and nothing is running, so
        // progress and cancel messages are not overwritten.
        if (IsScanned && !IsScanning && !IsCleaning)
            StatusText = SelectedCount > 0 ? $"已选择 {SelectedCount} 项，文件大小 {SelectedSizeText}" : $"已发现 {FoundGroupCount} 组，可清理项大小 {TotalFoundSizeText}";
        RaiseState();
    }

    private void RefreshDiskStatus()
    {
        DiskStatus = GetDiskStatus();
        OnPropertyChanged(nameof(HeaderMainText));
    }

    private void UpdateNavigationBadge(long bytes)
    {
        // Only the navigation item keyed "Home" gets the badge.
        var nav = _source.MainNavigationItems.FirstOrDefault(item => item.Key == "Home");
        if (nav is not null)
        {
            // A zero or negative total shows "--" instead of a size.
            nav.BadgeText = bytes > 0 ? DiskScannerService.FormatSize(bytes) : "--";
        }
    }

    private void OpenModule(object? parameter)
    {
        if (parameter is not string key || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // The first item whose Key or PageType matches, ignoring case, becomes the selected page.
        // With no match, nothing changes.
        var nav = _source.MainNavigationItems.FirstOrDefault(nav => string.Equals(nav.Key, key, StringComparison.OrdinalIgnoreCase) || string.Equals(nav.PageType, key, StringComparison.OrdinalIgnoreCase));
        if (nav is not null)
        {
            _source.SelectedNavigationItem = nav;
        }
    }

    private static DiskStatusInfo GetDiskStatus()
    {
        try
        {
            // Uses the root of the drive holding the system directory, with "C:\\" as the fallback
            // when no root is found.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
            var total = drive.TotalSize;
            var free = drive.AvailableFreeSpace;
            // Clamped so that used space is never reported as negative.
            var used = Math.Max(0, total - free);
            return new DiskStatusInfo
            {
                HealthStatus = free > total * 0.2 ? "良好" : "关注",
                TotalBytes = total,
                UsedBytes = used,
                FreeBytes = free,
                UsageRate = total == 0 ? 0 : used * 100.0 / total,
                TemperatureText = "未检测",
                CurrentState = "已就绪",
                CurrentStateDetail = "等待扫描"
            };
        }
        catch
        {
            // Any failure while reading the drive yields a default-constructed status instead of
            // an exception.
            return new DiskStatusInfo();
        }
    }

    /// <summary>
    /// Re-raises every flag and derived text that depends on them, then refreshes CanExecute on
    /// both commands and on QuickSelection.
    /// </summary>
    private void RaiseState()
    {
        OnPropertyChanged(nameof(IsScanned));
        OnPropertyChanged(nameof(IsScanning));
        OnPropertyChanged(nameof(IsCleaning));
        OnPropertyChanged(nameof(CanScan));
        OnPropertyChanged(nameof(CanCleanSelected));
        OnPropertyChanged(nameof(HeaderMainText));
        OnPropertyChanged(nameof(ScanButtonText));
        OnPropertyChanged(nameof(SelectedCountText));
        OnPropertyChanged(nameof(SelectedSizeText));
        OnPropertyChanged(nameof(FooterSelectionText));
        _scanCommand.RaiseCanExecuteChanged();
        _cleanSelectedCommand.RaiseCanExecuteChanged();
        QuickSelection.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name. The event fires only on a real
    /// change, and the return value tells setters whether to raise dependent properties.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
