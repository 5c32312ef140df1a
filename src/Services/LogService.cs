using System.Collections.ObjectModel;

namespace CPanCleaner.Services;

/// <summary>
/// The program's log: Entries is what the log page shows, and every entry is also appended to the
/// diagnostic log file under %LOCALAPPDATA%\CPanCleaner\logs. Entries are added on the thread that
/// created the service, so workers may log freely.
/// </summary>
public sealed class LogService
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly object _fileLock = new();

    public LogService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CPanCleaner", "logs"))
    {
    }

    internal LogService(string logDirectory)
    {
        LogFilePath = Path.Combine(logDirectory, $"diagnostic-{DateTime.Now:yyyyMMdd}.log");
    }

    public ObservableCollection<string> Entries { get; } = [];

    public string LogFilePath { get; }

    public void Info(string message) => Write("信息", message);

    public void Warn(string message) => Write("警告", message);

    public void Error(string message) => Write("错误", message);

    private void Write(string level, string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] [{level}] {message}";
        AppendToFile(line);
        if (_context is null || SynchronizationContext.Current == _context)
        {
            Entries.Add(line);
        }
        else
        {
            _context.Post(_ => Entries.Add(line), null);
        }
    }

    private void AppendToFile(string line)
    {
        try
        {
            lock (_fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd} {line}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
