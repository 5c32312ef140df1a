/*
 * Holds the facts shown for one file or folder of a large-file analysis as plain settable
 * properties. A view bound to it is told when the selection changes, but not when any other
 * property is reassigned after binding.
 */
using System.ComponentModel;

namespace CPanCleaner.Models;

/// <summary>
/// One file or folder of the home page's large-file analysis. Only IsSelected notifies.
/// </summary>
public sealed class LargeFileItem : INotifyPropertyChanged
{
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    public string DisplayPath { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public long SizeBytes { get; set; }

    public DateTime LastModifiedTime { get; set; }

    public string RiskDescription { get; set; } = string.Empty;

    public string SuggestionAction { get; set; } = string.Empty;

    public bool CanDeleteDirectly { get; set; }

    public bool CanOpenLocation { get; set; }

    public bool NeedConfirm { get; set; }

    public bool IsSystemProtected { get; set; }

    public bool IsUserFile { get; set; }

    public bool IsFromDownloads { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting the value it already has returns here, so selecting an item that is already
            // selected raises no event.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            // With no subscriber the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
