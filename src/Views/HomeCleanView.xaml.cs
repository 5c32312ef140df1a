/*
 * Loads the home-clean view's markup layout; it adds no further logic.
 */
namespace CPanCleaner.Views;

public partial class HomeCleanView : System.Windows.Controls.UserControl
{
    public HomeCleanView()
    {
        InitializeComponent();
    }
}
