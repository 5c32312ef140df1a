using System.Windows.Controls;
using CPanCleaner.Models;

namespace CPanCleaner.Views;

public partial class SystemCleanView : UserControl
{
    /// <summary>
    /// Calls only InitializeComponent; the page is driven by its XAML and bound view model.
    /// </summary>
    public SystemCleanView()
    {
        InitializeComponent();
    }
}
