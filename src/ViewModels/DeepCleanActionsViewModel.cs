/*
 * Lists the deep-clean actions provided by DeepCleanActionService and runs one at a time through a
 * single command that takes the action as its parameter. Read-only actions are analyses whose text
 * output goes to AnalysisOutput. Other actions must first pass the VIP and confirmation hooks.
 * IsBusy blocks a second run, and each action's IsRunning and LastResult show its own progress.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CPanCleaner.Models;
using CPanCleaner.Services;

namespace CPanCleaner.ViewModels;

public sealed class DeepCleanActionsViewModel : INotifyPropertyChanged
{
    private readonly DeepCleanActionService _actionService;
    private readonly RelayCommand _executeCommand;
    private bool _isBusy;
    private string _statusText = "选择一个系统深度瘦身。所有动作都使用 Windows 官方命令或系统入口。";
    private string _analysisOutput = string.Empty;

    public DeepCleanActionsViewModel(LogService log)
    {
        _actionService = new DeepCleanActionService(log);
        // Actions are fetched once here and never reloaded.
        Actions = new ObservableCollection<DeepCleanActionItem>(_actionService.GetActions());
        // A parameter that is not a DeepCleanActionItem becomes null, which disables the command
        // and makes ExecuteAsync return at once.
        _executeCommand = new RelayCommand(async parameter => await ExecuteAsync(parameter as DeepCleanActionItem), parameter => CanExecuteAction(parameter as DeepCleanActionItem));
        ExecuteCommand = _executeCommand;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<DeepCleanActionItem> Actions { get; }

    public ICommand ExecuteCommand { get; }

    /// <summary>
    /// A null hook approves: with no ConfirmActionRequest or RequireVipRequest set, that check
    /// passes.
    /// </summary>
    public Func<DeepCleanActionItem, bool>? ConfirmActionRequest { get; set; }

    public Func<Task<bool>>? RequireVipRequest { get; set; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(ShowBusyIndicator));
                _executeCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool ShowBusyIndicator => IsBusy;

    /// <summary>
    /// Evaluated on each read and never raised, so bound text shows the state at the binding's last
    /// read.
    /// </summary>
    public bool IsAdministrator
        => AdminService.IsAdministrator();

    public string AdminStatusText
        => IsAdministrator
            ? "当前已以管理员身份运行"
            : "当前不是管理员，部分动作可能失败";

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string AnalysisOutput
    {
        get => _analysisOutput;
        private set
        {
            if (SetField(ref _analysisOutput, value))
            {
                OnPropertyChanged(nameof(HasAnalysisOutput));
            }
        }
    }

    public bool HasAnalysisOutput => !string.IsNullOrWhiteSpace(AnalysisOutput);

    /// <summary>
    /// Needs an action, with no run in progress either page-wide or on that action.
    /// </summary>
    private bool CanExecuteAction(DeepCleanActionItem? action)
        => action is not null && !IsBusy && !action.IsRunning;

    private async Task ExecuteAsync(DeepCleanActionItem? action)
    {
        if (action is null || IsBusy)
        {
            return;
        }

        // This admin check covers only read-only actions and happens before IsBusy is set.
        if (action.IsReadOnly && action.RequiresAdmin && !IsAdministrator)
        {
            StatusText = "请以管理员身份运行麻瓜 C 盘清理，再分析组件存储。";
            return;
        }

        // Set before the VIP await so a second click cannot start another run while the prompt is
        // open; the finally clears it on every early return.
        IsBusy = true;

        try
        {
            if (!action.IsReadOnly && RequireVipRequest is not null && !await RequireVipRequest())
            {
                StatusText = "系统深度瘦身是VIP权益，请开通后继续。";
                return;
            }

            // Actions that open system UI skip this confirmation, and read-only actions skip both
            // the VIP check and the confirmation.
            if (!action.IsReadOnly && !action.OpensSystemUi && ConfirmActionRequest is not null && !ConfirmActionRequest(action))
            {
                StatusText = "已取消系统深度瘦身。";
                return;
            }

            action.IsRunning = true;
            action.LastResult = action.IsReadOnly ? "正在分析…" : "正在执行...";
            StatusText = action.IsReadOnly
                ? "正在分析 Windows 组件存储，可能需要几分钟。"
                : "正在处理：" + action.Title;

            if (action.IsReadOnly)
            {
                // Cleared first so the previous analysis is not shown while the new one runs.
                AnalysisOutput = string.Empty;
            }

            var run = await _actionService.ExecuteAsync(action, CancellationToken.None);
            if (action.IsReadOnly)
            {
                AnalysisOutput = run.Output;
                action.LastResult = run.Success ? "分析完成" : "分析失败";
                StatusText = run.Success ? run.Status : "分析失败。" + run.Status;
            }
            else
            {
                action.LastResult = run.Status;
                StatusText = run.Success
                    ? action.Title + " 已完成。"
                    : action.Title + " 执行失败。";
            }
        }
        finally
        {
            // Also runs on the VIP and confirmation early returns, so a cancelled action still
            // ends with IsRunning false.
            action.IsRunning = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns whether the value changed, so AnalysisOutput and IsBusy raise their dependents only
    /// on real changes.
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
