using System.Windows;
using System.Windows.Controls;
using CPanCleaner.Models;
using CPanCleaner.Services;

namespace CPanCleaner.Views;

public partial class LargeFileView : UserControl
{
    /// <summary>
    /// Calls only InitializeComponent; the page is driven by its XAML and bound view model.
    /// </summary>
    public LargeFileView()
    {
        InitializeComponent();
    }
}
