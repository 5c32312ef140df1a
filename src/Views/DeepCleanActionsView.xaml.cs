/*
 * Loads the deep-clean actions view's markup layout and nothing more.
 */
namespace CPanCleaner.Views;

public partial class DeepCleanActionsView : System.Windows.Controls.UserControl
{
    public DeepCleanActionsView()
    {
        InitializeComponent();
    }
}
