/*
 * Gives each test its own uniquely named folder, plus a helper that writes zero-filled files with
 * a chosen modification time.
 */
namespace CPanCleaner.Tests;

/// <summary>
/// A fresh folder under the system temp directory, deleted with everything in it on dispose.
/// </summary>
internal sealed class TempDirectory : IDisposable
{
    public TempDirectory()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cpan-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string File(string relativePath, int sizeBytes = 16, DateTime? lastWrite = null)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllBytes(full, new byte[sizeBytes]);
        // Without a date, the file is backdated ten days.
        System.IO.File.SetLastWriteTime(full, lastWrite ?? DateTime.Now.AddDays(-10));
        return full;
    }

    public void Dispose()
    {
        // IO and access errors during deletion are swallowed, so a leftover file does not fail the
        // test.
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
