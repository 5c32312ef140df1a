using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Services.Scanning;
using CPanCleaner.ViewModels;

namespace CPanCleaner.Tests;

/// <summary>
/// One clean job per page, through the page view model. The pages scan drive "C", which Linux
/// lacks, so each test scans its temp tree with the page's scan service on drive "/" and fills
/// the page's groups or items with the result, as the page does after a scan. The scans and the
/// transfer-folder setting follow the user's folders, so the tests point those (TMPDIR and the XDG
/// folders) into the temp tree and run alone. Recycling needs the Windows shell: here
/// FileSystem.DeleteFile throws PlatformNotSupportedException, so a file the page recycles stays
/// and counts as failed.
/// </summary>
[Collection(nameof(ScanningSharedStateTests))]
public sealed class CleaningPagesTests : IDisposable
{
    private static readonly IProgress<ScanProgressInfo> NoProgress = new Progress<ScanProgressInfo>();
    private readonly TempDirectory _temp = new();
    private readonly LogService _log;
    private readonly CleanerService _cleaner;
    private readonly List<CleanHistoryRecord> _records = [];
    private readonly List<string> _confirmed = [];

    public CleaningPagesTests()
    {
        _log = new LogService(Path.Combine(_temp.Path, "logs"));
        _cleaner = new CleanerService(_log);
    }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task SystemPageDeletesTheScannedTempFiles()
    {
        var old = _temp.File("tmp/old.tmp", 2048);
        using var _ = new Redirect(_temp, ("TMPDIR", "tmp"), ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"));
        var scan = await new SystemCleanScanService(_log).ScanAsync(ScanningTests.Context("SystemClean"), NoProgress, default);
        Assert.All(scan.Groups.SelectMany(g => g.Items).Where(i => i.IsSelected), i => Assert.StartsWith(_temp.Path, i.FullPath));
        var unlockAsked = false;
        var page = new SystemCleanPageViewModel(_log, _cleaner, _records.Add) { RequireFollowUnlockRequest = () => unlockAsked = true };
        scan.Groups.ToList().ForEach(page.Groups.Add);

        await ((RelayCommand)page.CleanCommand).ExecuteAsync(null);

        Assert.False(File.Exists(old));
        Assert.True(unlockAsked);
        var record = Assert.Single(_records);
        Assert.Equal(("系统清理", 2048L, 1, "已完成"), (record.CleanType, record.ReleasedBytes, record.ItemCount, record.Result));
    }

    [Fact]
    public async Task PrivacyPageDeletesCacheAndRecyclesConfirmedHistory()
    {
        var cache = _temp.File("Default/Cache/Cache_Data/f_000001", 300);
        var history = _temp.File("Default/History", 200);
        var group = await new PrivacyCleanScanService(_log).ScanBrowserProfileAsync(
            "Chrome", "Chrome", Path.Combine(_temp.Path, "Default"), NoProgress, ScanningTests.Context("PrivacyClean"), [], default);
        var page = new PrivacyCleanPageViewModel(_log, _cleaner, _records.Add) { ConfirmCleanRequest = Confirm, ConfirmAppRunningRequest = _ => true };
        page.Groups.Add(group);
        group.Items.Single(i => i.FullPath == history).IsSelected = true;

        await ((RelayCommand)page.CleanCommand).ExecuteAsync(null);

        Assert.False(File.Exists(cache));
        Assert.True(File.Exists(history));
        Assert.Equal([history], _confirmed);
        var record = Assert.Single(_records);
        Assert.Equal(("隐私清理", 300L, 2, 1, "部分完成"), (record.CleanType, record.ReleasedBytes, record.ItemCount, record.FailedCount, record.Result));
    }

    [Fact]
    public async Task LargeFilePageMovesSelectedFilesToTheSavedTransferFolder()
    {
        var big = ScanningTests.Sparse(_temp, "data/big.iso", 150L * 1024 * 1024);
        File.SetLastWriteTime(big, DateTime.Now.AddDays(-10));
        using var _ = new Redirect(_temp, ("XDG_DATA_HOME", "appdata"));
        var transfer = SaveTransferRoot();
        var page = new LargeFilePageViewModel(_log, _cleaner, _records.Add) { ConfirmCleanRequest = Confirm, RequireVipRequest = () => Task.FromResult(true) };
        new LargeFileScanService(_log).ScanLargeFilesUnderRoot(Path.Combine(_temp.Path, "data"), ScanningTests.Context("LargeFiles"), [], default)
            .OrderByDescending(i => i.SizeBytes).ToList().ForEach(page.Items.Add);
        page.FileSelection.SelectAllCommand.Execute(null);

        await ((RelayCommand)page.CleanCommand).ExecuteAsync(null);

        Assert.False(File.Exists(big));
        Assert.Single(Directory.GetFiles(transfer, "big.iso", SearchOption.AllDirectories));
        Assert.Equal([big], _confirmed);
        var record = Assert.Single(_records);
        Assert.Equal(("大文件专清", 1, 1, "已完成"), (record.CleanType, record.ItemCount, record.MovedCount, record.Result));
    }

    [Fact]
    public async Task ChatPageCleansTheQqTabAndRecyclesApprovedChatImages()
    {
        var cache = _temp.File("config/Tencent/QQ/Cache/a.dat", 700);
        var image = _temp.File("docs/Tencent Files/12345/Image/b.jpg", 300);
        using var _ = new Redirect(_temp, ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("XDG_DOCUMENTS_DIR", "docs"));
        var scan = await new ChatAppScanService(_log).ScanAsync(ScanningTests.Context("ChatClean"), NoProgress, default);
        var page = new ChatCleanPageViewModel(_log, _cleaner, _records.Add)
        {
            ConfirmCleanRequest = Confirm,
            ConfirmAppRunningRequest = _ => true,
            RequireVipRequest = () => Task.FromResult(true)
        };
        scan.Groups.Where(g => g.Category.Contains("QQ")).ToList().ForEach(page.QQGroups.Add);
        page.QQGroups.SelectMany(g => g.Items).Single(i => i.FullPath == image).IsSelected = true;
        page.SelectedChatTabIndex = 1;

        await ((RelayCommand)page.CleanCommand).ExecuteAsync(null);

        Assert.False(File.Exists(cache));
        Assert.True(File.Exists(image));
        Assert.Equal([image], _confirmed);
        var record = Assert.Single(_records);
        // Failed at the recycle bin, not skipped as an unapproved chat file.
        Assert.Equal(("QQ清理", 700L, 2, "失败 1 项（文件被占用或无法访问）"), (record.CleanType, record.ReleasedBytes, record.ItemCount, record.IssueSummary));
    }

    [Fact]
    public async Task DownloadsPageDeletesLeftoversAndMovesInstallers()
    {
        var partial = _temp.File("Downloads/movie.crdownload", 100);
        var installer = _temp.File("Downloads/tool-setup-1.2.exe", 300);
        using var _ = new Redirect(_temp, ("XDG_DATA_HOME", "appdata"));
        var transfer = SaveTransferRoot();
        var page = new DownloadsCleanPageViewModel(_log, _cleaner, _records.Add) { ConfirmCleanRequest = Confirm, RequireVipRequest = () => Task.FromResult(true) };
        new DownloadsInstallPackageScanService(_log)
            .ScanDownloadFiles(Path.Combine(_temp.Path, "Downloads"), "Downloads", true, NoProgress, ScanningTests.Context("DownloadsClean"), [], default)
            .OrderByDescending(i => i.SizeBytes).ToList().ForEach(page.Items.Add);
        page.FileSelection.SelectAllCommand.Execute(null);

        await ((RelayCommand)page.CleanCommand).ExecuteAsync(null);

        Assert.False(File.Exists(partial) || File.Exists(installer));
        Assert.Single(Directory.GetFiles(transfer, "tool-setup-1.2.exe", SearchOption.AllDirectories));
        Assert.Equal([installer], _confirmed);
        var record = Assert.Single(_records);
        Assert.Equal(("下载与安装包", 100L, 2, 1, "已完成"), (record.CleanType, record.ReleasedBytes, record.ItemCount, record.MovedCount, record.Result));
    }

    private bool Confirm(IReadOnlyList<CleanFileItem> items)
    {
        _confirmed.AddRange(items.Select(i => i.FullPath));
        return true;
    }

    /// <summary>
    /// Saves a transfer folder in the temp tree as the Settings page does; the settings file lies
    /// under the redirected LocalApplicationData.
    /// </summary>
    private string SaveTransferRoot()
    {
        var transfer = Path.Combine(_temp.Path, "transfer");
        new CleanExclusionSettingsService(_log).Save(new CleanExclusionSettings { TransferRootPath = transfer });
        return transfer;
    }

    /// <summary>
    /// The home page's safe clean: the whole-drive form over the profile's user temp category, with
    /// one folder in it saved as a clean exclusion.
    /// </summary>
    [Fact]
    public async Task HomeSafeCleanLeavesFilesInASavedExclusion()
    {
        var old = _temp.File("tmp/old.tmp", 100);
        var kept = _temp.File("tmp/keep/a.tmp", 50);
        using var _ = new Redirect(_temp, ("TMPDIR", "tmp"), ("XDG_DATA_HOME", "data"));
        new CleanExclusionSettingsService(_log).Save(new CleanExclusionSettings { ExcludedPaths = [Path.GetDirectoryName(kept)!] });
        var userTemp = new CleanProfileService().GetCategories().Single(category => category.Key == "UserTemp");
        CleanItem[] items = [new() { Key = userTemp.Key, Name = userTemp.Name, RiskLevel = userTemp.RiskLevel, AutoCleanText = userTemp.AutoCleanText, PrimaryPath = userTemp.PrimaryPath, IsSelected = true }];

        var result = await _cleaner.CleanAsync(items, false, new Progress<int>(), CancellationToken.None);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(kept));
        Assert.Equal("位于清理排除路径", Assert.Single(result.Issues).Reason);
    }

