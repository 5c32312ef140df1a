/*
 * Runs a disk-space analysis page for WPF binding. The scan command passes RootPath, a snapshot of
 * the exclusion list and the selected file-size threshold to SpaceAnalysisScanService, then copies
 * the result into bindable collections and summary properties. The filtered directory and file
 * views are recomputed from those collections on each read, so every filter setter raises a change
 * notification for the views it affects. Exclusions are loaded from settings in the constructor,
 * saved whenever they change, and take effect on the next scan. A CancellationTokenSource shared
 * by ScanAsync and CancelScan lets the cancel command stop a running scan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Services.Scanning;
using WpfClipboard = System.Windows.Clipboard;

namespace CPanCleaner.ViewModels;

public sealed class SpaceAnalysisViewModel : INotifyPropertyChanged
{
    private readonly SpaceAnalysisScanService _scanService;
    private readonly SpaceAnalysisSettingsService _settingsService;
    /// <summary>
    /// The concrete RelayCommand fields are kept beside the ICommand properties because
    /// RaiseCanExecuteChanged is called on them, and ICommand does not expose it.
    /// </summary>
    private readonly RelayCommand _scanCommand;
    private readonly RelayCommand _cancelScanCommand;
    private readonly RelayCommand _openLocationCommand;
    private readonly RelayCommand _copyPathCommand;
    private readonly RelayCommand _excludePathCommand;
    private readonly RelayCommand _clearExclusionsCommand;

    /// <summary>
    /// A new source is created for each scan, and the previous one is disposed only when the next
    /// scan starts.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private PageWorkStatus _pageStatus = PageWorkStatus.NotScanned;
    private bool _isScanning;
    private string _rootPath = "C:\\";
    private string _statusText = "请先扫描，查看 C 盘空间分布";
    private string _headerSummaryText = "按目录、文件类型和大文件定位空间占用";
    private string _currentPath = string.Empty;
    private long _totalSizeBytes;
    private int _totalFileCount;
    private int _totalDirectoryCount;
    private SpaceAnalysisItem? _root;
    /// <summary>
    /// Each default selection must match an entry in its filter list. "全部" is the pass-all label:
    /// FilteredTopFiles checks it directly, and MatchesLocationFilter sends it to its default arm.
    /// </summary>
    private string _selectedFileType = "全部";
    private string _selectedLocationFilter = "全部";
    /// <summary>
    /// The size defaults must also be keys in ParseSizeFilter, or that method falls back to 100 MB.
    /// </summary>
    private string _selectedMinimumFileSize = "100 MB";
    private string _selectedMinimumDirectorySize = "500 MB";

    public SpaceAnalysisViewModel(LogService log)
    {
        _scanService = new SpaceAnalysisScanService(log);
        _settingsService = new SpaceAnalysisSettingsService(log);
        TopDirectories = new ObservableCollection<SpaceAnalysisItem>();
        TopFiles = new ObservableCollection<SpaceFileCandidate>();
        FileTypeStats = new ObservableCollection<SpaceFileTypeStat>();
        Warnings = new ObservableCollection<string>();
        FileTypeFilters = new ObservableCollection<string>
        {
            "全部", "视频", "音乐", "文档", "图片", "压缩包", "安装包", "镜像", "虚拟机", "日志与转储", "其他"
        };
        LocationFilters = new ObservableCollection<string> { "全部", "用户目录", "系统保护", "普通位置" };
        MinimumFileSizeFilters = new ObservableCollection<string> { "50 MB", "100 MB", "500 MB", "1 GB", "2 GB" };
        MinimumDirectorySizeFilters = new ObservableCollection<string> { "100 MB", "500 MB", "1 GB", "2 GB", "5 GB" };
        ExcludedPaths = new ObservableCollection<string>();
        // Saved paths are added as loaded. Only paths added later through ExcludePath are
        // normalized and checked for duplicates.
        foreach (var path in _settingsService.Load().ExcludedPaths)
            ExcludedPaths.Add(path);

        // CanExecute follows CanScan. It is re-queried through RaiseCommandState each time
        // IsScanning flips.
        _scanCommand = new RelayCommand(async _ => await ScanAsync(), _ => CanScan);
        _cancelScanCommand = new RelayCommand(_ => CancelScan(), _ => IsScanning);
        _openLocationCommand = new RelayCommand(OpenLocation);
        _copyPathCommand = new RelayCommand(CopyPath);
        _excludePathCommand = new RelayCommand(ExcludePath);
        // Changes to ExcludedPaths do not re-query this command by themselves, so ExcludePath and
        // ClearExclusions raise it by hand.
        _clearExclusionsCommand = new RelayCommand(_ => ClearExclusions(), _ => ExcludedPaths.Count > 0);

        ScanCommand = _scanCommand;
        CancelScanCommand = _cancelScanCommand;
        OpenLocationCommand = _openLocationCommand;
        CopyPathCommand = _copyPathCommand;
        ExcludePathCommand = _excludePathCommand;
        ClearExclusionsCommand = _clearExclusionsCommand;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<SpaceAnalysisItem> TopDirectories { get; }
    public ObservableCollection<SpaceFileCandidate> TopFiles { get; }
    public ObservableCollection<SpaceFileTypeStat> FileTypeStats { get; }
    public ObservableCollection<string> Warnings { get; }
    public ObservableCollection<string> FileTypeFilters { get; }
    public ObservableCollection<string> LocationFilters { get; }
    public ObservableCollection<string> MinimumFileSizeFilters { get; }
    public ObservableCollection<string> MinimumDirectorySizeFilters { get; }
    public ObservableCollection<string> ExcludedPaths { get; }

    public ICommand ScanCommand { get; }
    public ICommand CancelScanCommand { get; }
    public ICommand OpenLocationCommand { get; }
    public ICommand CopyPathCommand { get; }
    public ICommand ExcludePathCommand { get; }
    public ICommand ClearExclusionsCommand { get; }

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
            // Only a real change notifies the derived flags and re-queries both commands. During a
            // scan this disables Scan and enables Cancel.
            if (SetField(ref _isScanning, value))
            {
                OnPropertyChanged(nameof(CanScan));
                OnPropertyChanged(nameof(ShowBusyIndicator));
                RaiseCommandState();
            }
        }
    }

    public bool CanScan => !IsScanning;
    public bool ShowBusyIndicator => IsScanning;

    public string RootPath
    {
        get => _rootPath;
        set => SetField(ref _rootPath, value);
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

    public string CurrentPath
    {
        get => _currentPath;
        private set => SetField(ref _currentPath, value);
    }

    public string SelectedFileType
    {
        get => _selectedFileType;
        set
        {
            // FilteredTopFiles is computed on read, so bindings only re-read it when told that it
            // changed.
            if (SetField(ref _selectedFileType, value))
                OnPropertyChanged(nameof(FilteredTopFiles));
        }
    }

    public string SelectedLocationFilter
    {
        get => _selectedLocationFilter;
        set
        {
            // The location filter applies to both lists, so both views are refreshed.
            if (SetField(ref _selectedLocationFilter, value))
            {
                OnPropertyChanged(nameof(FilteredTopDirectories));
                OnPropertyChanged(nameof(FilteredTopFiles));
            }
        }
    }

    public string SelectedMinimumFileSize
    {
        get => _selectedMinimumFileSize;
        set
        {
            if (SetField(ref _selectedMinimumFileSize, value))
                OnPropertyChanged(nameof(FilteredTopFiles));
        }
    }

    public string SelectedMinimumDirectorySize
    {
        get => _selectedMinimumDirectorySize;
        set
        {
            if (SetField(ref _selectedMinimumDirectorySize, value))
                OnPropertyChanged(nameof(FilteredTopDirectories));
        }
    }

    public long TotalSizeBytes
    {
        get => _totalSizeBytes;
        private set
        {
            // TotalSizeText is derived from this value and needs its own notification.
            if (SetField(ref _totalSizeBytes, value))
                OnPropertyChanged(nameof(TotalSizeText));
        }
    }

    public int TotalFileCount
    {
        get => _totalFileCount;
        private set => SetField(ref _totalFileCount, value);
    }

    public int TotalDirectoryCount
    {
        get => _totalDirectoryCount;
        private set => SetField(ref _totalDirectoryCount, value);
    }

    public SpaceAnalysisItem? Root
    {
        get => _root;
        private set => SetField(ref _root, value);
    }

    public string TotalSizeText => DiskScannerService.FormatSize(TotalSizeBytes);
    public string ExcludedPathSummary => ExcludedPaths.Count == 0 ? "未排除路径" : $"已排除 {ExcludedPaths.Count} 个路径";
    /// <summary>
    /// The PageStatus setter does not notify this property, so ScanAsync raises it in its finally
    /// block.
    /// </summary>
    public string ScanButtonText => PageStatus == PageWorkStatus.NotScanned ? "扫描空间占用" : "重新扫描";

    /// <summary>
    /// The query is lazy and reads the current collection and filters each time a binding
    /// enumerates it. With "500 MB" selected, directories under 524,288,000 bytes are dropped and
    /// the rest are sorted largest first.
    /// </summary>
    public IEnumerable<SpaceAnalysisItem> FilteredTopDirectories =>
        TopDirectories
            .Where(MatchesLocationFilter)
            .Where(item => item.SizeBytes >= ParseSizeFilter(SelectedMinimumDirectorySize))
            .OrderByDescending(item => item.SizeBytes);

    /// <summary>
    /// The file-type check compares Category with the selected label exactly, so a file appears
    /// under a type only when its Category string equals that label.
    /// </summary>
    public IEnumerable<SpaceFileCandidate> FilteredTopFiles =>
        TopFiles
            .Where(item => SelectedFileType == "全部" || item.Category == SelectedFileType)
            .Where(MatchesLocationFilter)
            .Where(item => item.SizeBytes >= ParseSizeFilter(SelectedMinimumFileSize))
            .OrderByDescending(item => item.SizeBytes);

    private async Task ScanAsync()
    {
        // This guards against re-entry even if the command's CanExecute has not been re-queried
        // yet.
        if (IsScanning)
            return;

        // The old source is disposed before it is replaced, so each scan gets a token that has not
        // been cancelled.
        _scanCts?.Dispose();
        _scanCts = new CancellationTokenSource();
        // Setting IsScanning first disables the Scan button. ClearResults then empties the views
        // so that no stale data shows during the scan.
        IsScanning = true;
        PageStatus = PageWorkStatus.Scanning;
        StatusText = "正在扫描空间占用，请稍候...";
        HeaderSummaryText = "正在按目录聚合空间占用";
        ClearResults();

        try
        {
            // Progress<T> posts callbacks to the synchronization context captured when it is
            // created. When the scan starts from the UI thread, these property setters therefore
            // run on that thread.
            var progress = new Progress<ScanProgressInfo>(info =>
            {
                CurrentPath = info.CurrentPath;
                if (!string.IsNullOrWhiteSpace(info.CurrentMessage))
                    StatusText = info.CurrentMessage;
            });

            // ToList snapshots the exclusions, so edits made during the scan do not change the
            // options passed in.
            var result = await _scanService.ScanAsync(new SpaceAnalysisOptions
            {
                RootPath = RootPath,
                ExcludedPaths = ExcludedPaths.ToList(),
                MinInterestingFileBytes = ParseSizeFilter(SelectedMinimumFileSize)
            }, progress, _scanCts.Token);

            // ApplyResult runs before Success is checked, so a failed result still shows whatever
            // data it carries.
            ApplyResult(result);
            PageStatus = result.Success ? PageWorkStatus.Scanned : PageWorkStatus.Failed;
            HeaderSummaryText = result.Success
                ? $"已分析 {TotalDirectoryCount} 个目录、{TotalFileCount} 个文件，共 {TotalSizeText}"
                : "空间分析失败，请重新扫描";
            StatusText = result.Success
                ? "空间分析完成，可查看 Top 目录、Top 文件和类型分布"
                : result.ErrorMessage;
        }
        catch (OperationCanceledException)
        {
            PageStatus = PageWorkStatus.NotScanned;
            StatusText = "已取消空间分析";
            HeaderSummaryText = "扫描已取消，可重新开始";
        }
        finally
        {
            // This block runs after success, failure or cancellation. Any other exception still
            // leaves the scan state reset.
            IsScanning = false;
            CurrentPath = string.Empty;
            OnPropertyChanged(nameof(ScanButtonText));
        }
    }

    private void CancelScan()
    {
        // Before the first scan there is no source, and the null-conditional makes this a no-op.
        _scanCts?.Cancel();
    }

    private void ApplyResult(SpaceAnalysisResult result)
    {
        // Each collection is refilled item by item, which raises collection-changed events. The
        // computed filtered views are notified afterwards so bindings re-query them.
        Root = result.Root;
        TotalSizeBytes = result.TotalSizeBytes;
        TotalFileCount = result.TotalFileCount;
        TotalDirectoryCount = result.TotalDirectoryCount;
        Replace(TopDirectories, result.TopDirectories);
        Replace(TopFiles, result.TopFiles);
        Replace(FileTypeStats, result.FileTypeStats);
        Replace(Warnings, result.Warnings);
        OnPropertyChanged(nameof(FilteredTopDirectories));
        OnPropertyChanged(nameof(FilteredTopFiles));
    }

    /// <summary>
    /// Mirrors ApplyResult with empty values, so the summary and filtered views also reset.
    /// </summary>
    private void ClearResults()
    {
        Root = null;
        TotalSizeBytes = 0;
        TotalFileCount = 0;
        TotalDirectoryCount = 0;
        TopDirectories.Clear();
        TopFiles.Clear();
        FileTypeStats.Clear();
        Warnings.Clear();
        OnPropertyChanged(nameof(FilteredTopDirectories));
        OnPropertyChanged(nameof(FilteredTopFiles));
    }

    private void OpenLocation(object? parameter)
    {
        var path = ResolvePath(parameter);
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            // For an existing file, Explorer opens the parent folder with the file selected.
            // Anything else is opened as a location. For example, C:\Temp\a.iso becomes
            // /select,"C:\Temp\a.iso". The quotes keep paths that contain spaces intact.
            var argument = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"";
            Process.Start(new ProcessStartInfo("explorer.exe", argument)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Failures are reported through the status text instead of being thrown into the
            // command.
            StatusText = "无法打开位置: " + ex.Message;
        }
    }

    private void CopyPath(object? parameter)
    {
        var path = ResolvePath(parameter);
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            // Setting clipboard text can throw when another process holds the clipboard, and the
            // catch handles that case.
            WpfClipboard.SetText(path);
            StatusText = "路径已复制";
        }
        catch (Exception ex)
        {
            StatusText = "复制路径失败: " + ex.Message;
        }
    }

    private void ExcludePath(object? parameter)
    {
        var path = ResolvePath(parameter);
        if (string.IsNullOrWhiteSpace(path))
            return;

        // The path is normalized and compared case-insensitively, so the same location in a
        // different case or form is not added twice. Settings are saved only when the list
        // actually grows.
        var normalized = FileSafetyHelper.NormalizePath(path);
        if (!ExcludedPaths.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            ExcludedPaths.Add(normalized);
            SaveSettings();
        }

        // The status is shown even when the path was already excluded. Current results stay as
        // they are until the next scan.
        StatusText = "已加入本次排除列表，重新扫描后生效";
        OnPropertyChanged(nameof(ExcludedPathSummary));
        _clearExclusionsCommand.RaiseCanExecuteChanged();
    }

    private void ClearExclusions()
    {
        // An empty list is saved as well, so the cleared state persists.
        ExcludedPaths.Clear();
        SaveSettings();
        StatusText = "已清空排除列表，重新扫描后生效";
        OnPropertyChanged(nameof(ExcludedPathSummary));
        _clearExclusionsCommand.RaiseCanExecuteChanged();
    }

    private void SaveSettings()
    {
        _settingsService.Save(new SpaceAnalysisSettings
        {
            ExcludedPaths = ExcludedPaths.ToList()
        });
    }

    /// <summary>
    /// Accepts a directory row, a file row or a raw string. Anything else, including null, gives an
    /// empty string, and every caller treats that as a no-op.
    /// </summary>
    private static string ResolvePath(object? parameter) => parameter switch
    {
        SpaceAnalysisItem item => item.FullPath,
        SpaceFileCandidate file => file.FullPath,
        string text => text,
        _ => string.Empty
    };

    /// <summary>
    /// There are two overloads because directory items and file candidates name the user flag
    /// differently. An entry flagged both user and protected matches both filters. "普通位置" means
    /// neither flag is set, and any other label passes everything.
    /// </summary>
    private bool MatchesLocationFilter(SpaceAnalysisItem item) => SelectedLocationFilter switch
    {
        "用户目录" => item.IsUserPath,
        "系统保护" => item.IsSystemProtected,
        "普通位置" => !item.IsUserPath && !item.IsSystemProtected,
        _ => true
    };

    private bool MatchesLocationFilter(SpaceFileCandidate item) => SelectedLocationFilter switch
    {
        "用户目录" => item.IsUserFile,
        "系统保护" => item.IsSystemProtected,
        "普通位置" => !item.IsUserFile && !item.IsSystemProtected,
        _ => true
    };

    /// <summary>
    /// Sizes use binary units, so "1 GB" is 1,073,741,824 bytes. The L suffix keeps the arithmetic
    /// in long: 5 GB is 5,368,709,120, which exceeds int.MaxValue. Unknown labels fall back to 100
    /// MB.
    /// </summary>
    private static long ParseSizeFilter(string value) => value switch
    {
        "50 MB" => 50L * 1024 * 1024,
        "100 MB" => 100L * 1024 * 1024,
        "500 MB" => 500L * 1024 * 1024,
        "1 GB" => 1024L * 1024 * 1024,
        "2 GB" => 2048L * 1024 * 1024,
        "5 GB" => 5L * 1024 * 1024 * 1024,
        _ => 100L * 1024 * 1024
    };

    /// <summary>
    /// Clear plus Add keeps the same collection instance that the view is bound to.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    private void RaiseCommandState()
    {
        _scanCommand.RaiseCanExecuteChanged();
        _cancelScanCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns whether the value changed, so setters can notify dependent properties only on real
    /// changes. CallerMemberName supplies the calling property's name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Handlers run on whichever thread sets the property.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
