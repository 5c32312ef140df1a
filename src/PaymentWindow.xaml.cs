/*
 * Shows one payment order: the order number, a QR image rendered from the payment code, and
 * buttons to copy or open the checkout URL. If the QR image cannot be rendered, it falls back to
 * hint text. The dialog reports true only from the paid button, and closing it gives false.
 */
using System;
using System.IO;
using System.Windows;
using QRCoder;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CPanCleaner.Services;

namespace CPanCleaner;

public partial class PaymentWindow : Window
{
    private readonly string _payUrl;

    public PaymentWindow(VipPaymentResult payment)
    {
        InitializeComponent();
        _payUrl = payment.PayUrl;
        OrderText.Text = "订单号：" + payment.OrderNo;
        // Both link buttons are enabled only for a non-empty URL. PayUrl must not be null, because
        // Length is read directly.
        CopyPaymentButton.IsEnabled = OpenPaymentButton.IsEnabled = _payUrl.Length > 0;
        if (!TryRenderQrCode(payment.QrCode))
        {
            QrBox.Visibility = Visibility.Collapsed;
            QrTitle.Text = "暂时无法显示支付宝付款码";
            QrHint.Text = "可点击“浏览器打开”前往收银台。";
        }
    }

    /// <summary>
    /// Returns false without rendering when the code is null or whitespace, and also when
    /// generation throws.
    /// </summary>
    private bool TryRenderQrCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        try
        {
            using var generator = new QRCodeGenerator();
            // Uses error-correction level Q and six pixels per QR module when producing the PNG
            // bytes.
            using var data = generator.CreateQrCode(code, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(data);
            var bytes = qrCode.GetGraphic(6);
            using var stream = new MemoryStream(bytes);
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed when
            // the method exits. Freeze then makes the bitmap immutable.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            QrImage.Source = bitmap;
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message.
            new LogService().Warn("生成支付宝二维码失败: " + ex.GetType().Name);
            return false;
        }
    }

    private void CopyLinkButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText(_payUrl);
            PaymentStatus.Text = "已复制收银台链接。";
        }
        catch (ExternalException)
        {
            PaymentStatus.Text = "暂时无法复制，请稍后重试。";
        }
    }

    private void OpenExternalButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_payUrl))
        {
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the URL with the default handler instead of
            // treating it as an executable.
            Process.Start(new ProcessStartInfo(_payUrl) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            PaymentStatus.Text = "无法打开浏览器，请复制链接后手动打开。";
        }
    }

    private void PaidButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
        DialogResult = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
