/*
 * Holds one navigation entry, where every property setter goes through SetField. SetField stores
 * the new value and raises PropertyChanged only when the value really changed, so a bound view
 * refreshes just the property that moved.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CPanCleaner.Models;

/// <summary>
/// One entry of the sidebar or of the home page's category list.
/// </summary>
public sealed class NavigationItem : INotifyPropertyChanged
{
    private string _key = string.Empty;
    private string _title = string.Empty;
    private string _glyph = string.Empty;
    private string _pageType = string.Empty;
    private string _badgeText = string.Empty;
    private bool _isSelected;
    private bool _showAlert;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Key { get => _key; set => SetField(ref _key, value); }

    public string Title { get => _title; set => SetField(ref _title, value); }

    public string Glyph { get => _glyph; set => SetField(ref _glyph, value); }

    public string PageType { get => _pageType; set => SetField(ref _pageType, value); }

    public string BadgeText { get => _badgeText; set => SetField(ref _badgeText, value); }

    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }

    public bool ShowAlert { get => _showAlert; set => SetField(ref _showAlert, value); }

    /// <summary>
    /// CallerMemberName fills propertyName with the calling property's name, so setting Title
    /// raises PropertyChanged for "Title" without the setter naming it.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The default comparer compares strings by value and also handles null, so assigning equal
        // text or the same bool again is silent.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
