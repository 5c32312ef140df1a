/*
 * Modal dialog that lists the items chosen for cleaning, shows summary counts and total size, and
 * derives warning lines from the items' names, types, source apps and paths. The constructor
 * copies the items, builds the warnings from that copy and binds the window to itself. The caller
 * reads DialogResult, which only the confirm button sets to true. Acknowledgement is the only
 * property that raises change notifications, and the summary values are computed each time they
 * are read.
 */
using CPanCleaner.Models;
using CPanCleaner.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace CPanCleaner
{
    public partial class CleanConfirmWindow : Window, INotifyPropertyChanged
    {
        private bool _isAcknowledged;

        public CleanConfirmWindow(IEnumerable<CleanFileItem> riskItems)
        {
            InitializeComponent();
            // The items are copied into a new collection first, so BuildWarnings and the summary
            // properties all read the same list.
            RiskItems = new ObservableCollection<CleanFileItem>(riskItems);
            WarningMessages = new ObservableCollection<string>(BuildWarnings(RiskItems));
            DataContext = this;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<CleanFileItem> RiskItems { get; }

        public ObservableCollection<string> WarningMessages { get; }

        public bool IsAcknowledged
        {
            get => _isAcknowledged;
            set
            {
                if (_isAcknowledged == value)
                {
                    return;
                }

                _isAcknowledged = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Counts every item passed in, flagged or not, while RiskItemCount counts only the flagged
        /// subset. With five items of which two need confirmation, the texts read 5 and 2.
        /// </summary>
        public int SelectedItemCount => RiskItems.Count;

        public long SelectedSizeBytes => RiskItems.Sum(item => item.SizeBytes);

        /// <summary>
        /// An item counts as risky if any one of four conditions holds: it needs confirmation,
        /// relates to privacy, cannot be cleaned automatically, or is rated High.
        /// </summary>
        public int RiskItemCount => RiskItems.Count(item => item.NeedConfirm || item.IsPrivacyRelated || !item.CanAutoClean || item.RiskLevel == CleanRiskLevel.High);

        public string SelectedItemCountText => $"{SelectedItemCount} 项";

        public string SelectedSizeText => DiskScannerService.FormatSize(SelectedSizeBytes);

        public string RiskItemCountText => $"{RiskItemCount} 项";

        /// <summary>
        /// Each category check adds at most one line, so the result holds between one and five
        /// messages in a fixed order.
        /// </summary>
        private static IEnumerable<string> BuildWarnings(IEnumerable<CleanFileItem> items)
        {
            var messages = new List<string>();
            var list = items.ToList();

            // Matching is a case-insensitive substring test, so a name or type containing these
            // words anywhere triggers the message.
            if (list.Any(item => item.Name.Contains("Cookies", StringComparison.OrdinalIgnoreCase) ||
                                 item.Name.Contains("Sessions", StringComparison.OrdinalIgnoreCase) ||
                                 item.FileType.Contains("Cookies", StringComparison.OrdinalIgnoreCase) ||
                                 item.FileType.Contains("Sessions", StringComparison.OrdinalIgnoreCase)))
            {
                messages.Add("浏览器 Cookies / Sessions：清理后可能需要重新登录网站。");
            }

            if (list.Any(item => item.Name.Contains("History", StringComparison.OrdinalIgnoreCase) ||
                                 item.FileType.Contains("History", StringComparison.OrdinalIgnoreCase)))
            {
                messages.Add("浏览器 History：清理后浏览记录将被删除。");
            }

            // Source-app names are also matched by substring, so a name such as Timer also matches
            // the third pattern.
            if (list.Any(item => item.SourceApp.Contains("WeChat", StringComparison.OrdinalIgnoreCase) ||
                                 item.SourceApp.Contains("QQ", StringComparison.OrdinalIgnoreCase) ||
                                 item.SourceApp.Contains("TIM", StringComparison.OrdinalIgnoreCase)))
            {
                messages.Add("微信/QQ聊天文件：清理后可能无法在本机查看历史文件，请确认已备份。");
            }

            if (list.Any(item => item.FullPath.Contains("Windows.old", StringComparison.OrdinalIgnoreCase) ||
                                 item.Name.Contains("Windows.old", StringComparison.OrdinalIgnoreCase)))
            {
                messages.Add("Windows.old：删除后无法回退旧版 Windows。");
            }

            // The three user folders and each item path are normalized with the same helper before
            // the containment test, so both sides are compared in one form. Downloads is built as
            // a subfolder of the user profile.
            var desktop = FileSafetyHelper.NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            var documents = FileSafetyHelper.NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            var downloads = FileSafetyHelper.NormalizePath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            if (list.Any(item =>
            {
                var fullPath = FileSafetyHelper.NormalizePath(item.FullPath);
                return FileSafetyHelper.IsWithin(fullPath, desktop)
                    || FileSafetyHelper.IsWithin(fullPath, documents)
                    || FileSafetyHelper.IsWithin(fullPath, downloads);
            }))
            {
                messages.Add("用户文件：请确认文件不再需要。");
            }

            // Items that match no category still get a generic caution line, so the list shown is
            // never empty.
            if (messages.Count == 0)
            {
                messages.Add("这些项目存在一定风险或需要人工确认，请确认后再继续清理。");
            }

            return messages.Distinct();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Only this handler gives the caller a true result from ShowDialog.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
