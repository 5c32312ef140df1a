using CPanCleaner.Models;
using CPanCleaner.Services;

namespace CPanCleaner.ViewModels
{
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
        private readonly System.Windows.Input.ICommand _scanCommand;
        private readonly System.Windows.Input.ICommand _cleanCommand;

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
            System.Windows.Input.ICommand scanCommand,
            System.Windows.Input.ICommand cleanCommand)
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
        /// Every read calls the provider, so the groups always reflect the source's current state
        /// rather than a snapshot taken at construction.
        /// </summary>
        public IEnumerable<CleanFileGroup> Groups => _groupsProvider();

        public override System.Windows.Input.ICommand ScanCommand => _scanCommand;

        public override System.Windows.Input.ICommand CleanCommand => _cleanCommand;

        public override long TotalFoundSize => _totalSizeProvider();

        public override long SelectedSize => _selectedSizeProvider();

        public override int FoundItemCount => _foundCountProvider();

        public override int SelectedItemCount => _selectedCountProvider();

        /// <summary>
        /// An item only counts as cleanable when it is selected, finished scanning and has a
        /// positive size; a selected zero-byte item does not enable cleaning.
        /// </summary>
        protected override bool HasCleanableResults => _groupsProvider()
            .Any(group => group.Items.Any(item => item.IsSelected && item.ScanStatus == ScanStatus.Completed && item.SizeBytes > 0));

        protected override bool HasMeaningfulResults => _groupsProvider()
            .Any(group => group.Items.Any());

        protected override string PageDisplayName => _displayName;

        protected override string ScanVerb => _scanVerb;

        /// <summary>
        /// Any source property change re-raises Groups, since this page has no way to tell which
        /// source changes alter the provider's output.
        /// </summary>
        protected override void OnSourcePropertyChanged(string propertyName)
        {
            base.OnSourcePropertyChanged(propertyName);
            OnPropertyChanged(nameof(Groups));
        }
    }
}
