using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CPanCleaner.Models;
using CPanCleaner.Services;

namespace CPanCleaner.Views;

public partial class CleanHistoryView : UserControl
{
    /// <summary>
    /// Calls only InitializeComponent, so the page's behaviour comes from its XAML and bound view
    /// model.
    /// </summary>
    public CleanHistoryView()
    {
        InitializeComponent();
    }
}
