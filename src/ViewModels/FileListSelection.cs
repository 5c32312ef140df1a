/*
 * Bulk-selects or clears the items of a shared list through two commands. The commands are enabled
 * only while no bulk change is running and the host reports it is not busy. Select-all also needs
 * an item that can be selected, and clear needs an item that is already selected. While Apply
 * runs, IsApplying stays true so the host can ignore the per-item change notifications, and the
 * host's refresh callback then runs once at the end.
 */
using CPanCleaner.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace CPanCleaner.ViewModels;

public sealed class FileListSelection
{
    private readonly IEnumerable<CleanFileItem> _items;
    private readonly Func<CleanFileItem, bool> _isInCurrentList;
    private readonly Func<bool> _isBusy;
    private readonly Action _refreshSelection;
    private readonly RelayCommand _selectAll;
    private readonly RelayCommand _clear;

    internal FileListSelection(
        IEnumerable<CleanFileItem> items,
        Func<CleanFileItem, bool> isInCurrentList,
        Func<bool> isBusy,
        Action refreshSelection)
    {
        _items = items;
        _isInCurrentList = isInCurrentList;
        _isBusy = isBusy;
        _refreshSelection = refreshSelection;
        // Each command's CanExecute reads live state, so the host must call RaiseCanExecuteChanged
        // whenever items, its busy state or its current list change.
        _selectAll = new(_ => Apply(true), _ => CanSelectAll);
        _clear = new(_ => Apply(false), _ => CanClear);
    }

    public ICommand SelectAllCommand => _selectAll;
    public ICommand ClearCommand => _clear;

    internal bool IsApplying { get; private set; }

    private bool CanApply => !IsApplying && !_isBusy();
    /// <summary>
    /// An item can be selected only if it is not system-protected and the host's current-list
    /// predicate accepts it.
    /// </summary>
    private bool CanSelectAll => CanApply && _items.Any(CanSelect);
    private bool CanClear => CanApply && _items.Any(item => item.IsSelected);

    internal void RaiseCanExecuteChanged()
    {
        _selectAll.RaiseCanExecuteChanged();
        _clear.RaiseCanExecuteChanged();
    }

    private bool CanSelect(CleanFileItem item)
        => !item.IsSystemProtected && _isInCurrentList(item);

    private void Apply(bool selectCurrent)
    {
        // Execute can be called without a CanExecute check, so the guard is repeated here.
        if (selectCurrent ? !CanSelectAll : !CanClear) return;

        IsApplying = true;
        try
        {
            foreach (var item in _items)
                item.IsSelected = selectCurrent && CanSelect(item);
        }
        finally
        {
            // The flag is reset and the summary refreshed even if an item's setter throws, so a
            // half-applied selection is still counted.
            IsApplying = false;
            _refreshSelection();
        }
    }
}
