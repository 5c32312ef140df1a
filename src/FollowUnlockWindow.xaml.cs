/*
 * Passcode dialog that runs an async verifier supplied by the caller, disables its inputs while it
 * waits and blocks closing until the check ends. A successful check closes it with a true result.
 * The other button closes it with false and sets OpenVipPage for the caller to act on.
 */
using CPanCleaner.Services;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace CPanCleaner
{
    public partial class FollowUnlockWindow : Window
    {
        private readonly Func<string, Task<VipAuthResult>> _verify;
        private bool _checking;

        public FollowUnlockWindow(Func<string, Task<VipAuthResult>> verify)
        {
            InitializeComponent();
            _verify = verify;
            Loaded += (_, _) => PasscodeInput.Focus();
        }

        public bool OpenVipPage { get; private set; }

        private async void Verify_Click(object? sender, RoutedEventArgs e)
        {
            var passcode = PasscodeInput.Password.Trim();
            // A blank or whitespace-only entry is rejected here and the verifier is never called.
            if (passcode.Length == 0)
            {
                StatusText.Text = "请输入公众号提供的口令。";
                return;
            }

            _checking = true;
            VerifyButton.IsEnabled = VipButton.IsEnabled = PasscodeInput.IsEnabled = false;
            StatusText.Text = "正在验证口令…";
            try
            {
                var result = await _verify(passcode);
                if (result.Success)
                {
                    PasscodeInput.Clear();
                    // The flag is cleared before DialogResult is set because that assignment
                    // closes the window through OnClosing, which would cancel the close while the
                    // flag is still set.
                    _checking = false;
                    DialogResult = true;
                    return;
                }

                StatusText.Text = result.Message;
            }
            catch (Exception)
            {
                // Any exception from the verifier, not only a network error, ends with this retry
                // message.
                StatusText.Text = "暂时无法验证口令，请检查网络后重试。";
            }
            finally
            {
                _checking = false;
                VerifyButton.IsEnabled = VipButton.IsEnabled = PasscodeInput.IsEnabled = true;
                // The finally block still runs after a successful close, so focus is restored only
                // while the window is still shown.
                if (IsVisible)
                {
                    PasscodeInput.Focus();
                    PasscodeInput.SelectAll();
                }
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = _checking;
            base.OnClosing(e);
        }

        private void Vip_Click(object? sender, RoutedEventArgs e)
        {
            OpenVipPage = true;
            DialogResult = false;
        }
    }
}
