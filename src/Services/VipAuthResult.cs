namespace CPanCleaner.Services;

/// <summary>
/// The member server's answer to one call: whether it was accepted and the message to show.
/// </summary>
public sealed record VipAuthResult(bool Success, string Message)
{
    public static VipAuthResult Fail(string message) => new(false, message);
}

/// <summary>
/// A created or checked payment order. QrCode is the text PaymentWindow draws as the QR code;
/// Paid is true only when the server reports the order as paid.
/// </summary>
public sealed record VipPaymentResult(bool Success, string Message, string OrderNo, string PayUrl, string QrCode, bool Paid);
