/*
 * Loads the duplicate-file view's markup layout and nothing more.
 */
namespace CPanCleaner.Views;

public partial class DuplicateFileView : System.Windows.Controls.UserControl
{
    public DuplicateFileView()
    {
        InitializeComponent();
    }
}
