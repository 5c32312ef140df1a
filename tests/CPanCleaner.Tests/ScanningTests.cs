/*
 * Runs each scan service directly on files made in a temp folder and checks what it finds, how it
 * groups items and which items it preselects. Context and Sparse are internal so the cleaning page
 * tests can build the same scan inputs. ScanningSharedStateTests points XDG variables and the
 * saved exclusion settings at temp folders, which the whole process sees. Its collection
 * definition turns off parallel runs for that collection, and each of its tests restores the old
 * value in a finally block.
 */
using System.Collections.ObjectModel;
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Services.Scanning;

namespace CPanCleaner.Tests;

/// <summary>
/// The scan jobs over temp folders. On Linux every full path has the root "/", so DriveLetter "/"
/// is the drive the scans compare against; the system and whole-drive scans find the temp tree
/// through Path.GetTempPath(), the "当前用户 Temp" folder.
/// </summary>
public class ScanningTests
{
    /// <summary>
    /// An empty progress sink for scans whose progress the test does not read.
    /// </summary>
    private static readonly IProgress<ScanProgressInfo> NoProgress = new Progress<ScanProgressInfo>();

    /// <summary>
    /// Only the module name differs between callers.
    /// </summary>
    internal static CleanScanContext Context(string module) => new() { ModuleName = module, DriveLetter = "/" };

    /// <summary>
    /// Makes an empty file and then sets its length, so a file of hundreds of megabytes is never
    /// written byte by byte.
    /// </summary>
    internal static string Sparse(TempDirectory temp, string relativePath, long size)
    {
        var path = temp.File(relativePath, 0);
        using (var stream = File.OpenWrite(path)) stream.SetLength(size);
        return path;
    }

    [Fact]
    public async Task SystemScanOffersOldUserTempFilesPreselected()
    {
        using var temp = new TempDirectory();
        // Made inside the temp folder, which the system scan reads through GetTempPath.
        var old = temp.File("old.tmp", 2048);

        var result = await new SystemCleanScanService(new LogService(temp.Path)).ScanAsync(Context("SystemClean"), NoProgress, default);

        Assert.True(result.Success);
        // Exactly one item in the user temp group is the file made above.
        var item = Assert.Single(result.Groups.Single(g => g.GroupName == "当前用户 Temp").Items, i => i.FullPath == old);
        Assert.Equal(2048, item.SizeBytes);
        // The item keeps the file's full 2048 bytes and is preselected.
        Assert.True(item.IsSelected);
        // The recycle bin cannot be queried here, so it stays as a group for Windows to assess.
        Assert.Equal("需系统评估", result.Groups.Single(g => g.GroupName == "回收站").ScanDisplayText);
    }

    [Fact]
    public async Task CDiskSlimRunsOnlyTheSystemAndPrivacyScansWithoutUserFiles()
    {
        using var temp = new TempDirectory();
        // Lies in the temp folder that the system scan covers.
        var old = temp.File("slim.tmp", 1024);
        var log = new LogService(temp.Path);
        // Records every progress message so the finished scans can be counted.
        var progress = new Recorder();
        // All five scan services are given, yet only two of them run.
        var service = new CDiskSlimScanService(new SystemCleanScanService(log), new PrivacyCleanScanService(log),
            new LargeFileScanService(log), new ChatAppScanService(log), new DownloadsInstallPackageScanService(log));

        var result = await service.ScanAsync(Context("CDiskSlim"), progress, default);

        Assert.True(result.Success);
        // The temp file shows up preselected among the combined groups.
        Assert.Contains(result.Groups.SelectMany(g => g.Items), i => i.FullPath == old && i.IsSelected);
        // Only the system and privacy scans report completion, in this order; the large file, chat
        // and downloads scans do not.
        Assert.Equal(["系统清理 扫描完成", "浏览器与隐私缓存 扫描完成"], progress.Messages.Where(m => m.EndsWith("扫描完成")));
    }

    [Fact]
    public async Task PrivacyScanPreselectsBrowserCacheButNotHistory()
    {
        using var temp = new TempDirectory();
        // Forward slashes inside the verbatim strings still make nested folders on Linux.
        var cache = temp.File(@"User Data/Default/Cache/Cache_Data/f_000001", 300);
        var history = temp.File(@"User Data/Default/History", 200);

        var group = await new PrivacyCleanScanService(new LogService(temp.Path)).ScanBrowserProfileAsync(
            "Chrome", "Chrome", Path.Combine(temp.Path, "User Data", "Default"), NoProgress, Context("PrivacyClean"), [], default);

        // The group is named after the display name passed in.
        Assert.Equal("Chrome 浏览器", group.GroupName);
        // 300 + 200 = 500: the total includes the history file even though it is not preselected.
        Assert.Equal(500, group.TotalSizeBytes);
        Assert.True(group.Items.Single(i => i.FullPath == cache).IsSelected);
        var historyItem = group.Items.Single(i => i.FullPath == history);
        Assert.False(historyItem.IsSelected);
        // History needs confirmation and is marked as privacy data.
        Assert.True(historyItem.NeedConfirm && historyItem.IsPrivacyRelated);
        // SourceApp is the key into the browser process name table, which gives the process to
        // check for.
        Assert.Equal("chrome", BrowserProfileCatalog.ProcessNames[historyItem.SourceApp]);
    }

