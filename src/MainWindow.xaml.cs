/*
 * Builds the main view model with one log service shared by the scanner and cleaner services. It
 * then hands the view model and each page view model callbacks that open dialogs owned by this
 * window, so the view models ask for confirmation or gating without showing any UI themselves.
 * When the window loads, a launch check can close it; otherwise the view model is initialized and
 * a rescan is started. The confirmation helpers return true only when the user accepts, while the
 * VIP prompt always returns false and may switch navigation to the VIP page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.ViewModels;

namespace CPanCleaner;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow()
    {
        InitializeComponent();
        // A single LogService instance goes to the view model, the scanner and the cleaner, so all
        // three write through the same logger object.
        var logService = new LogService();
        _viewModel = new MainViewModel(
            logService,
            new DiskScannerService(logService),
            new CleanerService(logService),
            new CleanProfileService()
        );
        // All callbacks are assigned in the constructor, before Loaded fires, so they are already
        // set when the initial rescan runs.
        _viewModel.ConfirmDeepCleanRequest = ConfirmDeepClean;
        _viewModel.ConfirmPrivacyCleanRequest = ConfirmPrivacyClean;
        _viewModel.ConfirmLargeFileCleanRequest = ConfirmLargeFileClean;
        _viewModel.ConfirmAppRunningRequest = ConfirmAppRunning;
        _viewModel.RequestVipUpgrade = RequestVipUpgrade;
        _viewModel.ShowPaymentRequest = ShowPaymentWindow;
        _viewModel.ShowFollowUnlockRequest = ShowFollowUnlockWindow;
        // The basic system and privacy cleans are gated by the follow-unlock check. The
        // large-file, duplicate, migration, deep-action, chat and downloads pages are gated by
        // EnsureVipForPaidAction instead.
        _viewModel.SystemCleanPageViewModel.RequireFollowUnlockRequest = _viewModel.EnsureFollowUnlockedForBasicClean;
        _viewModel.SystemCleanPageViewModel.ConfirmCleanRequest = ConfirmCleanFileItems;
        _viewModel.PrivacyCleanPageViewModel.RequireFollowUnlockRequest = _viewModel.EnsureFollowUnlockedForBasicClean;
        _viewModel.PrivacyCleanPageViewModel.ConfirmCleanRequest = ConfirmCleanFileItems;
        _viewModel.PrivacyCleanPageViewModel.ConfirmAppRunningRequest = ConfirmAppRunning;
        _viewModel.LargeFilePageViewModel.ConfirmCleanRequest = ConfirmCleanFileItems;
        _viewModel.LargeFilePageViewModel.RequireVipRequest = _viewModel.EnsureVipForPaidAction;
        _viewModel.DuplicateFilePageViewModel.ConfirmCleanRequest = ConfirmCleanFileItems;
        _viewModel.DuplicateFilePageViewModel.RequireVipRequest = _viewModel.EnsureVipForPaidAction;
        _viewModel.AppDataMigrationViewModel.RequireVipRequest = _viewModel.EnsureVipForPaidAction;
        // PersonalFolderMigrationView is an element declared in this window's markup, so its VIP
        // gate is set on the control itself rather than through a view model.
        PersonalFolderMigrationView.RequireVipRequest = _viewModel.EnsureVipForPaidAction;
        // OK maps to true; Cancel, or closing the box, maps to false.
        _viewModel.AppDataMigrationViewModel.ConfirmActionRequest = message => MessageBox.Show(
            this,
            message,
            "软件目录搬迁确认",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning
        ) == MessageBoxResult.OK;
        _viewModel.DeepCleanActionsViewModel.ConfirmActionRequest = ConfirmDeepCleanAction;
        _viewModel.DeepCleanActionsViewModel.RequireVipRequest = _viewModel.EnsureVipForPaidAction;
        _viewModel.ChatCleanPageViewModel.ConfirmCleanRequest = ConfirmCleanFileItems;
        _viewModel.ChatCleanPageViewModel.ConfirmAppRunningRequest = ConfirmAppRunning;
        _viewModel.ChatCleanPageViewModel.RequireVipRequest = _viewModel.EnsureVipForPaidAction;
        _viewModel.DownloadsPageViewModel.ConfirmCleanRequest = ConfirmCleanFileItems;
        _viewModel.DownloadsPageViewModel.RequireVipRequest = _viewModel.EnsureVipForPaidAction;
        // DataContext is set only after the wiring is done, so bindings see a view model whose
        // callbacks are already in place.
        DataContext = _viewModel;
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Initialization is awaited before the rescan starts, so the scan runs against an initialized
    /// view model.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var launchGate = new LaunchGateService().Check();
            // If the gate denies the launch, the window closes and the return skips both
            // initialization and the scan.
            if (!launchGate.IsAllowed)
            {
                Close();
                return;
            }
        }
        catch
        {
            // 本地启动门禁失败不应阻止清理工具启动。
        }

        await _viewModel.InitializeAsync();
        // A null command parameter is passed because the rescan is started without any argument.
        await _viewModel.RescanCommand.ExecuteAsync(null);
    }

    private bool ConfirmDeepClean(IReadOnlyList<CleanItem> highRiskItems)
    {
        // ShowDialog returns a nullable bool, so comparing it with true treats both false and null
        // as a refusal.
        return new DeepCleanConfirmWindow(highRiskItems) { Owner = this }.ShowDialog() == true;
    }

    private bool ConfirmPrivacyClean(IReadOnlyList<CleanItem> privacyItems)
    {
        return MessageBox.Show(
            this,
            "清理后可能需要重新登录网站，或删除本机聊天文件记录。请确认已备份重要内容，并了解相关风险。",
            "隐私清理确认",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning
        ) == MessageBoxResult.OK;
    }

    private bool ConfirmLargeFileClean(IReadOnlyList<LargeFileItem> items)
    {
        return MessageBox.Show(
            this,
            "将处理所选用户文件或下载目录文件。删除或转移前，请再次确认这些文件不再需要。",
            "大文件处理确认",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning
        ) == MessageBoxResult.OK;
    }

    private bool ConfirmAppRunning(string appDisplayName)
    {
        // The application's display name appears in both the message text and the dialog title.
        var message = appDisplayName + " 似乎仍在运行。继续清理前建议先关闭软件，否则可能导致部分文件无法处理。";
        return MessageBox.Show(
            this,
            message,
            appDisplayName + " 运行提醒",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning
        ) == MessageBoxResult.OK;
    }

    private bool ConfirmCleanFileItems(IReadOnlyList<CleanFileItem> items)
    {
        // An empty list proceeds with no dialog at all, so an empty selection is never blocked by
        // a prompt.
        if (items.Count == 0)
        {
            return true;
        }

        return new CleanConfirmWindow(items) { Owner = this }.ShowDialog() == true;
    }

    private bool ConfirmDeepCleanAction(Models.DeepCleanActionItem action)
    {
        // Builds a multi-line prompt from the action's title, description, risk level and command
        // preview, with blank lines separating them.
        var message = $"{action.Title}\n\n{action.Description}\n\n风险等级：{action.RiskLevel}\n动作：{action.CommandPreview}\n\n是否继续？";
        return MessageBox.Show(this, message, "深度动作确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
    }

    /// <summary>
    /// Returns false whatever the user picks, so the paid action that asked is never carried out
    /// here. Choosing Yes only moves navigation to the VIP page.
    /// </summary>
    private bool RequestVipUpgrade()
    {
        if (MessageBox.Show(
            this,
            "该功能为 VIP 专享。你可以先免费扫描查看可释放空间。开通后即可继续，季卡 ¥9.9，终身卡 ¥19.9。\n\n是否前往开通？",
            "开通VIP",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            NavigateToVip();
        }

        return false;
    }

    private bool ShowFollowUnlockWindow()
    {
        // The dialog receives UnlockBasicCleanAsync as a delegate and calls back into the view
        // model to perform the unlock.
        var dialog = new FollowUnlockWindow(_viewModel.UnlockBasicCleanAsync) { Owner = this };
        var result = dialog.ShowDialog() == true;
        // OpenVipPage is checked after the dialog closes, so navigation to the VIP page can happen
        // even when the result is false.
        if (dialog.OpenVipPage)
        {
            NavigateToVip();
        }

        return result;
    }

    private void NavigateToVip()
    {
        // Picks the first navigation item whose PageType is "Vip". If there is none, null is
        // assigned to SelectedNavigationItem.
        _viewModel.SelectedNavigationItem = _viewModel.MainNavigationItems.FirstOrDefault(item =>
            item.PageType == "Vip");
    }

    private bool ShowPaymentWindow(VipPaymentResult payment)
    {
        var dialog = new PaymentWindow(payment) { Owner = this };
        // This is true only when PaidButton_Click sets DialogResult in PaymentWindow; closing the
        // window any other way gives false.
        return dialog.ShowDialog() == true;
    }
}
