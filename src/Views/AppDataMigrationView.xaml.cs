/*
 * Folder pickers for a directory migration view model. The chosen source is passed to
 * SelectDirectory, and the chosen destination is written to DestinationFolder. Both handlers do
 * nothing unless the DataContext is that view model and it reports IsReady.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CPanCleaner.Views;

public partial class AppDataMigrationView : System.Windows.Controls.UserControl
{
    public AppDataMigrationView()
    {
        InitializeComponent();
    }

    private void ChooseSource_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.AppDataMigrationViewModel viewModel || !viewModel.IsReady)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "选择 C 盘上的应用缓存或独立数据子目录",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };
        // The dialog is owned by the containing window. Cancelling leaves the view model
        // unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            viewModel.SelectDirectory(dialog.FolderName);
        }
    }

    private void ChooseDestination_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.AppDataMigrationViewModel viewModel || !viewModel.IsReady)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "选择其他卷上的目标文件夹"
        };
        // The current destination is used as the starting folder only if it still exists;
        // otherwise the dialog's default location applies.
        if (Directory.Exists(viewModel.DestinationFolder))
        {
            dialog.InitialDirectory = viewModel.DestinationFolder;
        }

        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            viewModel.DestinationFolder = dialog.FolderName;
        }
    }
}
