/*
 * Backs a WPF page for finding and removing duplicate files. The user picks a folder, the scanner
 * returns groups of files with identical content, and each group becomes rows the user can select;
 * the user then moves the selected copies to the recycle bin. Rows are grouped by title in a view.
 * Selection rules keep at least one unselected copy in every group. Cleaning asks two optional
 * callbacks, re-verifies the selection and only then calls the cleaner service. The shared
 * `_isBusy` flag blocks commands and row edits during a scan or a clean. Each state change raises
 * PropertyChanged and re-evaluates every command's CanExecute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Services.Cleaning;
using CPanCleaner.Services.Scanning;
using Microsoft.Win32;

namespace CPanCleaner.ViewModels;

public sealed class DuplicateFilePageViewModel : INotifyPropertyChanged
{
    private readonly LogService _log;
    private readonly ICleanerService _cleaner;
    private readonly Action<CleanHistoryRecord>? _historyCallback;
    private readonly Func<IReadOnlyList<string>>? _getExcludedPaths;
    private readonly DuplicateFileScanService _scanner = new();
    private readonly RelayCommand _chooseFolderCommand;
    private readonly RelayCommand _scanCommand;
    private readonly RelayCommand _cancelCommand;
    private readonly RelayCommand _cleanCommand;
    private readonly RelayCommand _selectRecommendedCommand;
    private readonly RelayCommand _clearSelectionCommand;
    /// <summary>
    /// Non-null only while a scan runs. It enables the cancel command, filters scan progress
    /// messages, and MoveVerifiedFilesAsync's progress handler requires it to be null.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Replaced together with `_rows` by ShowGroups. `_groups` is what verification checks against,
    /// and `_rows` holds the user's selection.
    /// </summary>
    private IReadOnlyList<DuplicateFileGroup> _groups = Array.Empty<DuplicateFileGroup>();
    private IReadOnlyList<DuplicateFileRow> _rows = Array.Empty<DuplicateFileRow>();
    private bool _isBusy;
    /// <summary>
    /// True only inside ApplyBulkSelection. It stops the per-row handlers from recounting after
    /// every change and blocks re-entry.
    /// </summary>
    private bool _applyingBulkSelection;
    private string _rootPath = string.Empty;
    private string _summaryText = "请选择要扫描的本地目录";
    private string _statusText = "等待扫描";
    private string _selectionText = "已选 0 项";

    public DuplicateFilePageViewModel(LogService log, ICleanerService cleanerService,
        Action<CleanHistoryRecord>? historyCallback = null,
        Func<IReadOnlyList<string>>? getExcludedPaths = null)
    {
        _log = log;
        _cleaner = cleanerService;
        _historyCallback = historyCallback;
        _getExcludedPaths = getExcludedPaths;
        _chooseFolderCommand = new RelayCommand(_ => ChooseFolder(), _ => !IsBusy);
        // RootPath stays empty until ChooseFolder accepts a folder, so scanning is disabled before
        // then.
        _scanCommand = new RelayCommand(async _ => await ScanAsync(), _ => !IsBusy && RootPath.Length > 0);
        // Disabled once Cancel has been requested, so a second click cannot reach the same token
        // source.
        _cancelCommand = new RelayCommand(_ => CancelScan(), _ => _scanCancellation is { IsCancellationRequested: false });
        _cleanCommand = new RelayCommand(async _ => await CleanAsync(), _ => !IsBusy && _rows.Any(row => row.IsSelected));
        _selectRecommendedCommand = new RelayCommand(_ => ApplyBulkSelection(keepNewest: true),
            _ => !IsBusy && _rows.Count > 0);
        _clearSelectionCommand = new RelayCommand(_ => ApplyBulkSelection(keepNewest: false),
            _ => !IsBusy && _rows.Any(row => row.IsSelected));
        OpenLocationCommand = new RelayCommand(OpenLocation);
        // An empty view gives bindings a target before the first scan. ShowGroups replaces it.
        Rows = new ListCollectionView(Array.Empty<DuplicateFileRow>());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ICommand ChooseFolderCommand => _chooseFolderCommand;
    public ICommand ScanCommand => _scanCommand;
    public ICommand CancelCommand => _cancelCommand;
    public ICommand CleanCommand => _cleanCommand;
    public ICommand SelectRecommendedCommand => _selectRecommendedCommand;
    public ICommand ClearSelectionCommand => _clearSelectionCommand;
    public ICommand OpenLocationCommand { get; }
    public Func<IReadOnlyList<CleanFileItem>, bool>? ConfirmCleanRequest { get; set; }
    public Func<Task<bool>>? RequireVipRequest { get; set; }
    public ICollectionView Rows { get; private set; }
    public bool IsBusy => _isBusy;
    public bool CanEditSelection => !_isBusy;
    public string RootPath => _rootPath;
    public string SummaryText => _summaryText;
    public string StatusText => _statusText;
    public string SelectionText => _selectionText;

    private void ChooseFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择要查找重复文件的目录",
            InitialDirectory = RootPath.Length == 0
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : RootPath
        };
        // When a main window exists it owns the dialog, so the dialog stays modal to it.
        var owner = System.Windows.Application.Current?.MainWindow;
        var selected = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        if (selected != true)
        {
            return;
        }

        try
        {
            // The returned, validated path is stored instead of the raw FolderName. Invalid or
            // inaccessible folders throw one of the exceptions caught below.
            var root = DuplicateFileScanService.ValidateRoot(dialog.FolderName, GetExcludedPaths());
            // Earlier results are cleared only when the root really changes, so picking the same
            // folder again keeps the current groups and selection.
            if (SetField(ref _rootPath, root, nameof(RootPath)))
            {
                ShowGroups([]);
                SetField(ref _summaryText, "点击开始扫描以查找重复文件", nameof(SummaryText));
                SetStatus("等待扫描");
                RaiseCommandState();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _log.Warn($"无法选用重复文件扫描目录: {ex}");
            SetStatus(UserFacingMessage.FromText(ex.Message, "此文件夹暂时无法扫描，请选择其他位置。"));
        }
    }

    private async Task ScanAsync()
    {
        // The using disposal runs after the finally block, so `_scanCancellation` is already null
        // and CancelScan can no longer reach a disposed source.
        using var cancellation = new CancellationTokenSource();
        _scanCancellation = cancellation;
        SetBusy(true);
        ShowGroups([]);
        SetStatus("正在扫描目录…");
        SetField(ref _summaryText, "正在查找内容完全相同的文件", nameof(SummaryText));

        // Progress posts to the UI thread and can arrive late. Messages are dropped when this scan
        // is no longer current or was cancelled, so the cancel or final status is not overwritten.
        var progress = new Progress<string>(message =>
        {
            if (ReferenceEquals(_scanCancellation, cancellation) && !cancellation.IsCancellationRequested)
            {
                SetStatus(message);
            }
        });

        try
        {
            var groups = await _scanner.ScanAsync(RootPath, GetExcludedPaths(), progress, cancellation.Token);
            // If Cancel was pressed after the scanner returned, its results are discarded and the
            // cancelled branch runs instead.
            cancellation.Token.ThrowIfCancellationRequested();
            ShowGroups(groups);
            SetStatus(groups.Count == 0 ? "当前目录未找到重复文件" : "请选择要移入回收站的副本");
        }
        catch (OperationCanceledException)
        {
            SetField(ref _summaryText, "扫描已取消", nameof(SummaryText));
            SetStatus("可以重新开始扫描");
        }
        catch (Exception ex)
        {
            SetField(ref _summaryText, "扫描失败", nameof(SummaryText));
            SetStatus(UserFacingMessage.FromException(ex, "扫描未完成，请稍后重试。"));
            _log.Warn($"重复文件扫描失败: {ex.Message}");
        }
        finally
        {
            _scanCancellation = null;
            SetBusy(false);
        }
    }

    private void CancelScan()
    {
        // Only signals the token. ScanAsync's cancellation handler later replaces this status and
        // clears busy state.
        _scanCancellation?.Cancel();
        _cancelCommand.RaiseCanExecuteChanged();
        SetStatus("正在取消扫描…");
    }

    private async Task CleanAsync()
    {
        var selected = _rows.Where(row => row.IsSelected)
            .Select(row => CreateCleanItem(row.File))
            .ToArray();
        // Re-checks the state because a command's CanExecute can be stale when invoked.
        if (IsBusy || selected.Length == 0)
        {
            return;
        }

        SetBusy(true);
        try
        {
            // With no VIP callback set, the request counts as granted.
            var vipGranted = RequireVipRequest == null || await RequireVipRequest();
            if (!vipGranted)
            {
                SetStatus("移入回收站需要 VIP。");
                return;
            }
            // A null confirmation callback gives null, which is not true, so without one nothing
            // is ever cleaned.
            if (ConfirmCleanRequest?.Invoke(selected) != true)
            {
                SetStatus("已取消移入回收站");
                return;
            }

            SetStatus("正在重新核对选中文件和保留副本…");
            // Case-insensitive, so paths that differ only in letter case count as the same
            // selected file.
            var selectedPaths = selected.Select(item => item.FullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var result = await MoveVerifiedFilesAsync(selected, selectedPaths);
            // Groups are rebuilt from files still on disk, and groups left with fewer than two
            // files are dropped. For example, a group of 3 with 2 copies moved has 1 file left and
            // disappears. Rebuilding creates new rows and so clears the selection. When nothing
            // was deleted, rows and selection stay.
            if (result.DeletedFileCount > 0)
            {
                var remainingGroups = _groups
                    .Select(group => new DuplicateFileGroup(group.Files
                        .Where(file => File.Exists(file.Path)).ToArray()))
                    .Where(group => group.Files.Count >= 2)
                    .ToArray();
                ShowGroups(remainingGroups);
            }
            // A record is written even when nothing moved. ItemCount counts every selected file,
            // including skipped ones.
            _historyCallback?.Invoke(new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = "重复文件清理",
                ReleasedBytes = result.ReleasedBytes,
                CDriveFreeSpaceChangeBytes = result.CDriveFreeSpaceChangeBytes,
                ItemCount = selected.Length,
                MovedCount = result.MovedFileCount,
                SkippedCount = result.SkippedFileCount,
                FailedCount = result.FailedFileCount,
                IssueSummary = CleanResultFormatter.BuildIssueSummary(result),
                Result = result.FailedFileCount == 0 && result.SkippedFileCount == 0 ? "已完成" : "部分完成"
            });
            SetStatus($"已移入回收站 {result.DeletedFileCount} 项。{CleanResultFormatter.BuildCompactStatus(result)}");
        }
        catch (Exception ex)
        {
            SetStatus(UserFacingMessage.FromException(ex, "部分文件未能移入回收站，详细信息已记录到诊断日志。"));
            _log.Warn($"重复文件处理失败: {ex.Message}");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task<CleanExecuteResult> MoveVerifiedFilesAsync(CleanFileItem[] selected,
        HashSet<string> paths)
    {
        // Re-checks the chosen paths against the stored groups and the current exclusions. The
        // verification object stays alive until this method returns, because the cleaner calls its
        // IsStillVerified per target. Neither step can be cancelled from this page.
        using var verified = await _scanner.VerifySelectionAsync(RootPath, GetExcludedPaths(), _groups, paths,
            CancellationToken.None);
        var progress = new Progress<CleanProgressInfo>(info =>
        {
            // Reports are shown only while the clean is in progress. Late reports that arrive
            // after SetBusy(false) are ignored.
            if (IsBusy && _scanCancellation == null)
            {
                SetStatus(info.CurrentMessage);
            }
        });
        // When verification approves nothing, the cleaner is skipped. A successful empty result is
        // used so the rejected files below are still counted.
        var result = verified.ApprovedPaths.Count == 0
            ? new CleanExecuteResult { Success = true }
            : await _cleaner.CleanAsync(
                selected.Where(item => verified.ApprovedPaths.Contains(item.FullPath)),
                new CleanExecuteContext
                {
                    ModuleName = "DuplicateFiles",
                    RequireConfirmation = true,
                    SkipRecentModifiedHours = 0,
                    MoveToRecycleBinForUserFiles = true,
                    ApprovedDuplicateTargets = verified.ApprovedPaths,
                    VerifyDuplicateTarget = verified.IsStillVerified
                },
                progress, CancellationToken.None);
        // Files rejected by verification count as skipped, and their issues join the cleaner's, so
        // history and status show them.
        result.SkippedFileCount += verified.Issues.Count;
        result.Issues.AddRange(verified.Issues);
        return result;
    }

    /// <summary>
    /// Each selected copy becomes a medium-risk item that needs confirmation. Its modified time is
    /// converted from UTC to local time.
    /// </summary>
    private static CleanFileItem CreateCleanItem(DuplicateFileMatch file) => new()
    {
        Name = Path.GetFileName(file.Path),
        FullPath = file.Path,
        DisplayPath = file.Path,
        SizeBytes = file.SizeBytes,
        HasScannedSize = true,
        ScanStatus = ScanStatus.Completed,
        LastModifiedTime = file.LastWriteTimeUtc.ToLocalTime(),
        RiskLevel = CleanRiskLevel.Medium,
        RiskMessage = "所选副本将移入回收站。",
        SuggestAction = CleanSuggestAction.建议检查,
        NeedConfirm = true,
        IsSelected = true
    };

    private void OpenLocation(object? parameter)
    {
        if (parameter is not string path)
        {
            return;
        }
        try
        {
            // Explorer's /select switch opens the containing folder with the item highlighted. The
            // path is quoted so spaces survive. Failures are logged and shown in the status.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _log.Warn($"无法打开所在位置: {ex}");
            SetStatus("无法打开这个位置，请检查文件或文件夹是否仍然存在。");
        }
    }

    /// <summary>
    /// Rebuilds the groups, rows and view together. New rows start unselected with CanSelect true,
    /// so no group needs locking yet.
    /// </summary>
    private void ShowGroups(IReadOnlyList<DuplicateFileGroup> groups)
    {
        _groups = groups;
        var rows = new List<DuplicateFileRow>();
        for (var index = 0; index < groups.Count; index++)
        {
            var group = groups[index];
            // Titles use the 1-based group index and the size of the first file, which stands for
            // every copy since contents match. Each group therefore needs at least one file.
            // Because of the index, titles are unique and also serve as grouping keys in
            // ApplyBulkSelection.
            var groupTitle = $"第 {index + 1} 组 · {group.Files.Count} 个副本 · 单份 {DiskScannerService.FormatSize(group.Files[0].SizeBytes)}";
            var groupRows = group.Files
                .Select(file => new DuplicateFileRow(file, groupTitle, AcceptSelectionChange))
                .ToArray();
            foreach (var row in groupRows)
            {
                // Each handler captures only its own group's rows. A user toggle recomputes that
                // group's lock and the page totals. Bulk changes skip this and refresh once at the
                // end.
                row.PropertyChanged += (_, args) =>
                {
                    if (!_applyingBulkSelection && args.PropertyName == nameof(DuplicateFileRow.IsSelected))
                    {
                        RefreshGroupSelection(groupRows);
                        RefreshSelection();
                    }
                };
            }
            rows.AddRange(groupRows);
        }

        _rows = rows;
        // A new grouped view replaces the old one. Rows has a private setter, so the change is
        // announced by hand.
        var view = new ListCollectionView(rows);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DuplicateFileRow.GroupTitle)));
        Rows = view;
        OnPropertyChanged(nameof(Rows));
        // The summary adds up each group's ReclaimableBytes, the space freed if the extra copies
        // go.
        SetField(ref _summaryText, groups.Count == 0
            ? "未找到重复文件"
            : $"找到 {groups.Count:N0} 组重复文件 · 多余副本共 {DiskScannerService.FormatSize(groups.Sum(group => group.ReclaimableBytes))}",
            nameof(SummaryText));
        RefreshSelection();
    }

    private void ApplyBulkSelection(bool keepNewest)
    {
        if (IsBusy || _applyingBulkSelection)
        {
            return;
        }

        _applyingBulkSelection = true;
        try
        {
            // With keepNewest, each group keeps the row with the latest write time, with ties
            // broken by path ignoring case, and selects all the others. Without it, every row is
            // cleared.
            foreach (var group in _rows.GroupBy(row => row.GroupTitle).ToArray())
            {
                var keep = keepNewest
                    ? group.OrderByDescending(row => row.File.LastWriteTimeUtc)
                        .ThenBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
                        .First()
                    : null;
                // The keeper is deselected and CanSelect recomputed before the loop. Example: B
                // and C are selected and A is unselected, so A is locked; the keeper is B.
                // Deselecting B leaves two unselected rows, which unlocks A, so selecting A is
                // accepted. Without this step A would be refused.
                if (keep != null)
                {
                    keep.IsSelected = false;
                    RefreshGroupSelection(group);
                }
                foreach (var row in group)
                {
                    // Deselection is always accepted when not busy. Selection relies on the
                    // CanSelect values computed just above, because the per-row handlers are
                    // suppressed.
                    row.IsSelected = keep != null && !ReferenceEquals(row, keep);
                }
                RefreshGroupSelection(group);
            }
        }
        finally
        {
            // Resetting the flag in finally stops a throw from leaving every later user toggle
            // unhandled.
            _applyingBulkSelection = false;
            RefreshSelection();
        }
    }

    /// <summary>
    /// When at most one row in the group is unselected, that row is locked so it cannot be
    /// selected, while selected rows stay free to deselect. Example: 3 copies with 2 selected
    /// leaves 1 unselected, and that one's CanSelect becomes false.
    /// </summary>
    private static void RefreshGroupSelection(IEnumerable<DuplicateFileRow> rows)
    {
        var protectKeeper = rows.Count(row => !row.IsSelected) <= 1;
        foreach (var row in rows)
        {
            row.CanSelect = row.IsSelected || !protectKeeper;
        }
    }

    /// <summary>
    /// Called by each row before it changes IsSelected. Every change is refused while busy,
    /// deselecting is always allowed, and selecting is allowed only when the row is not the locked
    /// keeper.
    /// </summary>
    private bool AcceptSelectionChange(DuplicateFileRow row, bool selected)
    {
        if (IsBusy)
        {
            return false;
        }
        if (!selected || row.CanSelect)
        {
            return true;
        }
        SetStatus("每组至少需要保留一个副本");
        return false;
    }

    /// <summary>
    /// Recomputes the selected count and total size, then updates the commands that depend on
    /// selection.
    /// </summary>
    private void RefreshSelection()
    {
        var selected = _rows.Where(row => row.IsSelected).ToArray();
        SetField(ref _selectionText, selected.Length == 0
            ? "已选 0 项"
            : $"已选 {selected.Length:N0} 项 · {DiskScannerService.FormatSize(selected.Sum(row => row.File.SizeBytes))}",
            nameof(SelectionText));
        _cleanCommand.RaiseCanExecuteChanged();
        _selectRecommendedCommand.RaiseCanExecuteChanged();
        _clearSelectionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Read fresh on each choose, scan and verify, so current settings apply. A bare drive such as
    /// "D:" becomes "D:\", because the drive-relative form is not fully qualified. Relative entries
    /// are dropped. The rest are normalised and lose trailing separators; "C:\Temp\" becomes
    /// "C:\Temp", while the root "D:\" keeps its separator.
    /// </summary>
    private IReadOnlyList<string> GetExcludedPaths() =>
        (_getExcludedPaths?.Invoke() ?? new CleanExclusionSettingsService(_log).Load().ExcludedPaths)
        .Where(path => !string.IsNullOrWhiteSpace(path))
        .Select(path => path.Length == 2 && path[1] == ':'
            ? $"{path}{Path.DirectorySeparatorChar}"
            : path)
        .Where(Path.IsPathFullyQualified)
        .Select(path => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)))
        .ToArray();

    /// <summary>
    /// One displayed copy. Every selection change goes through the page's acceptance callback, so
    /// the row cannot break the keep-one rule itself.
    /// </summary>
    public sealed class DuplicateFileRow : INotifyPropertyChanged
    {
        private readonly Func<DuplicateFileRow, bool, bool> _allowSelection;
        private bool _isSelected;
        private bool _canSelect = true;

        internal DuplicateFileRow(DuplicateFileMatch file, string groupTitle,
            Func<DuplicateFileRow, bool, bool> allowSelection)
        {
            File = file;
            GroupTitle = groupTitle;
            _allowSelection = allowSelection;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        internal DuplicateFileMatch File { get; }
        public string GroupTitle { get; }
        public string Name => System.IO.Path.GetFileName(File.Path);
        public string Path => File.Path;
        public string LastModifiedText => File.LastWriteTimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

        public bool CanSelect
        {
            get => _canSelect;
            // Set only by RefreshGroupSelection. A notification is raised only on real changes.
            internal set
            {
                if (_canSelect != value)
                {
                    _canSelect = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSelect)));
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    // When the callback refuses, the field keeps its value, but the notification
                    // still fires. A bound checkbox that already toggled is then reset to the
                    // stored value.
                    if (_allowSelection(this, value))
                    {
                        _isSelected = value;
                    }
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }
    }

    /// <summary>
    /// CanEditSelection is derived from busy state, so it is announced separately, and every
    /// command's availability is re-evaluated.
    /// </summary>
    private void SetBusy(bool busy)
    {
        SetField(ref _isBusy, busy, nameof(IsBusy));
        OnPropertyChanged(nameof(CanEditSelection));
        RaiseCommandState();
    }

    private void SetStatus(string status) => SetField(ref _statusText, status, nameof(StatusText));

    private void RaiseCommandState()
    {
        _chooseFolderCommand.RaiseCanExecuteChanged();
        _scanCommand.RaiseCanExecuteChanged();
        _cancelCommand.RaiseCanExecuteChanged();
        _cleanCommand.RaiseCanExecuteChanged();
        _selectRecommendedCommand.RaiseCanExecuteChanged();
        _clearSelectionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns whether the value changed, so callers such as ChooseFolder can act only on real
    /// changes. Equal values raise no notification.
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

    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
