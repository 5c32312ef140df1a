/*
 * Chooses the text shown to users for a service message or exception, using the caller's fallback
 * whenever the raw text looks technical.
 */
using System.IO;
using System.Net.Http;

namespace CPanCleaner.Services;

/// <summary>
/// 将内部异常转换为用户可理解的中文提示。
/// 服务已返回中文提示时保持原样；异常文本始终视为技术细节，不直接展示。
/// </summary>
internal static class UserFacingMessage
{
    /// <summary>
    /// Kept only when non-blank, containing a character in U+3400 to U+9FFF and mentioning neither
    /// "Exception" nor "Traceback".
    /// </summary>
    internal static string FromText(string? message, string fallback)
    {
        if (string.IsNullOrWhiteSpace(message) ||
            !message.Any(c => c is >= '\u3400' and <= '\u9fff') ||
            message.Contains("Exception", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Traceback", StringComparison.OrdinalIgnoreCase))
        {
            return fallback;
        }

        return message;
    }

    /// <summary>
    /// Network errors and cancellations get fixed text; unmatched exception types always get
    /// fallback.
    /// </summary>
    internal static string FromException(Exception ex, string fallback) =>
        ex switch
        {
            UnauthorizedAccessException => FromText(ex.Message,
                "Windows 限制了访问权限，请检查文件权限后重试。"),
            HttpRequestException or OperationCanceledException => "暂时无法连接服务，请检查网络后重试。",
            IOException => FromText(ex.Message, fallback),
            _ => fallback
        };
}
