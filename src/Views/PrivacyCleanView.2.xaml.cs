using System.Windows;
using System.Windows.Controls;
using CPanCleaner.Models;
using CPanCleaner.ViewModels;

namespace CPanCleaner.Views;

public partial class PrivacyCleanView : UserControl
{
    /// <summary>
    /// Calls only InitializeComponent; the page is driven by its XAML and bound view model.
    /// </summary>
    public PrivacyCleanView()
    {
        InitializeComponent();
    }
}
