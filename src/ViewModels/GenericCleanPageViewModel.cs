/*
 * Adapts caller-supplied data to the shared clean-page base so one class can serve several pages.
 * The constructor captures the page's key, display name, scan verb, commands and a set of
 * delegates. Every data property calls its delegate on each read instead of caching a value, so
 * values always reflect the source's current state. When the base reports a change on the source
 * view model, Groups is re-announced so that bound lists query the provider again.
 */
using CPanCleaner.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace CPanCleaner.ViewModels;

public sealed class GenericCleanPageViewModel : BaseCleanPageViewModel
{
    private readonly string _pageKey;
    private readonly string _displayName;
    private readonly string _scanVerb;
    private readonly Func<IEnumerable<CleanFileGroup>> _groupsProvider;
    private readonly Func<long> _totalSizeProvider;
    private readonly Func<int> _foundCountProvider;
    private readonly Func<int> _selectedCountProvider;
    private readonly Func<long> _selectedSizeProvider;
    private readonly ICommand _scanCommand;
    private readonly ICommand _cleanCommand;

    public GenericCleanPageViewModel(
        MainViewModel source,
        string pageKey,
        string displayName,
        string scanVerb,
        Func<IEnumerable<CleanFileGroup>> groupsProvider,
        Func<long> totalSizeProvider,
        Func<int> foundCountProvider,
        Func<int> selectedCountProvider,
        Func<long> selectedSizeProvider,
        ICommand scanCommand,
        ICommand cleanCommand)
        : base(source)
    {
        _pageKey = pageKey;
        _displayName = displayName;
        _scanVerb = scanVerb;
        _groupsProvider = groupsProvider;
        _totalSizeProvider = totalSizeProvider;
        _foundCountProvider = foundCountProvider;
        _selectedCountProvider = selectedCountProvider;
        _selectedSizeProvider = selectedSizeProvider;
        _scanCommand = scanCommand;
        _cleanCommand = cleanCommand;
    }

    public override string PageKey => _pageKey;

    /// <summary>
    /// The provider runs on every read, so a binding sees whatever sequence it returns at that
    /// moment.
    /// </summary>
    public IEnumerable<CleanFileGroup> Groups => _groupsProvider();

    public override ICommand ScanCommand => _scanCommand;

    public override ICommand CleanCommand => _cleanCommand;

    public override long TotalFoundSize => _totalSizeProvider();

    public override long SelectedSize => _selectedSizeProvider();

    public override int FoundItemCount => _foundCountProvider();

    public override int SelectedItemCount => _selectedCountProvider();

    /// <summary>
    /// A page has something to clean only if at least one item is selected, finished scanning and
    /// has a positive size. An item of 0 bytes, or one whose scan has not completed, does not count
    /// even when selected.
    /// </summary>
    protected override bool HasCleanableResults
        => _groupsProvider().Any(group => group.Items.Any(item =>
            item.IsSelected &&
            item.ScanStatus == ScanStatus.Completed &&
            item.SizeBytes > 0));

    protected override bool HasMeaningfulResults
        => _groupsProvider().Any(group => group.Items.Any());

    protected override string PageDisplayName => _displayName;

    protected override string ScanVerb => _scanVerb;

    protected override void OnSourcePropertyChanged(string propertyName)
    {
        // The base handling runs first. After that, Groups is raised for every source property
        // name, because the provider's result may depend on any of them.
        base.OnSourcePropertyChanged(propertyName);
        OnPropertyChanged(nameof(Groups));
    }
}
