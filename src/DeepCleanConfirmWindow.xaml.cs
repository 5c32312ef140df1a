/*
 * Confirmation dialog for deep-clean items that binds to itself and exposes the item list, an
 * acknowledgement flag with change notification, and two computed flags for the view. The caller
 * gets true from ShowDialog only through the confirm button.
 */
using CPanCleaner.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace CPanCleaner
{
    public partial class DeepCleanConfirmWindow : Window, INotifyPropertyChanged
    {
        private bool _isAcknowledged;

        public ObservableCollection<CleanItem> RiskItems { get; }

        public bool IsAcknowledged
        {
            get => _isAcknowledged;
            set
            {
                if (_isAcknowledged == value)
                {
                    return;
                }

                _isAcknowledged = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison on Key, so an item with any other spelling of
        /// the key does not set this flag.
        /// </summary>
        public bool ContainsWindowsOld => RiskItems.Any(item => item.Key == "OldWindows");

        /// <summary>
        /// Like ContainsWindowsOld, this is computed on read, and no notification is raised if the
        /// collection changes later.
        /// </summary>
        public bool HasNoRiskItems => RiskItems.Count == 0;

        public DeepCleanConfirmWindow(IEnumerable<CleanItem> riskItems)
        {
            InitializeComponent();
            RiskItems = new ObservableCollection<CleanItem>(riskItems);
            DataContext = this;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
