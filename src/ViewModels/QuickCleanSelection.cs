using CPanCleaner.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace CPanCleaner.ViewModels;

/// <summary>
/// Bulk select and clear over the owner's current groups, the group-based twin of
/// FileListSelection. An item can be selected only where one of its groups can select it.
/// </summary>
public sealed class QuickCleanSelection
{
    private readonly Func<IEnumerable<CleanFileGroup>> _groups;
    private readonly Func<bool> _canApply;
    private readonly Action _refreshSelection;
    private readonly RelayCommand _selectAll;
    private readonly RelayCommand _clear;

    internal QuickCleanSelection(
        Func<IEnumerable<CleanFileGroup>> groups,
        Func<bool> canApply,
        Action refreshSelection)
    {
        _groups = groups;
        _canApply = canApply;
        _refreshSelection = refreshSelection;
        _selectAll = new(_ => Apply(true), _ => CanSelectAll);
        _clear = new(_ => Apply(false), _ => CanClear);
    }

    public ICommand SelectAllCommand => _selectAll;
    public ICommand ClearCommand => _clear;

    internal bool IsApplying { get; private set; }

    private bool CanApply => !IsApplying && _canApply();
    private bool CanSelectAll => CanApply && _groups().Any(group => group.CanSelect);
    private bool CanClear => CanApply && _groups().Any(group => group.Items.Any(item => item.IsSelected));

    /// <summary>
    /// Syncs each fresh group's check state from its items' default selection without pushing it
    /// back to the items, so hooking the groups afterwards raises no selection change.
    /// </summary>
    internal static IReadOnlyList<CleanFileGroup> PrepareScanResults(IEnumerable<CleanFileGroup> groups)
    {
        var prepared = groups.ToList();
        foreach (var group in prepared)
        {
            group.RefreshSelectionFromItems();
        }

        return prepared;
    }

    internal void RaiseCanExecuteChanged()
    {
        _selectAll.RaiseCanExecuteChanged();
        _clear.RaiseCanExecuteChanged();
    }

    private void Apply(bool selectCurrent)
    {
        // Checks again here because a command can run before its CanExecute state has been
        // re-read.
        if (selectCurrent ? !CanSelectAll : !CanClear) return;

        // While this is set, the owner skips its per-item summary refresh. One refresh runs in the
        // finally block, even if a setter throws.
        IsApplying = true;
        try
        {
            var groups = _groups().ToList();
            var selectable = groups.SelectMany(group => group.Items.Where(group.CanSelectItem)).ToHashSet();
            // Select-all replaces the selection: items that no group can select are cleared.
            foreach (var item in groups.SelectMany(group => group.Items))
                item.IsSelected = selectCurrent && selectable.Contains(item);
            foreach (var group in groups)
                group.RefreshSelectionFromItems();
        }
        finally
        {
            IsApplying = false;
            _refreshSelection();
        }
    }
}