    /// <summary>
    /// The pages scan drive "C", where nothing but the recycle bin's group is found here. What a
    /// binding last read of the title and empty state must be the finished scan's.
    /// </summary>
    [Fact]
    public async Task ScanPagesShowTheFinishedTitleAndEmptyState()
    {
        var system = new SystemCleanPageViewModel(_log, _cleaner);
        var privacy = new PrivacyCleanPageViewModel(_log, _cleaner);
        var systemShown = Bound(system);
        var privacyShown = Bound(privacy);

        await ((RelayCommand)system.ScanCommand).ExecuteAsync(null);
        await ((RelayCommand)privacy.ScanCommand).ExecuteAsync(null);

        Assert.Equal(("发现项目大小 0 B", system.ShowEmptyState), (systemShown[nameof(system.MainTitle)], systemShown[nameof(system.ShowEmptyState)]));
        Assert.Equal(("发现 0 项隐私痕迹", true), (privacyShown[nameof(privacy.MainTitle)], privacyShown[nameof(privacy.ShowEmptyState)]));
    }

    /// <summary>
    /// The last value each raised property had when it was raised, as a binding reads it.
    /// </summary>
    private static Dictionary<string, object?> Bound(System.ComponentModel.INotifyPropertyChanged page)
    {
        var shown = new Dictionary<string, object?>();
        page.PropertyChanged += (_, e) => shown[e.PropertyName!] = page.GetType().GetProperty(e.PropertyName!)!.GetValue(page);
        return shown;
    }

    /// <summary>
    /// Points environment variables at new folders in the temp tree until disposed.
    /// </summary>
    private sealed class Redirect : IDisposable
    {
        private readonly Dictionary<string, string?> _previous = [];

        public Redirect(TempDirectory temp, params (string Name, string Folder)[] variables)
        {
            foreach (var (name, folder) in variables)
            {
                _previous[name] = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(temp.Path, folder)).FullName);
            }
        }

        public void Dispose()
        {
            foreach (var (name, value) in _previous) Environment.SetEnvironmentVariable(name, value);
        }
    }
}