    [Fact]
    public void LargeFileScanListsBigFilesAndFoldersUnselected()
    {
        using var temp = new TempDirectory();
        // 150 MB counts as large, the 1 MB file does not, and the 600 MB disk image sits in a
        // folder of its own.
        var big = Sparse(temp, "big.iso", 150L * 1024 * 1024);
        Sparse(temp, "small.iso", 1024 * 1024);
        Sparse(temp, "vm/disk.vmdk", 600L * 1024 * 1024);

        var items = new LargeFileScanService(new LogService(temp.Path))
            .ScanLargeFilesUnderRoot(temp.Path, Context("LargeFiles"), [], default).ToList();

        // The folder vm is listed as well as the file inside it, and small.iso is absent.
        Assert.Equal(["big.iso", "disk.vmdk", "vm"], items.Select(i => i.Name).Order());
        Assert.Equal("镜像", items.Single(i => i.FullPath == big).FileType);
        // No large item is preselected.
        Assert.All(items, i => Assert.False(i.IsSelected));
        var folder = items.Single(i => i.Name == "vm");
        Assert.True(folder.IsSystemProtected);
        // The folder's size is that of its one file, 600 MB.
        Assert.Equal(600L * 1024 * 1024, folder.SizeBytes);
    }

    [Fact]
    public void DownloadsScanSortsInstallersArchivesAndLeftoverDownloads()
    {
        using var temp = new TempDirectory();
        var partial = temp.File("movie.crdownload", 100);
        var installer = temp.File("tool-setup-1.2.exe", 100);
        var sensitive = temp.File("身份证.zip", 100);
        // A plain text file is neither leftover, installer nor archive, so it is not among the
        // three items.
        temp.File("notes.txt", 100);

        var items = new DownloadsInstallPackageScanService(new LogService(temp.Path))
            .ScanDownloadFiles(temp.Path, "Downloads", true, NoProgress, Context("DownloadsClean"), [], default).ToList();

        Assert.Equal(3, items.Count);
        // The unfinished download is preselected.
        Assert.True(items.Single(i => i.FullPath == partial).IsSelected);
        var installerItem = items.Single(i => i.FullPath == installer);
        // The installer is left for the user and carries a message asking for a manual check.
        Assert.False(installerItem.IsSelected);
        Assert.Equal("疑似旧版本安装包，建议人工检查后处理。", installerItem.RiskMessage);
        // The sensitive file name puts the zip under a privacy type.
        Assert.Equal("隐私提醒", items.Single(i => i.FullPath == sensitive).FileType);
    }

    [Fact]
    public async Task SpaceAnalysisTotalsTheTreeAndHonoursItsOptions()
    {
        using var temp = new TempDirectory();
        temp.File("a/movie.mp4", 3000);
        temp.File("a/b/notes.txt", 100);
        temp.File("top.zip", 500);
        temp.File("skip/big.iso", 5000);
        // MaxTreeDepth 1 keeps only a's level in the tree, MinInterestingFileBytes 1000 decides
        // which files count as top files, and skip is excluded.
        var options = new SpaceAnalysisOptions
        {
            RootPath = temp.Path,
            MaxTreeDepth = 1,
            MinInterestingFileBytes = 1000,
            ExcludedPaths = [Path.Combine(temp.Path, "skip")]
        };

        var result = await new SpaceAnalysisScanService(new LogService(temp.Path)).ScanAsync(options, NoProgress, default);

        Assert.True(result.Success);
        // 3000 + 100 + 500 = 3600 bytes in three files and the two folders a and b; skip and its
        // 5000 bytes are not counted.
        Assert.Equal((3600L, 3, 2), (result.TotalSizeBytes, result.TotalFileCount, result.TotalDirectoryCount));
        // top.zip is a file, so a is the root's only child folder.
        var a = Assert.Single(result.Root.Children);
        Assert.Equal(3100, a.SizeBytes);
        // b's 100 bytes count in a's 3100 although the depth limit cuts b from the tree.
        Assert.True(a.IsChildrenTruncated && a.Children.Count == 0);
        // Top directories still list b despite that cut.
        Assert.Equal(["a", "b"], result.TopDirectories.Select(d => d.Name));
        // Only movie.mp4 reaches 1000 bytes, since the excluded big.iso is not counted.
        Assert.Equal("movie.mp4", Assert.Single(result.TopFiles).Name);
        // The video category gets the 3000 bytes of movie.mp4.
        Assert.Equal(3000, result.FileTypeStats.Single(s => s.Category == "视频").SizeBytes);
    }

