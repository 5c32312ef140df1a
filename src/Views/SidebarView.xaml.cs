/*
 * Code-behind for the sidebar view; only loads its XAML layout.
 */
using System.Windows.Controls;
using System.Windows;

namespace CPanCleaner.Views;

public partial class SidebarView : UserControl
{
    public SidebarView()
    {
        InitializeComponent();
    }
}
