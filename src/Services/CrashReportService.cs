using System.Text;

namespace CPanCleaner.Services;

/// <summary>
/// Writes crash logs under %LOCALAPPDATA%\CPanCleaner\crash, the folder the settings page opens.
/// </summary>
public static class CrashReportService
{
    public static string LogDirectory { get; internal set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CPanCleaner", "crash");

    /// <summary>
    /// Returns the path of the log written for this exception.
    /// </summary>
    public static string Write(Exception exception, string source)
    {
        Directory.CreateDirectory(LogDirectory);
        var path = Path.Combine(LogDirectory, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");
        var text = new StringBuilder()
            .AppendLine($"时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
            .AppendLine($"来源: {source}")
            .AppendLine($"系统: {Environment.OSVersion}")
            .AppendLine($"运行时: {Environment.Version}")
            .AppendLine()
            .AppendLine(exception.ToString())
            .ToString();
        File.WriteAllText(path, text, Encoding.UTF8);
        return path;
    }
}
