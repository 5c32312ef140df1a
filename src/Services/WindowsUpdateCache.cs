using System.ServiceProcess;

namespace CPanCleaner.Services;

/// <summary>
/// The Windows Update download cache. Its files may be cleaned only while the Windows Update
/// service (wuauserv) is not running.
/// </summary>
public static class WindowsUpdateCache
{
    public static string DownloadPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "Download");

    /// <summary>
    /// True while the service runs or is changing state; also true when its state cannot be read,
    /// so the cache is left alone whenever in doubt.
    /// </summary>
    public static bool IsServiceRunning()
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        try
        {
            using var service = new ServiceController("wuauserv");
            return service.Status != ServiceControllerStatus.Stopped;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }
}
