using System.Windows.Controls;

namespace CPanCleaner.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Calls only InitializeComponent; the page is driven by its XAML and bound view model.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
    }
}