    [Fact]
    public async Task WholeDriveEstimateSizesTheProfileCategories()
    {
        using var temp = new TempDirectory();
        temp.File("estimate.tmp", 4096);
        // One item per profile category, keyed as the profile names them.
        var items = new ObservableCollection<CleanItem>(new CleanProfileService().GetCategories()
            .Select(category => new CleanItem { Key = category.Key, Name = category.Name }));

        var total = await new DiskScannerService(new LogService(temp.Path)).ScanAsync(items, default);

        var userTemp = items.Single(i => i.Key == "UserTemp");
        Assert.Equal(ScanStatus.Completed, userTemp.ScanStatus);
        // At least 4096, since the estimate covers the whole user temp folder, and the total
        // covers every key.
        Assert.True(userTemp.EstimatedSizeBytes >= 4096 && total >= userTemp.EstimatedSizeBytes);
        // A category Windows must assess itself gets text instead of a size.
        Assert.Equal("需系统评估", items.Single(i => i.Key == "WindowsUpdateCleanup").EstimatedSizeText);
        // A category with nothing on this machine ends as Empty.
        Assert.Equal(ScanStatus.Empty, items.Single(i => i.Key == "OldWindows").ScanStatus);
    }

    [Fact]
    public void CommunityRulesFromTheRulesFileOfferOnlyRebuildableCacheFiles()
    {
        using var temp = new TempDirectory();
        var cache2 = "Local/Mozilla/Firefox/Profiles/abc.default/cache2";
        var entry = temp.File(cache2 + "/entries/E1", 4096);
        // Database, cookie and settings files in the cache folder must not be offered.
        temp.File(cache2 + "/places.sqlite");
        temp.File(cache2 + "/Cookies");
        temp.File(cache2 + "/sub/Preferences");
        var log = temp.File("Roaming/Zoom/logs/a.log");
        // A nested log and a .dat file are left out, so only a.log counts.
        temp.File("Roaming/Zoom/logs/sub/b.log");
        temp.File("Roaming/Zoom/logs/c.dat");
        // Spotify files are found by no rule, so Spotify gives no group.
        temp.File("Local/Spotify/Data/d.bin");
        temp.File("Local/Spotify/Data/Local State");
        // The roots are passed in by name, so the scan reads no user folder.
        var roots = new Dictionary<string, string>
        {
            ["Local"] = Path.Combine(temp.Path, "Local"),
            ["Roaming"] = Path.Combine(temp.Path, "Roaming"),
            ["LocalLow"] = Path.Combine(temp.Path, "LocalLow")
        };

        var groups = new SystemCleanScanService(new LogService(temp.Path))
            .ScanCommunityCaches(roots, Context("SystemClean"), NoProgress, [], default, []);

        // Exactly two groups, in this order; the Spotify files give none.
        Assert.Equal(["Mozilla Firefox · 扩展规则", "Zoom · 扩展规则"], groups.Select(g => g.GroupName));
        var firefox = Assert.Single(groups[0].Items);
        Assert.Equal(entry, firefox.FullPath);
        // Items from the extension rules are not preselected.
        Assert.False(firefox.IsSelected);
        // The top-level Zoom log is the group's only item.
        Assert.Equal(log, Assert.Single(groups[1].Items).FullPath);
    }

    private sealed class Recorder : IProgress<ScanProgressInfo>
    {
        public List<string> Messages { get; } = [];

        public void Report(ScanProgressInfo value)
        {
            // The lock keeps reports arriving on more than one thread from adding to the list at
            // once.
            lock (Messages) Messages.Add(value.CurrentMessage);
        }
    }
}

/// <summary>
/// These tests change state the whole process shares, so they run alone.
/// </summary>
[CollectionDefinition(nameof(ScanningSharedStateTests), DisableParallelization = true)]
public class ScanningSharedStateCollection
{
}

