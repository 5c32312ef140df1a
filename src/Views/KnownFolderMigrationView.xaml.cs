/*
 * Code-behind for a view that moves a Windows personal folder under a chosen parent directory,
 * restores it to its default location, or opens its Windows properties page. Changes of selection
 * or visibility call RefreshPaths, which reads the current and default paths from
 * KnownFolderMigrationService and enables the buttons to match. Move and Restore both go through
 * RunAsync, which prepares the move, checks the optional access gate for moves only, asks for
 * confirmation, and then awaits the redirect while the owner window is kept from closing. The
 * shared _busy flag blocks overlapping actions, and each finally block clears it, re-enables the
 * controls and refreshes the paths.
 */
using CPanCleaner.Services;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace CPanCleaner.Views;

public partial class KnownFolderMigrationView : UserControl
{
    private readonly LogService _log = new();
    /// <summary>
    /// True while an operation runs: it blocks new clicks, skips the refresh on visibility changes,
    /// and makes PreventClose cancel the window closing.
    /// </summary>
    private bool _busy;

    public KnownFolderMigrationView()
    {
        InitializeComponent();
        FolderPicker.ItemsSource = KnownFolderMigrationService.Folders;
        // Selecting the first folder raises SelectionChanged, which fills the path boxes right
        // away.
        FolderPicker.SelectedIndex = 0;
    }

    /// <summary>
    /// Optional access check; when it is set and returns false, the move or the properties call
    /// stops before anything is changed.
    /// </summary>
    internal Func<Task<bool>>? RequireVipRequest { get; set; }

    private void View_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The null checks cover events raised before the named XAML controls are assigned.
        if (IsVisible && !_busy && FolderPicker is not null) RefreshPaths();
    }

    private void FolderPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Status is not null) Status.Text = string.Empty;
        RefreshPaths();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshPaths();

    private void RefreshPaths()
    {
        if (FolderPicker.SelectedItem is not PersonalFolder folder || SourceBox is null) return;
        string source = KnownFolderMigrationService.GetCurrentPath(folder.Key);
        string defaultPath = KnownFolderMigrationService.GetDefaultPath(folder);
        // An empty path from the service is shown as explanatory text instead of a blank box.
        SourceBox.Text = source.Length == 0 ? "Windows 未提供当前位置" : source;
        DefaultBox.Text = defaultPath.Length == 0 ? "Windows 未提供默认位置" : defaultPath;
        MoveButton.IsEnabled = source.Length > 0;
        PropertiesButton.IsEnabled = source.Length > 0;
        // Restore is enabled only when both paths are known and they differ ignoring case, e.g.
        // D:\Docs against C:\Users\A\Documents enables it.
        RestoreButton.IsEnabled = MoveButton.IsEnabled && defaultPath.Length > 0
            && !string.Equals(source, defaultPath, StringComparison.OrdinalIgnoreCase);
    }

    private async void Move_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || FolderPicker.SelectedItem is not PersonalFolder folder) return;
        // The dialog picks a parent directory; Windows places a subfolder named after folder.Key
        // under it.
        OpenFolderDialog dialog = new() { Title = "选择目标父目录，Windows 将使用其下的 " + folder.Key + " 文件夹" };
        Window? dialogOwner = Window.GetWindow(this);
        // Without an owner window the dialog is never shown.
        if (dialogOwner is not null && dialog.ShowDialog(dialogOwner) == true)
            await RunAsync(dialogOwner, folder, dialog.FolderName);
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy && FolderPicker.SelectedItem is PersonalFolder folder)
        {
            Window? ownerWindow = Window.GetWindow(this);
            // A null destination parent is what Prepare receives for the restore action.
            if (ownerWindow is not null) await RunAsync(ownerWindow, folder, null);
        }
    }

    private async void Properties_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || FolderPicker.SelectedItem is not PersonalFolder folder || Window.GetWindow(this) is not { } window) return;
        string source = SourceBox.Text;
        try
        {
            _busy = true;
            Controls.IsEnabled = false;
            // Returning here still runs finally, so the busy state and controls are reset.
            if (RequireVipRequest is not null && !await RequireVipRequest()) return;
            KnownFolderMigrationService.OpenLocationProperties(folder, source, new WindowInteropHelper(window).Handle);
            Status.Text = "已调用 Windows 文件夹属性。可在“位置”页查看、移动或还原目录，调整后点击“刷新位置”。";
        }
        catch (Exception ex)
        {
            _log.Warn($"个人文件夹搬家操作失败: {ex}");
            Status.Text = UserFacingMessage.FromException(ex, "暂时无法处理此文件夹，详细信息已记录到诊断日志。");
        }
        finally { _busy = false; Controls.IsEnabled = true; RefreshPaths(); }
    }

    private async Task RunAsync(Window window, PersonalFolder folder, string? destinationParent)
    {
        try
        {
            _busy = true;
            // If Prepare throws, the catch block turns the exception into a status message.
            PersonalFolderMove move = KnownFolderMigrationService.Prepare(folder, destinationParent);
            Controls.IsEnabled = false;
            // The access check applies only to moves; restoring to the default always proceeds to
            // confirmation.
            if (!move.Restore && RequireVipRequest is not null && !await RequireVipRequest()) return;
            string action = move.Restore ? "恢复默认位置" : "搬迁";
            // The default button is No, so any answer other than Yes cancels the operation.
            if (MessageBox.Show(window,
                    $"当前：{move.Source}\n目标：{move.Target}\n\nWindows 将复制文件、移除已复制的源内容，并更新“{folder.Name}”的位置。"
                    + $"请先关闭正在使用这些文件的应用。继续{action}？", folder.Name + " · " + action,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            BusyBar.Visibility = Visibility.Visible;
            Status.Text = "正在由 Windows 迁移文件，请保持两个磁盘连接。";
            // The window is blocked from closing only while the redirect runs; finally removes the
            // handler on every exit path.
            window.Closing += PreventClose;
            Status.Text = await KnownFolderMigrationService.RedirectAsync(move, new WindowInteropHelper(window).Handle);
        }
        catch (Exception ex)
        {
            _log.Warn($"个人文件夹搬家操作失败: {ex}");
            Status.Text = UserFacingMessage.FromException(ex, "暂时无法处理此文件夹，详细信息已记录到诊断日志。");
        }
        finally
        {
            window.Closing -= PreventClose;
            _busy = false; Controls.IsEnabled = true; BusyBar.Visibility = Visibility.Collapsed;
            RefreshPaths();
        }
    }

    /// <summary>
    /// Cancels window closing while an operation is busy.
    /// </summary>
    private void PreventClose(object sender, CancelEventArgs e) { if (_busy) e.Cancel = true; }
}
