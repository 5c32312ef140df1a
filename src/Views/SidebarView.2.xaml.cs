using System.Windows.Controls;

namespace CPanCleaner.Views;

public partial class SidebarView : UserControl
{
    /// <summary>
    /// Calls only InitializeComponent; the page is driven by its XAML and bound view model.
    /// </summary>
    public SidebarView()
    {
        InitializeComponent();
    }
}