/// <summary>
/// Shares its collection with the cleaning page tests, so none of these runs alongside them.
/// </summary>
[Collection(nameof(ScanningSharedStateTests))]
public class ScanningSharedStateTests
{
    /// <summary>
    /// The chat scan reads only the user's special folders, which no parameter sets. On Linux .NET
    /// takes the roaming AppData folder from XDG_CONFIG_HOME, so the test points that at a temp
    /// folder while it runs.
    /// </summary>
    [Fact]
    public async Task ChatScanFindsWeChatAndQqCachesUnderRoamingAppData()
    {
        using var temp = new TempDirectory();
        var qqCache = temp.File("config/Tencent/QQ/Cache/a.dat", 700);
        var xlog = temp.File("config/Tencent/xwechat/log/run.xlog", 300);
        temp.File("config/Tencent/xwechat/log/other.txt");
        // The old value is kept so the finally block can restore it.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp.Path, "config"));
        // Declared outside the try so the result is still readable after the finally block.
        CleanScanResult result;
        try
        {
            result = await new ChatAppScanService(new LogService(temp.Path)).ScanAsync(ScanningTests.Context("ChatClean"), new Progress<ScanProgressInfo>(), default);
        }
        finally
        {
            // Restored even when the scan throws, since other tests read the same variable.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }

        // WeChat's logs come before QQ's cache, each group named after its category.
        Assert.Equal(["微信专清/新版微信日志", "QQ专清/缓存文件"], result.Groups.Select(g => g.Category + "/" + g.GroupName));
        // Only the .xlog file is a log item; other.txt beside it is left out.
        Assert.Equal(xlog, Assert.Single(result.Groups[0].Items).FullPath);
        var qq = Assert.Single(result.Groups[1].Items);
        // The QQ cache file is attributed to QQ and preselected.
        Assert.Equal((qqCache, "QQ", true), (qq.FullPath, qq.SourceApp, qq.IsSelected));
        // 700 + 300 = 1000 bytes over both groups.
        Assert.Equal(1000, result.TotalSizeBytes);
    }

    /// <summary>
    /// The home scan's estimates read the local app data folder, which .NET takes from
    /// XDG_DATA_HOME here: the thumbnail cache is not counted again as a crash dump.
    /// </summary>
    [Fact]
    public async Task HomeEstimatesCountOnlyEachKeysOwnFiles()
    {
        using var temp = new TempDirectory();
        temp.File("data/Microsoft/Windows/Explorer/thumbcache_256.db", 3000);
        temp.File("data/CrashDumps/app.exe.1234.dmp", 700);
        // Items carry only their keys, which the estimate uses to choose folders.
        var items = new ObservableCollection<CleanItem> { new() { Key = "ThumbnailCache" }, new() { Key = "CrashDump" } };
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp.Path, "data"));
        try
        {
            await new DiskScannerService(new LogService(temp.Path)).ScanAsync(items, default);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }

        // The thumbnail cache's 3000 bytes and the dump's 700 bytes are each counted under their
        // own key only.
        Assert.Equal((3000L, 700L), (items[0].EstimatedSizeBytes, items[1].EstimatedSizeBytes));
    }

    /// <summary>
    /// Saved exclusions live in the user's settings file, so they are restored afterwards.
    /// </summary>
    [Fact]
    public async Task ScansLeaveOutExcludedAndRecentFiles()
    {
        using var temp = new TempDirectory();
        var log = new LogService(temp.Path);
        // Old enough to be offered, unlike the recent file below.
        var kept = temp.File("kept.tmp");
        var savedExcluded = temp.File("saved/a.tmp");
        var contextExcluded = temp.File("context/b.tmp");
        // Written an hour ago, too recent to be offered.
        var recent = temp.File("recent.tmp", lastWrite: DateTime.Now.AddHours(-1));
        var settings = new CleanExclusionSettingsService(log);
        // The user's current settings are loaded so the finally block can save them back.
        var before = settings.Load();
        settings.Save(new CleanExclusionSettings { ExcludedPaths = [Path.Combine(temp.Path, "saved")] });
        CleanScanResult result;
        try
        {
            var context = ScanningTests.Context("SystemClean");
            // The context's own exclusion comes on top of the saved one.
            context.ExcludedPaths.Add(Path.Combine(temp.Path, "context"));
            result = await new SystemCleanScanService(log).ScanAsync(context, new Progress<ScanProgressInfo>(), default);
        }
        finally
        {
            // Restored even when the scan throws.
            settings.Save(before);
        }

        var found = result.Groups.SelectMany(g => g.Items).Select(i => i.FullPath).ToList();
        // The plain old file is found, which shows the scan covered the temp folder.
        Assert.Contains(kept, found);
        Assert.DoesNotContain(savedExcluded, found);
        // Both the saved exclusion and the context exclusion leave their files out.
        Assert.DoesNotContain(contextExcluded, found);
        Assert.DoesNotContain(recent, found);
    }
}
