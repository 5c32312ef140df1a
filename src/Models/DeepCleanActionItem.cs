/*
 * A deep-clean action card whose labels come from flags set when the card is built. Only IsRunning
 * and LastResult notify the view, so the computed button and label texts should not change after
 * binding. DeepCleanActionResult carries the outcome of running an action.
 */
using System.ComponentModel;

namespace CPanCleaner.Models;

public sealed class DeepCleanActionItem : INotifyPropertyChanged
{
    private bool _isRunning;
    private string _lastResult = "尚未执行";

    public string Key { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string RiskLevel { get; set; } = string.Empty;

    public bool RequiresAdmin { get; set; }

    public bool IsReversible { get; set; }

    public bool OpensSystemUi { get; set; }

    public bool IsReadOnly { get; set; }

    public string ExpectedEffect { get; set; } = string.Empty;

    public string CommandPreview { get; set; } = string.Empty;

    public bool IsRunning
    {
        get => _isRunning;
        set => SetField(ref _isRunning, value);
    }

    public string LastResult
    {
        get => _lastResult;
        set => SetField(ref _lastResult, value);
    }

    public string AdminText => RequiresAdmin ? "需要管理员" : "普通权限";

    /// <summary>
    /// Read-only wins over the reversibility flag, so an analysis-only action never claims to be
    /// reversible.
    /// </summary>
    public string ReversibleText => IsReadOnly ? "仅分析" : IsReversible ? "可调整/可恢复" : "执行后不易回退";

    /// <summary>
    /// Read-only is checked first, then opening system UI; anything else gets the execute label.
    /// </summary>
    public string ActionButtonText => IsReadOnly ? "分析" : OpensSystemUi ? "打开" : "执行";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Output defaults to empty when an action produces no text.
/// </summary>
public sealed record DeepCleanActionResult(
    bool Success,
    string Status,
    string Output = "");
