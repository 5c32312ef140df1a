/*
 * Contract for cleaning a chosen set of items asynchronously, reporting progress and accepting
 * cancellation.
 */
using CPanCleaner.Models;

namespace CPanCleaner.Services.Cleaning;

public interface ICleanerService
{
    Task<CleanExecuteResult> CleanAsync(
        IEnumerable<CleanFileItem> selectedItems,
        CleanExecuteContext context,
        IProgress<CleanProgressInfo> progress,
        CancellationToken cancellationToken);
}
