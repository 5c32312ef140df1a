namespace CPanCleaner.Services;

/// <summary>
/// The local launch gate: only one instance of the program may run per user session. The first
/// instance holds a named mutex for the life of its process; any later check is refused while it
/// is held.
/// </summary>
public sealed class LaunchGateService
{
    private const string MutexName = @"Local\CPanCleaner.SingleInstance";
    private static readonly object Sync = new();
    /// <summary>
    /// Kept in a static field so the handle is neither collected nor released while the process runs.
    /// </summary>
    private static Mutex? _instanceMutex;

    public LaunchGateResult Check()
    {
        lock (Sync)
        {
            if (_instanceMutex is not null)
            {
                return new LaunchGateResult(false);
            }

            var mutex = new Mutex(true, MutexName, out var createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return new LaunchGateResult(false);
            }

            _instanceMutex = mutex;
            return new LaunchGateResult(true);
        }
    }
}

public sealed record LaunchGateResult(bool IsAllowed);
