/*
 * Moves an application's data folder to another drive and back, acting on the entry picked from
 * Apps. Each action is a command whose CanExecute reads IsReady and the State cached from
 * AppDataMigrationService. Long work runs on a background thread while IsBusy is set, and the
 * outcome or error goes to StatusText. Move, Restore and Recover share RunAsync, which asks the
 * injected callbacks, runs the service call and reloads State. Setting IsBusy re-evaluates every
 * command, so nothing else can start until the current operation ends.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using CPanCleaner.Models;
using CPanCleaner.Services;

namespace CPanCleaner.ViewModels;

public sealed class AppDataMigrationViewModel : INotifyPropertyChanged
{
    private readonly AppDataMigrationService _migration;
    private readonly LogService _log;
    /// <summary>
    /// _state caches the service's status for _selectedApp and is reloaded only by RefreshState, so
    /// it must be refreshed whenever the selection changes or an operation ends.
    /// </summary>
    private AppDataMigrationApp _selectedApp;
    private AppDataMigrationStatus _state;
    private bool _isBusy;
    private string _destinationFolder = string.Empty;
    private string _statusText = string.Empty;

    public AppDataMigrationViewModel(LogService log)
    {
        _log = log;
        _migration = new AppDataMigrationService(log);
        Apps = new ObservableCollection<AppDataMigrationApp>(_migration.Apps);
        // Apps[0] requires the service to offer at least one entry, and an empty list throws here;
        // loading its status now gives State a value before the view binds.
        _selectedApp = Apps[0];
        _state = _migration.GetStatus(_selectedApp.Key);

        // Every predicate includes IsReady, so all commands disable while IsBusy is true; Move
        // also needs a non-blank destination, and Measure is allowed whenever State permits either
        // moving or restoring.
        MoveCommand = new RelayCommand(
            async _ => await MoveAsync(),
            _ => IsReady && State.CanMove && !string.IsNullOrWhiteSpace(DestinationFolder));
        RestoreCommand = new RelayCommand(
            async _ => await RestoreAsync(),
            _ => IsReady && State.CanRestore);
        RecoverCommand = new RelayCommand(
            async _ => await RecoverAsync(),
            _ => IsReady && State.CanRecover);
        RefreshCommand = new RelayCommand(_ => RefreshState(), _ => IsReady);
        MeasureCommand = new RelayCommand(
            async _ => await MeasureAsync(),
            _ => IsReady && (State.CanMove || State.CanRestore));
        DiscoverCommand = new RelayCommand(async _ => await DiscoverAsync(), _ => IsReady);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    // 由主界面注入确认方式，避免 ViewModel 依赖具体弹窗实现。
    public Func<string, bool> ConfirmActionRequest { get; set; }
    // 由主界面注入 VIP 检查，避免 Service 依赖界面会话。
    public Func<Task<bool>> RequireVipRequest { get; set; }

    public ObservableCollection<AppDataMigrationApp> Apps { get; }
    public RelayCommand MoveCommand { get; }
    public RelayCommand RestoreCommand { get; }
    public RelayCommand RecoverCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand MeasureCommand { get; }
    public RelayCommand DiscoverCommand { get; }

    public AppDataMigrationApp SelectedApp
    {
        get => _selectedApp;
        set
        {
            // Selection changes are ignored while an operation runs, so the app captured by that
            // operation stays selected; the status is cleared and State reloaded only when the
            // value actually changed.
            if (value == null || !IsReady || !SetField(ref _selectedApp, value)) return;
            StatusText = string.Empty;
            RefreshState();
        }
    }

    public AppDataMigrationStatus State => _state;

    public string DestinationFolder
    {
        get => _destinationFolder;
        set
        {
            // Only Move reads the destination text, so only its CanExecute is re-queried.
            if (SetField(ref _destinationFolder, value))
                MoveCommand.RaiseCanExecuteChanged();
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetField(ref _isBusy, value)) return;
            // IsReady is derived from IsBusy and has no setter, so its change is announced here,
            // followed by a re-query of every command.
            OnPropertyChanged(nameof(IsReady));
            UpdateCommands();
        }
    }

    public bool IsReady => !IsBusy;

    public void SelectDirectory(string path)
    {
        if (!IsReady) return;
        try
        {
            var app = _migration.SelectDirectory(path);
            // Contains keeps an entry the service returns a second time from being duplicated, and
            // a new entry goes to the top. RefreshState runs again because the SelectedApp setter
            // skips it when that app was already selected.
            if (!Apps.Contains(app)) Apps.Insert(0, app);
            SelectedApp = app;
            StatusText = string.Empty;
            RefreshState();
        }
        catch (Exception ex)
        {
            SetDirectoryError(ex);
        }
    }

    private Task MoveAsync()
    {
        var app = SelectedApp;
        // The app and trimmed destination are captured once so the confirmation text and the
        // operation use the same values; Move is the only caller that passes requireVip.
        var destination = DestinationFolder.Trim();
        return RunAsync(
            $"将 {app.Name} 搬到目标文件夹下的新目录。原位置会保留一个目录链接。请先关闭使用这些文件的程序。" +
            $"\n\n原路径\n{app.SourcePath}\n\n目标文件夹\n{destination}",
            () => _migration.Move(app.Key, destination),
            requireVip: true);
    }

    // 大目录稍长，统计放后台线程；无授权、无报告，只读盘面。
    private async Task MeasureAsync()
    {
        if (!IsReady) return;
        var key = SelectedApp.Key;
        IsBusy = true;
        StatusText = "正在统计目录内的文件…";
        try
        {
            // Measuring does not go through RunAsync, so it asks for no confirmation or VIP and
            // does not reload State afterwards.
            var size = await Task.Run(() => _migration.MeasureDirectory(key));
            StatusText = $"共 {size.FileCount:N0} 个文件，文件大小合计 {DiskScannerService.FormatSize(size.Bytes)}。";
        }
        catch (Exception ex)
        {
            SetDirectoryError(ex);
        }
        finally { IsBusy = false; }
    }

    private async Task DiscoverAsync()
    {
        if (!IsReady) return;
        IsBusy = true;
        StatusText = "正在按第三方软件规则查找本机缓存目录…";
        try
        {
            var found = await Task.Run(() => _migration.DiscoverCaches());
            // Inserting in reverse at index 0 keeps the discovered order at the top: found [A, B]
            // inserts B, then A, giving A, B ahead of the earlier entries.
            foreach (var app in found.Reverse()) Apps.Insert(0, app);
            StatusText = found.Count == 0
                ? "本次未发现可新增的缓存目录。"
                : $"已在列表顶部添加 {found.Count} 个本机缓存目录。";
        }
        catch (Exception ex)
        {
            SetDirectoryError(ex);
        }
        finally { IsBusy = false; }
    }

    private Task RestoreAsync()
    {
        var app = SelectedApp;
        return RunAsync(
            $"将 {app.Name} 复制回原目录，保留目标盘副本。请先关闭使用这些文件的程序。" +
            $"\n\n当前存放位置\n{State.Destination}\n\n恢复位置\n{app.SourcePath}",
            () => _migration.Restore(app.Key));
    }

    private Task RecoverAsync()
    {
        var app = SelectedApp;
        return RunAsync(
            $"检查 {app.Name} 上次中断的搬迁或恢复，根据已有目录和链接恢复原路径访问。请先完全退出应用。" +
            $"\n\n原路径\n{app.SourcePath}\n\n记录的目标\n{State.Destination}",
            () => _migration.Recover(app.Key));
    }

    private void SetDirectoryError(Exception ex)
    {
        _log.Warn($"目录搬家操作失败: {ex}");
        // The full exception goes to the log; the status line gets only what UserFacingMessage
        // derives from it, with the default text passed along.
        StatusText = UserFacingMessage.FromException(ex, "暂时无法处理此文件夹，详细信息已记录到诊断日志。");
    }

    private async Task RunAsync(
        string confirmation, Func<AppDataMigrationResult> operation, bool requireVip = false)
    {
        if (!IsReady) return;
        IsBusy = true;
        try
        {
            // The VIP check applies only when requireVip is set and a callback was injected; with
            // no callback it is skipped.
            if (requireVip
                && RequireVipRequest != null
                && !await RequireVipRequest.Invoke())
            {
                StatusText = "搬迁新目录需要 VIP。";
                return;
            }
            // With no confirmation callback the result is null, which is not true, so the
            // operation does not run.
            if (ConfirmActionRequest?.Invoke(confirmation) != true) return;
            StatusText = "正在处理目录并校验文件，请等待操作完成。";
            var result = await Task.Run(operation);
            // SourceFreeChange is optional; when present its sign is shown explicitly and its
            // magnitude formatted, e.g. −1048576 becomes "−" followed by FormatSize(1048576).
            var driveMessage = result.SourceFreeChange is long change
                ? "\n系统盘可用空间变化 " +
                  (change >= 0 ? "+" : "−") + DiskScannerService.FormatSize(System.Math.Abs(change))
                : string.Empty;
            StatusText = result.Message + driveMessage;
            _log.Info(result.Message);
        }
        catch (Exception ex)
        {
            SetDirectoryError(ex);
        }
        finally
        {
            // This also runs after a declined VIP check or confirmation, and it runs before IsBusy
            // clears so the commands re-evaluate against fresh State.
            RefreshState();
            IsBusy = false;
        }
    }

    private void RefreshState()
    {
        _state = _migration.GetStatus(_selectedApp.Key);
        OnPropertyChanged(nameof(State));
        UpdateCommands();
    }

    private void UpdateCommands()
    {
        MoveCommand.RaiseCanExecuteChanged();
        RestoreCommand.RaiseCanExecuteChanged();
        RecoverCommand.RaiseCanExecuteChanged();
        RefreshCommand.RaiseCanExecuteChanged();
        MeasureCommand.RaiseCanExecuteChanged();
        DiscoverCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns false without notifying when the value is equal under the default comparer, letting
    /// callers skip follow-up work; the name comes from the calling member.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string property = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(property);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
