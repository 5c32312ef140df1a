/*
 * Builds a small tree of three large files, points XDG_DATA_HOME at a private folder, then drives
 * one SpaceAnalysisViewModel through a scan, its type, size and location filters, excluding a
 * folder, a rescan and clearing the exclusions. Each filter is a property setter whose effect is
 * read straight back from FilteredTopFiles and FilteredTopDirectories. Fresh view models built on
 * the same log show that exclusions persist in the redirected data folder.
 */
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.ViewModels;

namespace CPanCleaner.Tests;

/// <summary>
/// The space analysis page keeps its exclusions under the local app data folder, which .NET takes
/// from XDG_DATA_HOME on Linux; that variable is shared, so this runs in the unparallelised set.
/// </summary>
[Collection(nameof(ScanningSharedStateTests))]
public class SpaceAnalysisPageTests
{
    /// <summary>
    /// Sizes here are binary megabytes, so 600 * Mb is 629,145,600 bytes.
    /// </summary>
    private const long Mb = 1024 * 1024;

    [Fact]
    public async Task SpaceAnalysisPageScansFiltersAndExcludesAPath()
    {
        using var temp = new TempDirectory();
        var root = Path.Combine(temp.Path, "root");
        Sparse(Path.Combine(root, "big", "movie.mp4"), 600 * Mb);
        Sparse(Path.Combine(root, "big", "disk.iso"), 60 * Mb);
        Sparse(Path.Combine(root, "skip", "backup.zip"), 200 * Mb);
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Exclusions are written under this folder; finally restores the old value, and a null
        // previous value removes the variable again.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(temp.Path, "data")).FullName);
        try
        {
            var log = new LogService(Path.Combine(temp.Path, "logs"));
            var page = new SpaceAnalysisViewModel(log) { RootPath = root, SelectedMinimumFileSize = "50 MB" };
            // Casting to RelayCommand gives an awaitable ExecuteAsync, so the totals are read only
            // after the scan finishes.
            await ((RelayCommand)page.ScanCommand).ExecuteAsync(null);

            // 600 + 60 + 200 = 860 MB in three files, spread over the two folders big and skip;
            // the 50 MB floor drops none of them.
            Assert.Equal((860 * Mb, 3, 2), (page.TotalSizeBytes, page.TotalFileCount, page.TotalDirectoryCount));
            Assert.Equal(["movie.mp4", "backup.zip", "disk.iso"], page.FilteredTopFiles.Select(f => f.Name));
            page.SelectedFileType = "镜像";
            Assert.Equal("disk.iso", Assert.Single(page.FilteredTopFiles).Name);
            page.SelectedFileType = "全部";
            page.SelectedMinimumFileSize = "500 MB";
            Assert.Equal("movie.mp4", Assert.Single(page.FilteredTopFiles).Name);
            // The 500 MB floor keeps big (660 MB) and drops skip (200 MB).
            Assert.Equal("big", Assert.Single(page.FilteredTopDirectories).Name);
            // A temp folder on Linux is under no Users folder.
            page.SelectedLocationFilter = "用户目录";
            Assert.Empty(page.FilteredTopFiles);

            page.ExcludePathCommand.Execute(page.TopDirectories.Single(d => d.Name == "skip"));
            await ((RelayCommand)page.ScanCommand).ExecuteAsync(null);
            // With skip excluded only big is scanned: 600 + 60 = 660 MB in one folder.
            Assert.Equal((660 * Mb, 1), (page.TotalSizeBytes, page.TotalDirectoryCount));
            Assert.Equal([Path.Combine(root, "skip")], new SpaceAnalysisViewModel(log).ExcludedPaths);

            page.ClearExclusionsCommand.Execute(null);
            Assert.Empty(new SpaceAnalysisViewModel(log).ExcludedPaths);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }

    /// <summary>
    /// SetLength gives each file its full reported length without writing any data, so hundreds of
    /// megabytes cost little time.
    /// </summary>
    private static void Sparse(string path, long length)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        stream.SetLength(length);
    }
}
