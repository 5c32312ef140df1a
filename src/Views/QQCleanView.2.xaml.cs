using System.Windows.Controls;
using CPanCleaner.ViewModels;

namespace CPanCleaner.Views;

public partial class QQCleanView : UserControl
{
    /// <summary>
    /// Calls only InitializeComponent; the page is driven by its XAML and bound view model.
    /// </summary>
    public QQCleanView()
    {
        InitializeComponent();
    }
}
