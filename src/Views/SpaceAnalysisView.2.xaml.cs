using System.Windows;
using System.Windows.Controls;
namespace CPanCleaner.Views;

public partial class SpaceAnalysisView : UserControl
{
    /// <summary>
    /// Calls only InitializeComponent; the page is driven by its XAML and bound view model.
    /// </summary>
    public SpaceAnalysisView()
    {
        InitializeComponent();
    }
}
