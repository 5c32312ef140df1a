/*
 * Disk space and status display values; the status texts start at ready and waiting defaults.
 */
namespace CPanCleaner.Models;

public sealed class DiskStatusInfo
{
    public long TotalBytes { get; set; }

    public long UsedBytes { get; set; }

    public long FreeBytes { get; set; }

    /// <summary>
    /// Stored as given and not derived from the byte counts.
    /// </summary>
    public double UsageRate { get; set; }

    /// <summary>
    /// Free space as a percentage from 0 to 100; a zero total returns 0 instead of dividing by
    /// zero.
    /// </summary>
    public double FreeRate => TotalBytes == 0 ? 0 : FreeBytes * 100d / TotalBytes;

    public string HealthStatus { get; set; } = "良好";

    public string TemperatureText { get; set; } = "未检测";

    public string CurrentState { get; set; } = "已就绪";

    public string CurrentStateDetail { get; set; } = "等待扫描";
}
