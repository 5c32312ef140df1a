/*
 * Contract for an asynchronous scan that reports progress and accepts cancellation.
 */
using CPanCleaner.Models;

namespace CPanCleaner.Services.Scanning;

public interface ICleanScanService
{
    Task<CleanScanResult> ScanAsync(
        CleanScanContext context,
        IProgress<ScanProgressInfo> progress,
        CancellationToken cancellationToken);
}
