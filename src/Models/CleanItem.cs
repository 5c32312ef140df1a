/*
 * A cleanup category shown in the UI. Every property raises PropertyChanged through SetField, so
 * the scanner can update it while it is bound. Its text fields start with placeholder values until
 * a scan fills them in.
 */
using System.ComponentModel;

namespace CPanCleaner.Models;

public sealed class CleanItem : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _description = string.Empty;
    private string _fileSource = string.Empty;
    private string _riskLevel = string.Empty;
    private string _riskDescription = string.Empty;
    private string _suggestionAction = string.Empty;
    private string _groupName = string.Empty;
    private string _primaryPath = string.Empty;
    private string _sampleFilesText = string.Empty;
    /// <summary>
    /// The size and count texts also start at the not-scanned placeholder, and each is replaced
    /// independently of the others.
    /// </summary>
    private string _modifiedRangeText = "待扫描";
    private string _affectsLoginStateText = "否";
    private string _affectsRollbackText = "否";
    private string _autoCleanText = "可自动清理";
    /// <summary>
    /// Default icon glyph code, used until a caller sets another one.
    /// </summary>
    private string _iconGlyph = "\uE74D";
    private bool _isSelected;
    private bool _isDeepClean;
    /// <summary>
    /// Items start allowed; the only other boolean that defaults to true.
    /// </summary>
    private bool _isAllowed = true;
    private bool _isDetailsExpanded;
    private string _estimatedSizeText = "待扫描";
    private string _fileCountText = "待扫描";
    private long _estimatedSizeBytes;
    private int _fileCount;
    private string _key = string.Empty;
    private ScanStatus _scanStatus;
    private bool _isMeaningfulResult;

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    public string Description
    {
        get => _description;
        set => SetField(ref _description, value);
    }

    public string FileSource
    {
        get => _fileSource;
        set => SetField(ref _fileSource, value);
    }

    /// <summary>
    /// A free-text risk label here, unlike the enum used on file items.
    /// </summary>
    public string RiskLevel
    {
        get => _riskLevel;
        set => SetField(ref _riskLevel, value);
    }

    public string RiskDescription
    {
        get => _riskDescription;
        set => SetField(ref _riskDescription, value);
    }

    public string SuggestionAction
    {
        get => _suggestionAction;
        set => SetField(ref _suggestionAction, value);
    }

    public string GroupName
    {
        get => _groupName;
        set => SetField(ref _groupName, value);
    }

    public string PrimaryPath
    {
        get => _primaryPath;
        set => SetField(ref _primaryPath, value);
    }

    public string SampleFilesText
    {
        get => _sampleFilesText;
        set => SetField(ref _sampleFilesText, value);
    }

    public string ModifiedRangeText
    {
        get => _modifiedRangeText;
        set => SetField(ref _modifiedRangeText, value);
    }

    public string AffectsLoginStateText
    {
        get => _affectsLoginStateText;
        set => SetField(ref _affectsLoginStateText, value);
    }

    public string AffectsRollbackText
    {
        get => _affectsRollbackText;
        set => SetField(ref _affectsRollbackText, value);
    }

    public string AutoCleanText
    {
        get => _autoCleanText;
        set => SetField(ref _autoCleanText, value);
    }

    public string IconGlyph
    {
        get => _iconGlyph;
        set => SetField(ref _iconGlyph, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public bool IsDeepClean
    {
        get => _isDeepClean;
        set => SetField(ref _isDeepClean, value);
    }

    public bool IsAllowed
    {
        get => _isAllowed;
        set => SetField(ref _isAllowed, value);
    }

    public bool IsDetailsExpanded
    {
        get => _isDetailsExpanded;
        set => SetField(ref _isDetailsExpanded, value);
    }

    /// <summary>
    /// Kept separately from EstimatedSizeBytes; setting one never updates the other, so callers
    /// must set both.
    /// </summary>
    public string EstimatedSizeText
    {
        get => _estimatedSizeText;
        set => SetField(ref _estimatedSizeText, value);
    }

    public string FileCountText
    {
        get => _fileCountText;
        set => SetField(ref _fileCountText, value);
    }

    public long EstimatedSizeBytes
    {
        get => _estimatedSizeBytes;
        set => SetField(ref _estimatedSizeBytes, value);
    }

    /// <summary>
    /// The numeric count is likewise independent of FileCountText.
    /// </summary>
    public int FileCount
    {
        get => _fileCount;
        set => SetField(ref _fileCount, value);
    }

    /// <summary>
    /// Set through SetField like the others, so rebinding by key also raises PropertyChanged.
    /// </summary>
    public string Key
    {
        get => _key;
        set => SetField(ref _key, value);
    }

    public ScanStatus ScanStatus
    {
        get => _scanStatus;
        set => SetField(ref _scanStatus, value);
    }

    public bool IsMeaningfulResult
    {
        get => _isMeaningfulResult;
        set => SetField(ref _isMeaningfulResult, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged only on a real change; the caller's member name becomes the event's
    /// property name.
    /// </summary>
    private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
