/*
 * Backs the main window of a drive-cleaning tool. It loads the catalogue of clean items from
 * CleanProfileService into CleanItems and runs scans and cleans over that live collection through
 * DiskScannerService and CleanerService. The results become navigation badges, alerts, summary
 * texts and the grouped CleanFileGroup/CleanFileItem rows that the pages bind to. CleanItems is
 * the one store of selection: rows built from it carry the item's key and write a changed
 * IsSelected back, while large-file and download rows keep their own. Most displayed values are
 * computed on read, so each state change is followed by the matching notifications, mainly through
 * RaiseSummaryChanges. Membership state in _vipState decides whether a clean may start,
 * view-supplied confirmation delegates are asked in a fixed order before the cleaner runs, and
 * IsBusy disables the scan, analysis and membership commands while one of them is in progress.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using CPanCleaner.Models;
using CPanCleaner.Services;

namespace CPanCleaner.ViewModels;

/// <summary>
/// Many bindable properties here have no backing field and are recomputed on every read. Any setter
/// or method that changes one of their inputs must raise the names of those derived properties, or
/// the view keeps showing old values.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Set to true only after RefreshLargeFileAnalysisAsync finishes without an exception, and
    /// never set back to false. Until then the large-file count, total, summary and filtered list
    /// all report nothing.
    /// </summary>
    private bool _hasLargeFileScanCompleted;
    /// <summary>
    /// Matched case-insensitively as substrings of a downloaded file's name by
    /// ContainsSensitiveDownloadKeyword. A hit only changes that large file's risk description; it
    /// does not select or block the file.
    /// </summary>
    private static readonly string[] SensitiveDownloadKeywords = { "身份证", "合同", "发票", "工资", "密码", "账号" };

    private readonly LogService _log;
    private readonly DiskScannerService _scanner;
    private readonly CleanerService _cleaner;
    private readonly CleanProfileService _profiles;
    private readonly RelayCommand _rescanCommand;
    private readonly RelayCommand _safeCleanCommand;
    private readonly RelayCommand _deepCleanCommand;
    private readonly RelayCommand _refreshAnalysisCommand;
    private readonly RelayCommand _openLocationCommand;
    private readonly RelayCommand _selectCategoryCommand;
    private readonly RelayCommand _selectLargeFileCategoryCommand;
    private readonly RelayCommand _addCleanExclusionCommand;
    private readonly RelayCommand _removeCleanExclusionCommand;
    private readonly RelayCommand _openCrashLogDirectoryCommand;
    private readonly RelayCommand _copyDiagnosticInfoCommand;
    private readonly RelayCommand _vipActivateCommand;
    private readonly RelayCommand _vipRefreshCommand;
    private readonly RelayCommand _vipBuyCommand;
    private readonly RelayCommand _vipCheckPaymentCommand;
    private readonly RelayCommand _copyMachineCodeCommand;
    private readonly RelayCommand _openAdCommand;
    private readonly CleanExclusionSettingsService _cleanExclusionSettings;
    private readonly VipAuthService _vipAuthService;
    private readonly ClientTelemetryService _telemetry;
    private readonly AdService _adService;
    /// <summary>
    /// Assigned only in the constructor. The membership, telemetry and ad calls all receive this
    /// same instance, and RaiseVipStateChanged re-reads the VIP properties from it after each
    /// membership call.
    /// </summary>
    private VipLicenseState _vipState;
    private readonly CDiskSlimViewModel _homeViewModel;
    private readonly SystemCleanPageViewModel _systemCleanPageViewModel;
    private readonly PrivacyCleanPageViewModel _privacyCleanPageViewModel;
    private readonly LargeFilePageViewModel _largeFilePageViewModel;
    private readonly SpaceAnalysisViewModel _spaceAnalysisViewModel;
    private readonly DuplicateFilePageViewModel _duplicateFilePageViewModel;
    private readonly AppDataMigrationViewModel _appDataMigrationViewModel;
    private readonly DeepCleanActionsViewModel _deepCleanActionsViewModel;
    private readonly ChatCleanPageViewModel _chatCleanPageViewModel;
    private readonly DownloadsCleanPageViewModel _downloadsPageViewModel;
    /// <summary>
    /// Index 0 is the WeChat tab; every other value selects the QQ tab (see IsWeChatChatTab).
    /// </summary>
    private int _selectedChatTabIndex;
    private bool _isBusy;
    private bool _hasScanned;
    private bool _isScanning;
    private bool _isCleaning;
    private bool _isLogExpanded;
    /// <summary>
    /// Reset to 0 when a scan starts with clearReleaseMessage true. The rescan that follows a clean
    /// passes false, so the home status can still show the bytes that clean released.
    /// </summary>
    private long _lastReleasedBytes;
    /// <summary>
    /// Holds the value returned by the scanner's ScanAsync. The home badge and the scan summary
    /// texts read it.
    /// </summary>
    private long _totalCleanableBytes;
    private NavigationItem? _selectedNavigationItem;
    private CleanItem? _selectedCleanItem;
    private NavigationItem? _selectedSlimCategory;
    private string _adminWarningMessage = string.Empty;
    /// <summary>
    /// Cleared at the start of each scan or large-file analysis and filled from the exception when
    /// one fails. HasFailed and the three status-text builders read it.
    /// </summary>
    private string _lastScanFailureMessage = string.Empty;
    private string _lastScanTimeText = "尚未扫描";
    private string _newCleanExclusionPath = string.Empty;
    /// <summary>
    /// Default transfer root, used until the constructor reads saved settings; a blank saved value
    /// keeps this default.
    /// </summary>
    private string _transferRootPath = @"D:\清理转移区";
    private string _vipActivationCode = string.Empty;
    private string _vipStatusMessage = "未登录";
    private DiskStatusInfo _diskStatus = new();
    private string _selectedLargeFileCategory = "全部";
    private AdInfo _largeFileHeaderAd = AdInfo.Empty;
    private AdInfo _settingsHeaderAd = AdInfo.Empty;
    private AdInfo _settingsAboutAd = AdInfo.Empty;

    /// <summary>
    /// Filled in the constructor with eight fixed labels. SelectLargeFileCategory accepts only
    /// these strings, and "全部" means no filter in FilteredLargeFileItems.
    /// </summary>
    public ObservableCollection<string> LargeFileCategories { get; } = new();

    /// <summary>
    /// The order of steps matters. Services and saved VIP state come first. The collections exist
    /// before the Logs subscription, because its handler rebuilds badges on each log entry. The
    /// final calls to LoadItems, BuildSlimCategories, RebuildGroupedViews, UpdateAdminState,
    /// RefreshDiskStatus and RebuildInsights come last, because they read the collections, the
    /// commands and _downloadsPageViewModel.
    /// </summary>
    public MainViewModel(LogService log, DiskScannerService scanner, CleanerService cleaner, CleanProfileService profiles)
    {
        _log = log;
        _scanner = scanner;
        _cleaner = cleaner;
        _profiles = profiles;
        _cleanExclusionSettings = new CleanExclusionSettingsService(log);
        _vipAuthService = new VipAuthService(log);
        _telemetry = new ClientTelemetryService(log);
        _adService = new AdService();
        // Restores the saved membership state before any network call. Its LastMessage seeds the
        // status text shown on the VIP page.
        _vipState = _vipAuthService.Load();
        _vipStatusMessage = _vipState.LastMessage;
        // Key is what UpdateNavigationBadge and UpdateNavigationAlerts look up, and PageType is
        // what the page switch and the Is*Page flags compare. They differ only for the downloads
        // entry: Key "DownloadPackages", PageType "DownloadsClean".
        MainNavigationItems = new ObservableCollection<NavigationItem>
        {
            new() { Key = "Home", Title = "C盘瘦身", Glyph = "\uE74D", BadgeText = "--", PageType = "Home" },
            new() { Key = "SystemClean", Title = "系统与软件清理", Glyph = "\uE946", BadgeText = "--", PageType = "SystemClean" },
            new() { Key = "PrivacyClean", Title = "隐私清理", Glyph = "\uE72E", BadgeText = "--", PageType = "PrivacyClean" },
            new() { Key = "LargeFiles", Title = "大文件专清", Glyph = "\uE838", BadgeText = "--", PageType = "LargeFiles" },
            new() { Key = "DuplicateFiles", Title = "重复文件", Glyph = "\uE8C8", PageType = "DuplicateFiles" },
            new() { Key = "SpaceAnalysis", Title = "空间分析", Glyph = "\uE9D9", BadgeText = string.Empty, PageType = "SpaceAnalysis" },
            new() { Key = "AppDataMigration", Title = "目录搬家", Glyph = "\uE8DE", PageType = "AppDataMigration" },
            new() { Key = "DeepActions", Title = "系统深度瘦身", Glyph = "\uE7BE", BadgeText = string.Empty, PageType = "DeepActions" },
            new() { Key = "ChatClean", Title = "微信/QQ专清", Glyph = "\uE8BD", BadgeText = "--", PageType = "ChatClean" },
            new() { Key = "DownloadPackages", Title = "下载与安装包", Glyph = "\uE896", BadgeText = "--", PageType = "DownloadsClean" },
            new() { Key = "CleanHistory", Title = "清理记录", Glyph = "\uE81C", BadgeText = "--", PageType = "CleanHistory" },
            new() { Key = "Vip", Title = "VIP会员", Glyph = "\uE735", BadgeText = string.Empty, PageType = "Vip" },
            new() { Key = "Settings", Title = "设置", Glyph = "\uE713", BadgeText = string.Empty, PageType = "Settings" }
        };
        SecondaryNavigationItems = new ObservableCollection<NavigationItem>();
        CleanItems = new ObservableCollection<CleanItem>();
        LargeFileItems = new ObservableCollection<LargeFileItem>();
        RiskAdviceItems = new ObservableCollection<RiskAdviceItem>();
        SmartSuggestionLines = new ObservableCollection<string>();
        SlimCategories = new ObservableCollection<NavigationItem>();
        CleanFileGroups = new ObservableCollection<CleanFileGroup>();
        CleanHistoryRecords = new ObservableCollection<CleanHistoryRecord>();
        var cleanExclusionSettings = _cleanExclusionSettings.Load();
        // The saved excluded paths become the editable list; AddCleanExclusion and
        // RemoveCleanExclusion write it back through SaveCleanExclusions.
        CleanExcludedPaths = new ObservableCollection<string>(cleanExclusionSettings.ExcludedPaths);
        _transferRootPath = string.IsNullOrWhiteSpace(cleanExclusionSettings.TransferRootPath) ? @"D:\清理转移区" : cleanExclusionSettings.TransferRootPath;
        // Logs is the log service's own Entries collection. Every new entry therefore raises
        // LogSummary and HasCleanHistory and rebuilds the badges, including entries logged while
        // this constructor is still running.
        Logs = _log.Entries;
        Logs.CollectionChanged += Logs_CollectionChanged;

        // The rescan, analysis and membership commands are disabled while IsBusy. The two clean
        // commands use CanRunSafeClean and CanRunDeepClean. RaiseCommandStates and
        // RaiseSummaryChanges re-query them because RelayCommand does not track these inputs
        // itself.
        _rescanCommand = new RelayCommand(async _ => await ScanAsync(clearReleaseMessage: true), _ => !IsBusy);
        _safeCleanCommand = new RelayCommand(async _ => await CleanAsync(deep: false), _ => CanRunSafeClean);
        _deepCleanCommand = new RelayCommand(async _ => await CleanAsync(deep: true), _ => CanRunDeepClean);
        _refreshAnalysisCommand = new RelayCommand(async _ => await RefreshLargeFileAnalysisAsync(), _ => !IsBusy);
        _openLocationCommand = new RelayCommand(OpenItemLocation);
        _selectCategoryCommand = new RelayCommand(SelectSlimCategory);
        _selectLargeFileCategoryCommand = new RelayCommand(SelectLargeFileCategory);
        // Enabled only while NewCleanExclusionPath is non-blank; that property's setter raises
        // CanExecuteChanged so the button follows typing.
        _addCleanExclusionCommand = new RelayCommand(_ => AddCleanExclusion(), _ => !string.IsNullOrWhiteSpace(NewCleanExclusionPath));
        _removeCleanExclusionCommand = new RelayCommand(RemoveCleanExclusion);
        _openCrashLogDirectoryCommand = new RelayCommand(_ => OpenCrashLogDirectory());
        _copyDiagnosticInfoCommand = new RelayCommand(_ => CopyDiagnosticInfo());
        _vipActivateCommand = new RelayCommand(async _ => await ActivateVipAsync(), _ => !IsBusy);
        _vipRefreshCommand = new RelayCommand(async _ => await RefreshVipProfileAsync(), _ => !IsBusy);
        // The plan code arrives as the command parameter. A non-string parameter becomes null,
        // which BuyVipPlanAsync rejects with a message before any request is made.
        _vipBuyCommand = new RelayCommand(async planCode => await BuyVipPlanAsync(planCode as string), _ => !IsBusy);
        // Needs a stored order number as well as not being busy. RaiseVipStateChanged re-queries
        // it after each membership call, since LastOrderNo can change there.
        _vipCheckPaymentCommand = new RelayCommand(async _ => await CheckVipPaymentAsync(), _ => !IsBusy && !string.IsNullOrWhiteSpace(_vipState.LastOrderNo));
        _copyMachineCodeCommand = new RelayCommand(_ => CopyMachineCode());
        _openAdCommand = new RelayCommand(OpenAd);
        // The public properties expose the same instances. The private typed fields are kept so
        // RaiseCanExecuteChanged can be called, which ICommand does not offer.
        RescanCommand = _rescanCommand;
        SafeCleanCommand = _safeCleanCommand;
        DeepCleanCommand = _deepCleanCommand;
        RefreshAnalysisCommand = _refreshAnalysisCommand;
        OpenLocationCommand = _openLocationCommand;
        SelectCategoryCommand = _selectCategoryCommand;
        SelectLargeFileCategoryCommand = _selectLargeFileCategoryCommand;
        AddCleanExclusionCommand = _addCleanExclusionCommand;
        RemoveCleanExclusionCommand = _removeCleanExclusionCommand;
        OpenCrashLogDirectoryCommand = _openCrashLogDirectoryCommand;
        CopyDiagnosticInfoCommand = _copyDiagnosticInfoCommand;
        VipActivateCommand = _vipActivateCommand;
        VipRefreshCommand = _vipRefreshCommand;
        VipBuyCommand = _vipBuyCommand;
        VipCheckPaymentCommand = _vipCheckPaymentCommand;
        CopyMachineCodeCommand = _copyMachineCodeCommand;
        OpenAdCommand = _openAdCommand;

        // The home page model receives this instance, so it can read and drive the shared scan and
        // clean state.
        _homeViewModel = new CDiskSlimViewModel(this, log);
        // Each page that deletes files shares the one CleanerService and reports through
        // AddCleanHistoryRecord, so its cleans appear in the same CleanHistoryRecords list and
        // history badge.
        _systemCleanPageViewModel = new SystemCleanPageViewModel(log, _cleaner, AddCleanHistoryRecord);
        _privacyCleanPageViewModel = new PrivacyCleanPageViewModel(log, _cleaner, AddCleanHistoryRecord);
        _largeFilePageViewModel = new LargeFilePageViewModel(log, _cleaner, AddCleanHistoryRecord);
        _spaceAnalysisViewModel = new SpaceAnalysisViewModel(log);
        // The delegate copies CleanExcludedPaths each time it is called, so the duplicate page
        // sees exclusions added or removed after construction.
        _duplicateFilePageViewModel = new DuplicateFilePageViewModel(log, _cleaner, AddCleanHistoryRecord, () => CleanExcludedPaths.ToArray());
        _appDataMigrationViewModel = new AppDataMigrationViewModel(log);
        _deepCleanActionsViewModel = new DeepCleanActionsViewModel(log);
        _chatCleanPageViewModel = new ChatCleanPageViewModel(log, _cleaner, AddCleanHistoryRecord);
        _downloadsPageViewModel = new DownloadsCleanPageViewModel(log, _cleaner, AddCleanHistoryRecord);
        // The home category "下载与安装包" shows what the Downloads page found.
        _downloadsPageViewModel.PropertyChanged += (_, e) =>
        {
            // Only a change of TotalFoundSize rebuilds the badges and the current category groups.
            // The download group rows come from the page's Items, so they refresh here only when
            // that total changes.
            if (e.PropertyName == nameof(DownloadsCleanPageViewModel.TotalFoundSize))
            {
                BuildSlimCategoryBadges();
                BuildCleanFileGroups();
            }
        };

        // Empty placeholder views keep the bindings non-null until RebuildGroupedViews and
        // BuildRiskAdviceItems replace each view with one over a fresh list and raise its name.
        RecommendedItemsView = CollectionViewSource.GetDefaultView(new List<CleanItem>());
        CautiousItemsView = CollectionViewSource.GetDefaultView(new List<CleanItem>());
        CheckOnlyItemsView = CollectionViewSource.GetDefaultView(new List<CleanItem>());
        SafeRiskItemsView = CollectionViewSource.GetDefaultView(new List<RiskAdviceItem>());
        LowRiskItemsView = CollectionViewSource.GetDefaultView(new List<RiskAdviceItem>());
        MediumRiskItemsView = CollectionViewSource.GetDefaultView(new List<RiskAdviceItem>());
        HighRiskItemsView = CollectionViewSource.GetDefaultView(new List<RiskAdviceItem>());

        LargeFileCategories.Add("全部");
        LargeFileCategories.Add("视频");
        LargeFileCategories.Add("音乐");
        LargeFileCategories.Add("文档");
        LargeFileCategories.Add("图片");
        LargeFileCategories.Add("压缩包");
        LargeFileCategories.Add("安装包");
        LargeFileCategories.Add("其他");

        // Selecting the first entry ("Home") through the setter raises all page flags. Home
        // matches none of the VIP, large-file or settings branches, so no telemetry event or ad
        // load starts here.
        SelectedNavigationItem = MainNavigationItems.FirstOrDefault();
        // LoadItems must run before BuildSlimCategories, because selecting the first slim category
        // builds its groups from CleanItems.
        LoadItems();
        BuildSlimCategories();
        RebuildGroupedViews();
        UpdateAdminState();
        // Reads the drive through the scanner before any scan; the state texts shown here stay
        // until a scan or clean replaces them.
        RefreshDiskStatus(state: "已就绪", detail: "请先扫描，查看可释放项目");
        RebuildInsights();
    }

    public ObservableCollection<NavigationItem> MainNavigationItems { get; }
    public ObservableCollection<NavigationItem> SecondaryNavigationItems { get; }
    public ObservableCollection<CleanItem> CleanItems { get; }
    public ObservableCollection<LargeFileItem> LargeFileItems { get; }
    public ObservableCollection<RiskAdviceItem> RiskAdviceItems { get; }
    public ObservableCollection<string> SmartSuggestionLines { get; }
    public ObservableCollection<NavigationItem> SlimCategories { get; }
    public ObservableCollection<CleanFileGroup> CleanFileGroups { get; }
    public ObservableCollection<CleanHistoryRecord> CleanHistoryRecords { get; }
    public ObservableCollection<string> CleanExcludedPaths { get; }
    public ObservableCollection<string> Logs { get; }
    public CDiskSlimViewModel HomeViewModel => _homeViewModel;
    public SystemCleanPageViewModel SystemCleanPageViewModel => _systemCleanPageViewModel;
    public PrivacyCleanPageViewModel PrivacyCleanPageViewModel => _privacyCleanPageViewModel;
    public LargeFilePageViewModel LargeFilePageViewModel => _largeFilePageViewModel;
    public SpaceAnalysisViewModel SpaceAnalysisViewModel => _spaceAnalysisViewModel;
    public DuplicateFilePageViewModel DuplicateFilePageViewModel => _duplicateFilePageViewModel;
    public AppDataMigrationViewModel AppDataMigrationViewModel => _appDataMigrationViewModel;
    public DeepCleanActionsViewModel DeepCleanActionsViewModel => _deepCleanActionsViewModel;
    public ChatCleanPageViewModel ChatCleanPageViewModel => _chatCleanPageViewModel;
    public DownloadsCleanPageViewModel DownloadsPageViewModel => _downloadsPageViewModel;
    public RelayCommand RescanCommand { get; }
    public ICommand SafeCleanCommand { get; }
    public ICommand DeepCleanCommand { get; }
    public ICommand RefreshAnalysisCommand { get; }
    public ICommand OpenLocationCommand { get; }
    public ICommand SelectCategoryCommand { get; }
    public ICommand SelectLargeFileCategoryCommand { get; }
    public ICommand AddCleanExclusionCommand { get; }
    public ICommand RemoveCleanExclusionCommand { get; }
    public ICommand OpenCrashLogDirectoryCommand { get; }
    public ICommand CopyDiagnosticInfoCommand { get; }
    public ICommand VipActivateCommand { get; }
    public ICommand VipRefreshCommand { get; }
    public ICommand VipBuyCommand { get; }
    public ICommand VipCheckPaymentCommand { get; }
    public ICommand CopyMachineCodeCommand { get; }
    public ICommand OpenAdCommand { get; }
    /// <summary>
    /// Each confirmation delegate is set by the view. When one is null, CleanAsync skips that
    /// confirmation and carries on; only a non-null delegate that returns false cancels the clean.
    /// </summary>
    public Func<IReadOnlyList<CleanItem>, bool>? ConfirmDeepCleanRequest { get; set; }
    public Func<IReadOnlyList<CleanItem>, bool>? ConfirmPrivacyCleanRequest { get; set; }
    public Func<IReadOnlyList<LargeFileItem>, bool>? ConfirmLargeFileCleanRequest { get; set; }
    public Func<string, bool>? ConfirmAppRunningRequest { get; set; }
    /// <summary>
    /// EnsureVipForPaidAction invokes this on every refusal and ignores its return value.
    /// </summary>
    public Func<bool>? RequestVipUpgrade { get; set; }
    /// <summary>
    /// A null delegate counts as a refusal: EnsureFollowUnlockedForBasicClean compares the result
    /// with true, so no dialog means no basic clean.
    /// </summary>
    public Func<bool>? ShowFollowUnlockRequest { get; set; }
    /// <summary>
    /// Returning true makes BuyVipPlanAsync check the payment status as soon as the dialog closes.
    /// </summary>
    public Func<VipPaymentResult, bool>? ShowPaymentRequest { get; set; }

    public string BrandName => "麻瓜C盘清理";
    /// <summary>
    /// Uses the informational version attribute when the assembly has one and the literal fallback
    /// otherwise.
    /// </summary>
    public string AppVersion =>
        "v" + (Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "2.3.0");
    public string BrandSubtitle => "深度清理 · 释放空间 · 提升性能";
    public string CrashLogDirectoryText => CrashReportService.LogDirectory;
    public string MachineShortCode => MachineFingerprintService.ToShortCode(_vipState.MachineFingerprint);
    public bool VipIsLoggedIn => _vipState.IsLoggedIn;
    /// <summary>
    /// Active means flagged VIP and either no expiry date, which is shown as lifetime, or an expiry
    /// later than the local time now. For example, IsVip with ExpiresAt yesterday gives false, and
    /// the level text shows "普通版".
    /// </summary>
    public bool VipIsActive => _vipState.IsVip && (!_vipState.ExpiresAt.HasValue || _vipState.ExpiresAt > DateTime.Now);
    public string VipLevelText => VipIsActive ? "VIP" : "普通版";
    /// <summary>
    /// Shows the expiry in minutes precision, or "长期有效" when active without an expiry; "--"
    /// whenever not active.
    /// </summary>
    public string VipExpireText => VipIsActive ? (_vipState.ExpiresAt?.ToString("yyyy-MM-dd HH:mm") ?? "长期有效") : "--";
    public string VipStatusBannerText => VipIsActive
        ? (_vipState.ExpiresAt.HasValue ? "当前设备已开通 VIP" : "当前设备已开通终身 VIP")
        : "当前设备为普通版";
    public string VipLastOrderText => string.IsNullOrWhiteSpace(_vipState.LastOrderNo)
        ? "暂无订单"
        : _vipState.LastOrderNo;
    /// <summary>
    /// True whenever LastOrderNo is non-blank; the code does not check whether that order has been
    /// paid.
    /// </summary>
    public bool HasPendingVipOrder => !string.IsNullOrWhiteSpace(_vipState.LastOrderNo);
    public Visibility VipPendingOrderVisibility => HasPendingVipOrder ? Visibility.Visible : Visibility.Collapsed;
    public string VipStatusMessage
    {
        get => _vipStatusMessage;
        private set => SetField(ref _vipStatusMessage, value);
    }
    /// <summary>
    /// Each ad setter also raises its Visibility property, because the view hides the slot whenever
    /// HasContent is false.
    /// </summary>
    public AdInfo LargeFileHeaderAd
    {
        get => _largeFileHeaderAd;
        private set
        {
            if (SetField(ref _largeFileHeaderAd, value))
            {
                OnPropertyChanged(nameof(LargeFileHeaderAdVisibility));
            }
        }
    }
    public AdInfo SettingsHeaderAd
    {
        get => _settingsHeaderAd;
        private set
        {
            if (SetField(ref _settingsHeaderAd, value))
            {
                OnPropertyChanged(nameof(SettingsHeaderAdVisibility));
            }
        }
    }
    public AdInfo SettingsAboutAd
    {
        get => _settingsAboutAd;
        private set
        {
            if (SetField(ref _settingsAboutAd, value))
            {
                OnPropertyChanged(nameof(SettingsAboutAdVisibility));
            }
        }
    }
    public Visibility LargeFileHeaderAdVisibility => LargeFileHeaderAd.HasContent ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SettingsHeaderAdVisibility => SettingsHeaderAd.HasContent ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SettingsAboutAdVisibility => SettingsAboutAd.HasContent ? Visibility.Visible : Visibility.Collapsed;
    public string VipActivationCode
    {
        get => _vipActivationCode;
        set => SetField(ref _vipActivationCode, value);
    }
    /// <summary>
    /// Recomputed on read; Logs_CollectionChanged raises it for every new log entry.
    /// </summary>
    public string LogSummary => $"清理日志  共 {Logs.Count} 条记录";
    public string NewCleanExclusionPath
    {
        get => _newCleanExclusionPath;
        set
        {
            if (SetField(ref _newCleanExclusionPath, value))
            {
                _addCleanExclusionCommand.RaiseCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// A changed root is saved at once together with the exclusion list, and the displayed
    /// move-target text is refreshed.
    /// </summary>
    public string TransferRootPath
    {
        get => _transferRootPath;
        set
        {
            if (SetField(ref _transferRootPath, value))
            {
                SaveCleanExclusions();
                OnPropertyChanged(nameof(SlimMoveTargetText));
            }
        }
    }
    /// <summary>
    /// Raises the visibility even when SetField finds no change; the extra notification is
    /// harmless.
    /// </summary>
    public string AdminWarningMessage
    {
        get => _adminWarningMessage;
        set
        {
            SetField(ref _adminWarningMessage, value);
            OnPropertyChanged(nameof(AdminWarningVisibility));
        }
    }
    public Visibility AdminWarningVisibility =>
        string.IsNullOrWhiteSpace(AdminWarningMessage) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Re-queries every command on each assignment, even when the value does not change, so command
    /// buttons enable and disable as soon as an operation starts or ends.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            SetField(ref _isBusy, value);
            RaiseCommandStates();
        }
    }
    /// <summary>
    /// Only ever set to true, by a scan that finishes without an exception. Both clean gates and
    /// all status texts depend on it.
    /// </summary>
    public bool HasScanned
    {
        get => _hasScanned;
        private set
        {
            if (SetField(ref _hasScanned, value))
            {
                RaiseSummaryChanges();
                OnPropertyChanged(nameof(HomeActionStatusText));
                OnPropertyChanged(nameof(CanRunSafeClean));
                OnPropertyChanged(nameof(CanRunDeepClean));
            }
        }
    }
    /// <summary>
    /// Raised as a summary input because the summary texts return the scanning message while this
    /// is true.
    /// </summary>
    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            if (SetField(ref _isScanning, value))
            {
                RaiseSummaryChanges();
                OnPropertyChanged(nameof(HomeActionStatusText));
            }
        }
    }
    public bool IsCleaning
    {
        get => _isCleaning;
        private set
        {
            if (SetField(ref _isCleaning, value))
            {
                RaiseSummaryChanges();
                OnPropertyChanged(nameof(HomeActionStatusText));
            }
        }
    }
    public bool IsLogExpanded
    {
        get => _isLogExpanded;
        set => SetField(ref _isLogExpanded, value);
    }
    /// <summary>
    /// Mirrors administrator status from UpdateAdminState. It raises no change itself;
    /// UpdateAdminState raises the two CanRun properties and re-queries the commands instead.
    /// </summary>
    public bool CanClean { get; private set; }
    public string LastScanTimeText
    {
        get => _lastScanTimeText;
        set => SetField(ref _lastScanTimeText, value);
    }
    public long LastReleasedBytes
    {
        get => _lastReleasedBytes;
        private set
        {
            if (SetField(ref _lastReleasedBytes, value))
            {
                OnPropertyChanged(nameof(HomeActionStatusText));
            }
        }
    }
    /// <summary>
    /// A new total re-raises all summaries, because the scan summary texts include it.
    /// </summary>
    public long TotalCleanableBytes
    {
        get => _totalCleanableBytes;
        set
        {
            if (SetField(ref _totalCleanableBytes, value))
            {
                RaiseSummaryChanges();
            }
        }
    }
    public DiskStatusInfo DiskStatus
    {
        get => _diskStatus;
        private set => SetField(ref _diskStatus, value);
    }
    /// <summary>
    /// The setter raises only FilteredLargeFileItems. SelectLargeFileCategory also raises the
    /// count, total and summary that depend on the filter.
    /// </summary>
    public string SelectedLargeFileCategory
    {
        get => _selectedLargeFileCategory;
        set
        {
            if (SetField(ref _selectedLargeFileCategory, value))
            {
                OnPropertyChanged(nameof(FilteredLargeFileItems));
            }
        }
    }
    /// <summary>
    /// Every chat summary switches between the WeChat and QQ groups on this index, so each is
    /// raised here.
    /// </summary>
    public int SelectedChatTabIndex
    {
        get => _selectedChatTabIndex;
        set
        {
            if (SetField(ref _selectedChatTabIndex, value))
            {
                OnPropertyChanged(nameof(IsWeChatChatTab));
                OnPropertyChanged(nameof(CurrentChatTitle));
                OnPropertyChanged(nameof(CurrentChatGroups));
                OnPropertyChanged(nameof(CurrentChatSelectedCountSummary));
                OnPropertyChanged(nameof(CurrentChatSelectedSizeSummary));
                OnPropertyChanged(nameof(HasCurrentChatSensitiveSelection));
            }
        }
    }
    /// <summary>
    /// Marks exactly one category selected by reference and rebuilds CleanFileGroups for the new
    /// key. Raising SlimCategories makes bound lists re-read the badges and flags.
    /// </summary>
    public NavigationItem? SelectedSlimCategory
    {
        get => _selectedSlimCategory;
        set
        {
            if (SetField(ref _selectedSlimCategory, value))
            {
                foreach (var item in SlimCategories)
                {
                    item.IsSelected = ReferenceEquals(item, value);
                }

                BuildCleanFileGroups();
                OnPropertyChanged(nameof(CurrentSlimCategoryTitle));
                OnPropertyChanged(nameof(SlimCategories));
            }
        }
    }
    /// <summary>
    /// Expanding the selected item's details sets IsDetailsExpanded, and CleanItem_PropertyChanged
    /// then assigns the same item back here. SetField finds no change, so the cycle stops after one
    /// pass.
    /// </summary>
    public CleanItem? SelectedCleanItem
    {
        get => _selectedCleanItem;
        set
        {
            if (SetField(ref _selectedCleanItem, value))
            {
                SyncExpandedDetails(value);
                OnPropertyChanged(nameof(HasSelectedCleanItem));
            }
        }
    }
    /// <summary>
    /// Besides raising every page flag and the current page model, entering some pages starts side
    /// work. The VIP page sends a telemetry event. The large-file page and the settings page start
    /// loading their ad slots without waiting, so each slot property updates whenever its response
    /// arrives.
    /// </summary>
    public NavigationItem? SelectedNavigationItem
    {
        get => _selectedNavigationItem;
        set
        {
            if (SetField(ref _selectedNavigationItem, value))
            {
                OnPropertyChanged(nameof(CurrentPageViewModel));
                OnPropertyChanged(nameof(IsHomePage));
                OnPropertyChanged(nameof(IsSystemCleanPage));
                OnPropertyChanged(nameof(IsPrivacyCleanPage));
                OnPropertyChanged(nameof(IsLargeFilesPage));
                OnPropertyChanged(nameof(IsSpaceAnalysisPage));
                OnPropertyChanged(nameof(IsDuplicateFilesPage));
                OnPropertyChanged(nameof(IsAppDataMigrationPage));
                OnPropertyChanged(nameof(IsDeepActionsPage));
                OnPropertyChanged(nameof(IsChatCleanPage));
                OnPropertyChanged(nameof(IsDownloadsCleanPage));
                OnPropertyChanged(nameof(IsCleanHistoryPage));
                OnPropertyChanged(nameof(IsVipPage));
                OnPropertyChanged(nameof(IsSettingsPage));
                if (value?.PageType == "Vip")
                {
                    TrackClientEvent("vip_page_open");
                }
                else if (value?.PageType == "LargeFiles")
                {
                    _ = LoadAdAsync("pc_large_file_header_right");
                }
                else if (value?.PageType == "Settings")
                {
                    _ = LoadAdAsync("pc_settings_header_right");
                    _ = LoadAdAsync("pc_settings_about_bottom");
                }
            }
        }
    }

    /// <summary>
    /// True for the four page types (large files, deep actions, chat, downloads) that this method
    /// lists.
    /// </summary>
    private static bool IsVipNavigation(NavigationItem item) =>
        item.PageType is "LargeFiles" or "DeepActions" or "ChatClean" or "DownloadsClean";

    /// <summary>
    /// Each view is replaced as a whole over a new list rather than updated in place, so only the
    /// PropertyChanged raised after each rebuild refreshes the bound lists.
    /// </summary>
    public ICollectionView RecommendedItemsView { get; private set; } = null!;
    public ICollectionView CautiousItemsView { get; private set; } = null!;
    public ICollectionView CheckOnlyItemsView { get; private set; } = null!;
    public ICollectionView SafeRiskItemsView { get; private set; } = null!;
    public ICollectionView LowRiskItemsView { get; private set; } = null!;
    public ICollectionView MediumRiskItemsView { get; private set; } = null!;
    public ICollectionView HighRiskItemsView { get; private set; } = null!;
    public bool IsHomePage => SelectedNavigationItem?.PageType == "Home";
    public bool IsSystemCleanPage => SelectedNavigationItem?.PageType == "SystemClean";
    public bool IsPrivacyCleanPage => SelectedNavigationItem?.PageType == "PrivacyClean";
    public bool IsLargeFilesPage => SelectedNavigationItem?.PageType == "LargeFiles";
    public bool IsSpaceAnalysisPage => SelectedNavigationItem?.PageType == "SpaceAnalysis";
    public bool IsDuplicateFilesPage => SelectedNavigationItem?.PageType == "DuplicateFiles";
    public bool IsAppDataMigrationPage => SelectedNavigationItem?.PageType == "AppDataMigration";
    public bool IsDeepActionsPage => SelectedNavigationItem?.PageType == "DeepActions";
    public bool IsChatCleanPage => SelectedNavigationItem?.PageType == "ChatClean";
    public bool IsDownloadsCleanPage => SelectedNavigationItem?.PageType == "DownloadsClean";
    public bool IsCleanHistoryPage => SelectedNavigationItem?.PageType == "CleanHistory";
    public bool IsVipPage => SelectedNavigationItem?.PageType == "Vip";
    public bool IsSettingsPage => SelectedNavigationItem?.PageType == "Settings";

    /// <summary>
    /// The history, VIP and settings pages have no page model of their own and bind to this
    /// instance. A null or unknown PageType falls back to the home model.
    /// </summary>
    public object CurrentPageViewModel => SelectedNavigationItem?.PageType switch
    {
        "Home" => _homeViewModel,
        "SystemClean" => _systemCleanPageViewModel,
        "PrivacyClean" => _privacyCleanPageViewModel,
        "LargeFiles" => _largeFilePageViewModel,
        "SpaceAnalysis" => _spaceAnalysisViewModel,
        "DuplicateFiles" => _duplicateFilePageViewModel,
        "AppDataMigration" => _appDataMigrationViewModel,
        "DeepActions" => _deepCleanActionsViewModel,
        "ChatClean" => _chatCleanPageViewModel,
        "DownloadsClean" => _downloadsPageViewModel,
        "CleanHistory" => this,
        "Vip" => this,
        "Settings" => this,
        _ => _homeViewModel
    };
    public bool HasSelectedCleanItem => SelectedCleanItem is not null;
    public bool HasFailed => !string.IsNullOrWhiteSpace(_lastScanFailureMessage);
    public bool HasLargeFileScanCompleted => _hasLargeFileScanCompleted;
    /// <summary>
    /// Counts completed items that have bytes or a meaningful result, and also failed items, so
    /// failures are counted as found.
    /// </summary>
    public int FoundItemCount => CleanItems.Count(IsMeaningfulCleanItem);
    public int SelectedItemCount => CleanItems.Count(item => item.IsSelected);
    public long SelectedCleanableBytes => CleanItems.Where(item => item.IsSelected).Sum(item => item.EstimatedSizeBytes);
    /// <summary>
    /// Compares the profile's risk text, not the mapped CleanRiskLevel enum.
    /// </summary>
    public int HighRiskCount => CleanItems.Count(item => item.RiskLevel == "高风险");
    /// <summary>
    /// Both gates are the same: administrator rights, at least one finished scan, not busy, and a
    /// selected item that is completed, has bytes and is allowed. The deep clean differs only in
    /// CleanAsync.
    /// </summary>
    public bool CanRunSafeClean => CanClean && HasScanned && !IsBusy && HasSelectedActionableItems;
    public bool CanRunDeepClean => CanClean && HasScanned && !IsBusy && HasSelectedActionableItems;
    public string ScanResultSummary => BuildScanSummaryText();
    public string SlimHeroSummary => BuildSlimHeroSummaryText();
    public string CurrentSlimCategoryTitle => SelectedSlimCategory?.Title ?? "系统清理";
    public string SlimMoveTargetText => $"默认路径：{TransferRootPath}";
    /// <summary>
    /// Warning below 20 GiB free or a free rate under 15; severe below 10 GiB or under 8. FreeRate
    /// comes from DiskStatusInfo, so either condition alone triggers the flag.
    /// </summary>
    public bool IsDiskSpaceWarning => DiskStatus.FreeBytes < 20L * 1024 * 1024 * 1024 || DiskStatus.FreeRate < 15;
    public bool IsDiskSpaceSevereWarning => DiskStatus.FreeBytes < 10L * 1024 * 1024 * 1024 || DiskStatus.FreeRate < 8;
    public string DiskSpaceWarningText => IsDiskSpaceSevereWarning
        ? "C盘空间严重不足，可能影响系统运行。"
        : "C盘可用空间偏低，建议清理。";
    /// <summary>
    /// Severe: max(20 GiB − free, 10 GiB); for example, 4 GiB free gives 16 GiB. Warning: max(20
    /// GiB − free, 6 GiB); 18 GiB free gives 6 GiB. When the rate alone triggers with more than 20
    /// GiB free, the difference is negative and the floor applies.
    /// </summary>
    public string DiskSpaceRecommendedReleaseText => IsDiskSpaceSevereWarning
        ? $"建议尽快释放至少 {DiskScannerService.FormatSize(Math.Max(20L * 1024 * 1024 * 1024 - DiskStatus.FreeBytes, 10L * 1024 * 1024 * 1024))}"
        : (IsDiskSpaceWarning
            ? $"建议释放约 {DiskScannerService.FormatSize(Math.Max(20L * 1024 * 1024 * 1024 - DiskStatus.FreeBytes, 6L * 1024 * 1024 * 1024))}"
            : "当前可用空间状态正常");
    public Visibility DiskSpaceWarningVisibility => IsDiskSpaceWarning ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Reads only CleanFileGroups, so these three values describe the slim category that is
    /// currently selected, not every item.
    /// </summary>
    public bool HasSelectedRiskItems => CleanFileGroups.SelectMany(group => group.Items).Any(item => item.IsSelected &&
        item.RiskLevel is CleanRiskLevel.Medium or CleanRiskLevel.High);
    public string SelectedCountSummary => $"已选择 {CleanFileGroups.SelectMany(group => group.Items).Count(item => item.IsSelected)} 项";
    public string SelectedSizeSummary => $"已选中 {DiskScannerService.FormatSize(CleanFileGroups.SelectMany(group => group.Items).Where(item => item.IsSelected).Sum(item => item.SizeBytes))}";

    /// <summary>
    /// Each read builds new groups and rows, each hooked to CleanFileItem_PropertyChanged.
    /// Dependent totals such as SystemCleanTotalBytes rebuild them again, and row selection agrees
    /// across reads because it is copied from CleanItems.
    /// </summary>
    public IEnumerable<CleanFileGroup> SystemCleanGroups => CreateSystemCleanGroups();
    public long SystemCleanTotalBytes => SystemCleanGroups.Sum(group => group.TotalSizeBytes);
    public string SystemCleanSummary => $"系统清理发现 {DiskScannerService.FormatSize(SystemCleanTotalBytes)}";
    public bool HasSystemCleanHighRisk => SystemCleanGroups.SelectMany(group => group.Items).Any(item => item.IsSelected && item.RiskLevel == CleanRiskLevel.High);

    public IEnumerable<CleanFileGroup> PrivacyCleanGroups => CreatePrivacyGroups();
    public long PrivacyCleanTotalBytes => PrivacyCleanGroups.Sum(group => group.TotalSizeBytes);
    public int PrivacyCleanItemCount => PrivacyCleanGroups.SelectMany(group => group.Items).Count();
    public string PrivacyCleanSummary => $"发现 {PrivacyCleanItemCount} 项隐私痕迹，可释放 {DiskScannerService.FormatSize(PrivacyCleanTotalBytes)}";
    public bool HasPrivacySensitiveSelection => PrivacyCleanGroups.SelectMany(group => group.Items).Any(item => item.IsSelected &&
        (item.IsPrivacyRelated || item.NeedConfirm));
    /// <summary>
    /// Depends only on item keys, not on scan results, so it counts every catalogue entry whose key
    /// IsPrivacySensitiveItem lists.
    /// </summary>
    public int PrivacyRiskCount => CleanItems.Count(item => IsPrivacySensitiveItem(item));
    public bool HasPrivacyRiskWarning => PrivacyRiskCount > 0;
    public string PrivacyRiskSummaryText => PrivacyRiskCount > 0
        ? $"发现 {PrivacyRiskCount} 项隐私痕迹，建议检查。"
        : "暂未发现明显隐私痕迹。";

    public IEnumerable<CleanFileGroup> WeChatCleanGroups => CreateWeChatGroups();
    public long WeChatCleanTotalBytes => WeChatCleanGroups.Sum(group => group.TotalSizeBytes);
    public string WeChatCleanSummary => $"微信占用 {DiskScannerService.FormatSize(WeChatCleanTotalBytes)}";
    public bool HasWeChatSensitiveSelection => WeChatCleanGroups.SelectMany(group => group.Items).Any(item => item.IsSelected && item.NeedConfirm);

    public IEnumerable<CleanFileGroup> QQCleanGroups => CreateQQGroups();
    public long QQCleanTotalBytes => QQCleanGroups.Sum(group => group.TotalSizeBytes);
    public string QQCleanSummary => $"QQ占用 {DiskScannerService.FormatSize(QQCleanTotalBytes)}";
    public bool HasQQSensitiveSelection => QQCleanGroups.SelectMany(group => group.Items).Any(item => item.IsSelected && item.NeedConfirm);
    /// <summary>
    /// Tab 0 is WeChat; any other index means QQ.
    /// </summary>
    public bool IsWeChatChatTab => SelectedChatTabIndex == 0;
    public string CurrentChatTitle => IsWeChatChatTab ? WeChatCleanSummary : QQCleanSummary;
    public IEnumerable<CleanFileGroup> CurrentChatGroups => IsWeChatChatTab ? WeChatCleanGroups : QQCleanGroups;
    public string CurrentChatSelectedCountSummary => $"已选择 {CurrentChatGroups.SelectMany(group => group.Items).Count(item => item.IsSelected)} 项";
    public string CurrentChatSelectedSizeSummary => $"已选中 {DiskScannerService.FormatSize(CurrentChatGroups.SelectMany(group => group.Items).Where(item => item.IsSelected).Sum(item => item.SizeBytes))}";
    public bool HasCurrentChatSensitiveSelection => CurrentChatGroups.SelectMany(group => group.Items).Any(item => item.IsSelected && (item.NeedConfirm || item.IsPrivacyRelated));

    public string SmartAdviceBanner => "建议优先处理系统临时文件与浏览器缓存，既安全又容易释放空间。";
    public string HomeActionStatusText => BuildHomeActionStatusText();
    public int SystemCleanSelectedCount => SystemCleanGroups.SelectMany(group => group.Items).Count(item => item.IsSelected);
    public long SystemCleanSelectedBytes => SystemCleanGroups.SelectMany(group => group.Items).Where(item => item.IsSelected).Sum(item => item.SizeBytes);
    public string SystemCleanSelectedSummary => $"已选择 {SystemCleanSelectedCount} 项 · {DiskScannerService.FormatSize(SystemCleanSelectedBytes)}";
    public int PrivacyCleanSelectedCount => PrivacyCleanGroups.SelectMany(group => group.Items).Count(item => item.IsSelected);
    public long PrivacyCleanSelectedBytes => PrivacyCleanGroups.SelectMany(group => group.Items).Where(item => item.IsSelected).Sum(item => item.SizeBytes);
    public string PrivacyCleanSelectedSummary => $"已选择 {PrivacyCleanSelectedCount} 项 · {DiskScannerService.FormatSize(PrivacyCleanSelectedBytes)}";
    /// <summary>
    /// Count and total use the filtered list, so they follow the category chosen. Both are 0 until
    /// the first large-file analysis completes.
    /// </summary>
    public int LargeFileCount => HasLargeFileScanCompleted ? FilteredLargeFileItems.Count() : 0;
    public long LargeFileTotalBytes => HasLargeFileScanCompleted ? FilteredLargeFileItems.Sum(item => item.SizeBytes) : 0;
    public string LargeFileSummary => HasLargeFileScanCompleted
        ? (LargeFileCount == 0
            ? "未发现明显可释放项目"
            : $"发现 {LargeFileCount} 个大文件，共 {DiskScannerService.FormatSize(LargeFileTotalBytes)}")
        : "请先扫描，查看可释放空间";
    /// <summary>
    /// The selected count, bytes and sensitivity flag read the full LargeFileItems list, so
    /// selections hidden by the current category filter are still included.
    /// </summary>
    public int LargeFileSelectedCount => LargeFileItems.Count(item => item.IsSelected);
    public long LargeFileSelectedBytes => LargeFileItems.Where(item => item.IsSelected).Sum(item => item.SizeBytes);
    public string LargeFileSelectedSummary => $"已选择 {LargeFileSelectedCount} 项 · {DiskScannerService.FormatSize(LargeFileSelectedBytes)}";
    public bool HasLargeFileSensitiveSelection => LargeFileItems.Any(item => item.IsSelected &&
        (item.NeedConfirm || item.IsUserFile || item.IsFromDownloads));
    public bool HasCleanHistory => CleanHistoryRecords.Count > 0;
    /// <summary>
    /// Sorted largest first in both branches; "全部" skips the category match.
    /// </summary>
    public IEnumerable<LargeFileItem> FilteredLargeFileItems => HasLargeFileScanCompleted
        ? (SelectedLargeFileCategory == "全部"
            ? LargeFileItems.OrderByDescending(item => item.SizeBytes)
            : LargeFileItems.Where(item => item.Category == SelectedLargeFileCategory).OrderByDescending(item => item.SizeBytes))
        : Enumerable.Empty<LargeFileItem>();

    /// <summary>
    /// A logged-in state refreshes the profile through RunVipOperationAsync, which starts its own
    /// device session. Otherwise a quiet device login runs, with no status message on failure. The
    /// two telemetry calls follow in both cases, with the login result known.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (VipIsLoggedIn)
        {
            await RefreshVipProfileAsync();
        }
        else
        {
            await EnsureDeviceSessionAsync(quiet: true);
        }
        _telemetry.TrackFirstOpenIfNeeded(_vipState, new Dictionary<string, object?>
        {
            ["isAdmin"] = AdminService.IsAdministrator(),
            ["isLoggedIn"] = VipIsLoggedIn
        });
        TrackClientEvent("app_start", new Dictionary<string, object?>
        {
            ["isAdmin"] = AdminService.IsAdministrator(),
            ["isLoggedIn"] = VipIsLoggedIn
        });
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Builds one CleanItem per profile category, with placeholder texts until the first scan. Each
    /// item starts allowed and takes its default selection from the profile. Subscribing to each
    /// item is what keeps the summaries in step with checkbox changes.
    /// </summary>
    private void LoadItems()
    {
        CleanItems.Clear();
        foreach (var category in _profiles.GetCategories())
        {
            var cleanItem = new CleanItem
            {
                Key = category.Key,
                Name = category.Name,
                Description = category.Description,
                FileSource = category.FileSource,
                RiskLevel = category.RiskLevel,
                RiskDescription = category.RiskDescription,
                SuggestionAction = category.SuggestionAction,
                GroupName = category.GroupName,
                PrimaryPath = category.PrimaryPath,
                SampleFilesText = category.SampleFilesText,
                ModifiedRangeText = "待扫描",
                AffectsLoginStateText = category.AffectsLoginStateText,
                AffectsRollbackText = category.AffectsRollbackText,
                AutoCleanText = category.AutoCleanText,
                IconGlyph = category.IconGlyph,
                IsSelected = category.DefaultSelected,
                IsDeepClean = category.IsDeepClean,
                IsAllowed = true,
                FileCountText = "待扫描"
            };
            cleanItem.PropertyChanged += CleanItem_PropertyChanged;
            CleanItems.Add(cleanItem);
        }

        // The first item becomes selected, which also expands its details through
        // SyncExpandedDetails.
        SelectedCleanItem = CleanItems.FirstOrDefault();
        RaiseSummaryChanges();
    }

    /// <summary>
    /// The five keys here must match the cases in CreateCleanFileGroups and the keys
    /// BuildSlimCategoryBadges updates. Selecting the first entry builds its groups at once.
    /// </summary>
    private void BuildSlimCategories()
    {
        SlimCategories.Clear();
        SlimCategories.Add(new NavigationItem { Key = "SystemClean", Title = "系统与软件清理", Glyph = "\uE946", BadgeText = "--" });
        SlimCategories.Add(new NavigationItem { Key = "PrivacyClean", Title = "隐私清理", Glyph = "\uE72E", BadgeText = "--" });
        SlimCategories.Add(new NavigationItem { Key = "LargeFiles", Title = "大文件专清", Glyph = "\uE838", BadgeText = "--" });
        SlimCategories.Add(new NavigationItem { Key = "ChatClean", Title = "微信/QQ专清", Glyph = "\uE8BD", BadgeText = "--" });
        SlimCategories.Add(new NavigationItem { Key = "DownloadPackages", Title = "下载与安装包", Glyph = "\uE896", BadgeText = "--" });
        SelectedSlimCategory = SlimCategories.FirstOrDefault();
    }

    /// <summary>
    /// System bytes sum seven listed keys. The privacy badge shows the FileCount of the three
    /// browser keys rather than bytes. The large-file badge sums every LargeFileItem regardless of
    /// filter. The chat badge sums every key starting with "WeChat" or "QQ". Downloads comes from
    /// EstimateCategoryBytes.
    /// </summary>
    private void BuildSlimCategoryBadges()
    {
        var systemBytes = CleanItems.Where(item => item.Key is "WindowsTemp" or "UserTemp" or "RecycleBin" or "ThumbnailCache" or "WindowsUpdateCleanup" or "DeliveryOptimization" or "WindowsLogsTemp").Sum(item => item.EstimatedSizeBytes);
        var privacyCount = CleanItems.Where(item => item.Key is "EdgeCache" or "ChromeCache" or "BrowserHistoryCookies").Sum(item => item.FileCount);
        var largeFileBytes = LargeFileItems.Sum(item => item.SizeBytes);
        var chatBytes = CleanItems.Where(item => item.Key.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase) || item.Key.StartsWith("QQ", StringComparison.OrdinalIgnoreCase)).Sum(item => item.EstimatedSizeBytes);
        var downloadBytes = EstimateCategoryBytes("DownloadPackages");

        UpdateSlimBadge("SystemClean", systemBytes, asCount: false, preferMb: false);
        UpdateSlimBadge("PrivacyClean", privacyCount, asCount: true, preferMb: false);
        UpdateSlimBadge("LargeFiles", largeFileBytes, asCount: false, preferMb: false);
        UpdateSlimBadge("ChatClean", chatBytes, asCount: false, preferMb: false);
        UpdateSlimBadge("DownloadPackages", downloadBytes, asCount: false, preferMb: false);

        // The home badge shows the scanner's total. The history badge counts records. The settings
        // badge passes 0 with emptyWhenZero, so it stays blank instead of "--".
        UpdateNavigationBadge("Home", TotalCleanableBytes, asCount: false, preferMb: false);
        UpdateNavigationBadge("SystemClean", systemBytes, asCount: false, preferMb: false);
        UpdateNavigationBadge("PrivacyClean", privacyCount, asCount: true, preferMb: false);
        UpdateNavigationBadge("LargeFiles", largeFileBytes, asCount: false, preferMb: false);
        UpdateNavigationBadge("ChatClean", chatBytes, asCount: false, preferMb: false);
        UpdateNavigationBadge("DownloadPackages", downloadBytes, asCount: false, preferMb: false);
        UpdateNavigationBadge("CleanHistory", CleanHistoryRecords.Count, asCount: true, preferMb: false);
        UpdateNavigationBadge("Settings", 0, asCount: false, preferMb: false, emptyWhenZero: true);
    }

    /// <summary>
    /// Paths up to 42 characters are returned as they are. A longer path keeps its first 18 and
    /// last 20 characters around "...", so a 60-character path is shown in 41 characters.
    /// </summary>
    private static string BuildDisplayPath(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath) || fullPath.Length <= 42)
        {
            return fullPath;
        }

        return $"{fullPath[..18]}...{fullPath[^20..]}";
    }

    /// <summary>
    /// Only the %USERNAME% token is replaced, case-insensitively; any other environment tokens stay
    /// as written.
    /// </summary>
    private static string ExpandUserPath(string path)
    {
        return path
            .Replace("%USERNAME%", Environment.UserName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The date is chosen from the risk text alone as a fixed offset back from now, for example 45
    /// days for "高风险"; it is not read from any file.
    /// </summary>
    private static DateTime EstimateLastModified(string riskLevel)
    {
        return riskLevel switch
        {
            "高风险" => DateTime.Now.AddDays(-45),
            "中风险" => DateTime.Now.AddDays(-20),
            "低风险" => DateTime.Now.AddDays(-12),
            _ => DateTime.Now.AddDays(-5)
        };
    }

    /// <summary>
    /// Unknown or "安全" risk text gives no last-used date at all.
    /// </summary>
    private static DateTime? EstimateLastUsed(string riskLevel)
    {
        return riskLevel switch
        {
            "高风险" => DateTime.Now.AddDays(-10),
            "中风险" => DateTime.Now.AddDays(-6),
            "低风险" => DateTime.Now.AddDays(-3),
            _ => null
        };
    }

    /// <summary>
    /// Any text other than the three listed risk labels maps to Safe, including an empty string.
    /// </summary>
    private static CleanRiskLevel MapRiskLevel(string riskLevel) => riskLevel switch
    {
        "高风险" => CleanRiskLevel.High,
        "中风险" => CleanRiskLevel.Medium,
        "低风险" => CleanRiskLevel.Low,
        _ => CleanRiskLevel.Safe
    };

    /// <summary>
    /// The profile's wording maps onto differently named enum values: "谨慎清理" becomes 谨慎处理 and
    /// "不建议自动清理" becomes 不建议删除. Any unlisted text becomes 建议清理.
    /// </summary>
    private static CleanSuggestAction MapSuggestAction(string suggestAction) => suggestAction switch
    {
        "建议检查" => CleanSuggestAction.建议检查,
        "建议迁移" => CleanSuggestAction.建议迁移,
        "谨慎清理" => CleanSuggestAction.谨慎处理,
        "不建议自动清理" => CleanSuggestAction.不建议删除,
        _ => CleanSuggestAction.建议清理
    };

    /// <summary>
    /// The checks run in order and the first match wins. "EdgeCookies" gives "Edge" because the
    /// Edge check runs before the Cookie check, and "BrowserHistoryCookies" reaches the generic
    /// browser label.
    /// </summary>
    private static string ResolveSourceApp(CleanItem item)
    {
        if (item.Key.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase))
        {
            return "WeChat";
        }

        if (item.Key.StartsWith("QQ", StringComparison.OrdinalIgnoreCase))
        {
            return "QQ";
        }

        if (item.Key.Contains("Edge", StringComparison.OrdinalIgnoreCase))
        {
            return "Edge";
        }

        if (item.Key.Contains("Chrome", StringComparison.OrdinalIgnoreCase))
        {
            return "Chrome";
        }

        if (item.Key.Contains("Cookie", StringComparison.OrdinalIgnoreCase) ||
            item.Key.Contains("History", StringComparison.OrdinalIgnoreCase))
        {
            return "浏览器";
        }

        return "Windows";
    }

    /// <summary>
    /// Arms are tried in order. The six chat-media keys get the backup warning first. Any other key
    /// starting with "WeChat" or "QQ" keeps its own RiskDescription before the cookie and history
    /// arms are reached.
    /// </summary>
    private static string BuildPrivacyAwareRiskMessage(CleanItem item) => item.Key switch
    {
        "WeChatChatImages" or "WeChatChatVideos" or "WeChatReceivedFiles" or
        "QQChatImages" or "QQChatVideos" or "QQReceivedFiles" => "可能删除本机聊天文件记录，请确认已备份。",
        _ when item.Key.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase) ||
               item.Key.StartsWith("QQ", StringComparison.OrdinalIgnoreCase) => item.RiskDescription,
        "ChromeCookies" or "EdgeCookies" or "BrowserHistoryCookies" => "清理后可能需要重新登录网站。",
        "ChromeHistory" or "EdgeHistory" => "浏览历史将被删除，存在隐私风险。",
        "RecentFiles" or "WindowsOpenHistory" => "会清除最近打开和使用痕迹。",
        _ => item.RiskDescription
    };

    /// <summary>
    /// Any value other than Safe, Low or Medium is shown as "高风险".
    /// </summary>
    private static string ToRiskLevelText(CleanRiskLevel level) => level switch
    {
        CleanRiskLevel.Safe => "安全",
        CleanRiskLevel.Low => "低风险",
        CleanRiskLevel.Medium => "中风险",
        _ => "高风险"
    };

    /// <summary>
    /// The enum members are themselves the display words, so ToString yields the text shown.
    /// </summary>
    private static string ToSuggestActionText(CleanSuggestAction action) => action.ToString();
    /// <summary>
    /// Does nothing when the key is not among SlimCategories, which is the case for log entries
    /// that arrive before BuildSlimCategories has run.
    /// </summary>
    private void UpdateSlimBadge(string key, long value, bool asCount, bool preferMb = false)
    {
        var target = SlimCategories.FirstOrDefault(item => item.Key == key);
        if (target is null)
        {
            return;
        }

        target.BadgeText = FormatBadgeText(value, asCount, preferMb);
        OnPropertyChanged(nameof(SlimCategories));
    }

    /// <summary>
    /// With emptyWhenZero, a zero or negative value gives an empty badge instead of the "--" that
    /// FormatBadgeText returns.
    /// </summary>
    private void UpdateNavigationBadge(string key, long value, bool asCount, bool preferMb = false, bool emptyWhenZero = false)
    {
        var target = MainNavigationItems.FirstOrDefault(nav => nav.Key == key);
        if (target is null)
        {
            return;
        }

        target.BadgeText = emptyWhenZero && value <= 0 ? string.Empty : FormatBadgeText(value, asCount, preferMb);
    }

    /// <summary>
    /// A value of 0 or less gives "--", and counts are shown as plain numbers. With preferMb, byte
    /// values under 1 GiB are shown in MB with one decimal, for example 524288000 gives "500 MB".
    /// Larger values, or any call without preferMb, use FormatSize.
    /// </summary>
    private static string FormatBadgeText(long value, bool asCount, bool preferMb = false)
    {
        if (value <= 0)
        {
            return "--";
        }

        if (asCount)
        {
            return value.ToString();
        }

        if (preferMb && value < 1024L * 1024 * 1024)
        {
            return $"{value / 1024d / 1024d:0.#} MB";
        }

        return DiskScannerService.FormatSize(value);
    }

    /// <summary>
    /// Only these two keys have values; any other key returns 0, which shows as "--". Downloads is
    /// the Downloads page's found total, 0 until that page has scanned (or is built: a log entry
    /// while the constructor runs already rebuilds the badges).
    /// </summary>
    private long EstimateCategoryBytes(string key)
    {
        return key switch
        {
            "ChatClean" => 7_689_207_808L,
            "DownloadPackages" => _downloadsPageViewModel?.TotalFoundSize ?? 0L,
            _ => 0L
        };
    }

    /// <summary>
    /// Matches the fixed list of history, cookie and chat-media keys, plus any key starting with
    /// "DownloadsSensitive".
    /// </summary>
    private static bool IsPrivacySensitiveItem(CleanItem item)
    {
        return item.Key is "ChromeHistory" or "ChromeCookies" or "EdgeHistory" or "EdgeCookies" or
               "RecentFiles" or "WindowsOpenHistory" or "WeChatChatImages" or "WeChatChatVideos" or
               "WeChatReceivedFiles" or "QQChatImages" or "QQChatVideos" or "QQReceivedFiles" ||
               item.Key.StartsWith("DownloadsSensitive", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsSensitiveDownloadKeyword(string pathOrName)
    {
        // Compares case-insensitively as substrings, so a keyword anywhere in the name counts.
        return SensitiveDownloadKeywords.Any(keyword => pathOrName.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Backs the two clean gates: a selected item counts only if it finished scanning with bytes
    /// and is allowed.
    /// </summary>
    private bool HasSelectedActionableItems =>
        CleanItems.Any(item => item.IsSelected && IsActionableCleanItem(item));

    private bool HasMeaningfulScanResults =>
        CleanItems.Any(IsMeaningfulCleanItem);

    private bool HasFailedScanItems =>
        CleanItems.Any(item => item.ScanStatus == ScanStatus.Failed);

    /// <summary>
    /// Covers items the scanner completed with no byte size but flagged as a meaningful result.
    /// Their presence keeps the status texts off the failure message.
    /// </summary>
    private bool HasSpecialEstimatedResults =>
        CleanItems.Any(item => item.ScanStatus == ScanStatus.Completed && item.EstimatedSizeBytes <= 0 && item.IsMeaningfulResult);

    /// <summary>
    /// Failed items count as meaningful so they stay visible in groups and counts. NotScanned,
    /// Scanning and Empty items are hidden, as are completed items with neither bytes nor a
    /// meaningful flag.
    /// </summary>
    private static bool IsMeaningfulCleanItem(CleanItem item)
    {
        return item.ScanStatus switch
        {
            ScanStatus.Completed => item.EstimatedSizeBytes > 0 || item.IsMeaningfulResult,
            ScanStatus.Failed => true,
            _ => false
        };
    }

    private static bool IsActionableCleanItem(CleanItem item)
    {
        return item.ScanStatus == ScanStatus.Completed && item.EstimatedSizeBytes > 0 && item.IsAllowed;
    }

    /// <summary>
    /// The checks run in order: not scanned yet, scanning, failures with nothing else to show,
    /// nothing found, then the found and selected totals. The failure text appears only when no
    /// item has a usable result.
    /// </summary>
    private string BuildScanSummaryText()
    {
        if (!HasScanned)
        {
            return "请先点击扫描，查看可释放空间。";
        }

        if (IsScanning)
        {
            return "正在扫描，请稍候...";
        }

        if (HasFailedScanItems && !HasMeaningfulScanResults && !HasSpecialEstimatedResults)
        {
            return string.IsNullOrWhiteSpace(_lastScanFailureMessage)
                ? "扫描失败，请重新扫描。"
                : $"扫描失败：{_lastScanFailureMessage}";
        }

        if (!HasMeaningfulScanResults)
        {
            return "未发现明显可释放项目。";
        }

        return $"发现 {DiskScannerService.FormatSize(TotalCleanableBytes)} 可释放，已勾选 {DiskScannerService.FormatSize(SelectedCleanableBytes)}。";
    }

    /// <summary>
    /// Same order of checks and texts as BuildScanSummaryText; only the final sentence lacks the
    /// closing full stop.
    /// </summary>
    private string BuildSlimHeroSummaryText()
    {
        if (!HasScanned)
        {
            return "请先点击扫描，查看可释放空间。";
        }

        if (IsScanning)
        {
            return "正在扫描，请稍候...";
        }

        if (HasFailedScanItems && !HasMeaningfulScanResults && !HasSpecialEstimatedResults)
        {
            return string.IsNullOrWhiteSpace(_lastScanFailureMessage)
                ? "扫描失败，请重新扫描。"
                : $"扫描失败：{_lastScanFailureMessage}";
        }

        if (!HasMeaningfulScanResults)
        {
            return "未发现明显可释放项目。";
        }

        return $"发现 {DiskScannerService.FormatSize(TotalCleanableBytes)} 可释放，已勾选 {DiskScannerService.FormatSize(SelectedCleanableBytes)}";
    }

    /// <summary>
    /// Scanning and cleaning take priority over everything else. After a clean, the released bytes
    /// are shown. Otherwise the detail text last passed to RefreshDiskStatus is shown.
    /// </summary>
    private string BuildHomeActionStatusText()
    {
        if (IsScanning)
        {
            return "正在扫描，请稍候...";
        }

        if (IsCleaning)
        {
            return "正在清理，请勿关闭程序...";
        }

        if (!HasScanned)
        {
            return "请先扫描";
        }

        if (HasFailedScanItems && !HasMeaningfulScanResults && !HasSpecialEstimatedResults)
        {
            return string.IsNullOrWhiteSpace(_lastScanFailureMessage)
                ? "扫描失败，请重新扫描"
                : $"扫描失败：{_lastScanFailureMessage}";
        }

        if (!HasMeaningfulScanResults)
        {
            return "未发现明显可释放项目";
        }

        if (LastReleasedBytes > 0)
        {
            return $"本次已释放 {DiskScannerService.FormatSize(LastReleasedBytes)} 空间";
        }

        return DiskStatus.CurrentStateDetail;
    }

    /// <summary>
    /// Home alerts on low disk space, the privacy entry on any privacy-key item, and the chat entry
    /// when a "WeChat" or "QQ" item has a meaningful result. Every other entry has its alert
    /// cleared.
    /// </summary>
    private void UpdateNavigationAlerts()
    {
        foreach (var item in MainNavigationItems)
        {
            item.ShowAlert = item.Key switch
            {
                "Home" => IsDiskSpaceWarning,
                "PrivacyClean" => HasPrivacyRiskWarning,
                "ChatClean" => CleanItems.Any(cleanItem =>
                    (cleanItem.Key.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase) ||
                     cleanItem.Key.StartsWith("QQ", StringComparison.OrdinalIgnoreCase)) &&
                    IsMeaningfulCleanItem(cleanItem)),
                _ => false
            };
        }
    }

    private void SelectSlimCategory(object? parameter)
    {
        if (parameter is NavigationItem item)
        {
            SelectedSlimCategory = item;
        }
    }

    private void SelectLargeFileCategory(object? parameter)
    {
        // Strings outside LargeFileCategories are ignored. Besides the filter itself, the count,
        // total and summary are raised here, because the property setter does not raise them.
        if (parameter is string category && LargeFileCategories.Contains(category))
        {
            SelectedLargeFileCategory = category;
            OnPropertyChanged(nameof(LargeFileCount));
            OnPropertyChanged(nameof(LargeFileTotalBytes));
            OnPropertyChanged(nameof(LargeFileSummary));
        }
    }

    /// <summary>
    /// Clears the groups first, so with no category selected the list stays empty.
    /// </summary>
    private void BuildCleanFileGroups()
    {
        CleanFileGroups.Clear();
        if (SelectedSlimCategory is null)
        {
            return;
        }

        foreach (var group in CreateCleanFileGroups(SelectedSlimCategory.Key))
        {
            CleanFileGroups.Add(group);
        }
    }

    /// <summary>
    /// An unknown key gives no groups.
    /// </summary>
    private IEnumerable<CleanFileGroup> CreateCleanFileGroups(string categoryKey) => categoryKey switch
    {
        "SystemClean" => CreateSystemCleanGroups(),
        "PrivacyClean" => CreatePrivacyGroups(),
        "LargeFiles" => CreateLargeFileGroups(),
        "ChatClean" => CreateChatGroups(),
        "DownloadPackages" => CreateDownloadGroups(),
        _ => Array.Empty<CleanFileGroup>()
    };

    private IEnumerable<CleanFileGroup> CreateChatGroups()
    {
        return CreateWeChatGroups().Concat(CreateQQGroups());
    }

    /// <summary>
    /// Each group covers one key. CreateCleanItemGroup keeps only meaningful items, and the final
    /// filter drops groups left empty, so unscanned or empty items produce no row.
    /// </summary>
    private IEnumerable<CleanFileGroup> CreateSystemCleanGroups()
    {
        return new[]
        {
            CreateCleanItemGroup("当前用户 Temp", "系统清理", "当前用户临时缓存。", CleanItems.Where(item => item.Key == "UserTemp"), "系统缓存"),
            CreateCleanItemGroup("Windows Temp", "系统清理", "Windows 运行临时文件。", CleanItems.Where(item => item.Key == "WindowsTemp"), "系统缓存"),
            CreateCleanItemGroup("回收站", "系统清理", "已删除但仍占用空间的内容。", CleanItems.Where(item => item.Key == "RecycleBin"), "系统缓存"),
            CreateCleanItemGroup("Windows Update 缓存", "系统清理", "仅通过 DISM 进行系统更新清理。", CleanItems.Where(item => item.Key == "WindowsUpdateCleanup"), "系统更新"),
            CreateCleanItemGroup("Delivery Optimization 缓存", "系统清理", "Windows 下载优化缓存。", CleanItems.Where(item => item.Key == "DeliveryOptimization"), "系统更新"),
            CreateCleanItemGroup("Windows 日志", "系统清理", "系统日志与诊断记录。", CleanItems.Where(item => item.Key == "WindowsLogsTemp"), "日志文件"),
            CreateCleanItemGroup("DirectX Shader Cache", "系统清理", "显卡着色器缓存。", CleanItems.Where(item => item.Key == "DirectXCache"), "系统缓存"),
            CreateCleanItemGroup("缩略图缓存", "系统清理", "资源管理器缩略图缓存。", CleanItems.Where(item => item.Key == "ThumbnailCache"), "系统缓存"),
            CreateCleanItemGroup("MEMORY.DMP", "系统清理", "系统蓝屏后的完整内存转储。", CleanItems.Where(item => item.Key == "MemoryDump"), "系统缓存"),
            CreateCleanItemGroup("Minidump", "系统清理", "小型蓝屏故障记录。", CleanItems.Where(item => item.Key == "Minidump"), "系统缓存"),
            CreateCleanItemGroup("Windows.old", "系统清理", "旧系统回退文件，删除后无法回退。", CleanItems.Where(item => item.Key == "OldWindows"), "系统缓存")
        }.Where(group => group.Items.Count > 0);
    }

    /// <summary>
    /// ThumbnailCache also appears among the system groups. Both rows carry the same CleanItemKey,
    /// so ticking either one changes the same CleanItem.
    /// </summary>
    private IEnumerable<CleanFileGroup> CreatePrivacyGroups()
    {
        return new[]
        {
            CreateCleanItemGroup("Chrome 浏览器", "隐私清理", "Chrome 浏览缓存、历史与 Cookies。", CleanItems.Where(item => item.Key is "ChromeCache" or "ChromeHistory" or "ChromeCookies"), "浏览器缓存"),
            CreateCleanItemGroup("Edge 浏览器", "隐私清理", "Edge 浏览缓存、历史与 Cookies。", CleanItems.Where(item => item.Key is "EdgeCache" or "EdgeHistory" or "EdgeCookies"), "浏览器缓存"),
            CreateCleanItemGroup("系统使用痕迹", "隐私清理", "最近打开记录、临时打开痕迹、崩溃报告与应用临时日志。", CleanItems.Where(item => item.Key is "RecentFiles" or "WindowsOpenHistory" or "CrashDump" or "AppTempLogs" or "ThumbnailCache"), "系统痕迹")
        }.Where(group => group.Items.Count > 0);
    }

    private IEnumerable<CleanFileGroup> CreateWeChatGroups()
    {
        return new[]
        {
            CreateCleanItemGroup("聊天图片", "微信专清", "聊天图片默认不勾选，删除前请确认已备份。", CleanItems.Where(item => item.Key == "WeChatChatImages"), "聊天图片"),
            CreateCleanItemGroup("聊天视频", "微信专清", "聊天视频默认不勾选，删除后可能无法回看。", CleanItems.Where(item => item.Key == "WeChatChatVideos"), "聊天视频"),
            CreateCleanItemGroup("文件接收", "微信专清", "接收文件默认不勾选，建议先迁移再处理。", CleanItems.Where(item => item.Key == "WeChatReceivedFiles"), "文件接收"),
            CreateCleanItemGroup("缓存文件", "微信专清", "缓存文件可优先处理。", CleanItems.Where(item => item.Key == "WeChatCacheFiles"), "缓存文件"),
            CreateCleanItemGroup("日志文件", "微信专清", "日志文件不影响日常聊天。", CleanItems.Where(item => item.Key == "WeChatLogFiles"), "日志文件"),
            CreateCleanItemGroup("小程序缓存", "微信专清", "小程序缓存清理后会重新加载。", CleanItems.Where(item => item.Key == "WeChatMiniProgramCache"), "小程序缓存"),
            CreateCleanItemGroup("头像和表情缓存", "微信专清", "头像和表情会在需要时重新拉取。", CleanItems.Where(item => item.Key == "WeChatEmojiCache"), "头像和表情缓存")
        }.Where(group => group.Items.Count > 0);
    }

    private IEnumerable<CleanFileGroup> CreateQQGroups()
    {
        return new[]
        {
            CreateCleanItemGroup("聊天图片", "QQ专清", "聊天图片默认不勾选，建议确认后处理。", CleanItems.Where(item => item.Key == "QQChatImages"), "聊天图片"),
            CreateCleanItemGroup("聊天视频", "QQ专清", "聊天视频默认不勾选，删除后可能无法回看。", CleanItems.Where(item => item.Key == "QQChatVideos"), "聊天视频"),
            CreateCleanItemGroup("接收文件", "QQ专清", "接收文件默认不勾选，建议先迁移。", CleanItems.Where(item => item.Key == "QQReceivedFiles"), "接收文件"),
            CreateCleanItemGroup("缓存文件", "QQ专清", "缓存文件可优先处理。", CleanItems.Where(item => item.Key == "QQCacheFiles"), "缓存文件"),
            CreateCleanItemGroup("日志文件", "QQ专清", "日志文件不影响日常使用。", CleanItems.Where(item => item.Key == "QQLogFiles"), "日志文件"),
            CreateCleanItemGroup("表情缓存", "QQ专清", "表情和头像会在需要时重新加载。", CleanItems.Where(item => item.Key == "QQEmojiCache"), "表情缓存")
        }.Where(group => group.Items.Count > 0);
    }

    /// <summary>
    /// A downloads file goes only to the download group, because the user-file group excludes
    /// downloads. Files that are neither from downloads, system-protected, a program folder nor
    /// user files appear in no group.
    /// </summary>
    private IEnumerable<CleanFileGroup> CreateLargeFileGroups()
    {
        return new[]
        {
            CreateLargeFileGroup("下载目录", "大文件专清", LargeFileItems.Where(item => item.IsFromDownloads), "下载目录中的大型文件，默认建议人工检查。"),
            CreateLargeFileGroup("系统文件", "大文件专清", LargeFileItems.Where(item => item.IsSystemProtected), "系统保护文件仅展示说明，不可删除。"),
            CreateLargeFileGroup("软件目录", "大文件专清", LargeFileItems.Where(item => item.Type == "软件目录"), "大型软件目录建议通过卸载程序处理。"),
            CreateLargeFileGroup("用户文件", "大文件专清", LargeFileItems.Where(item => item.IsUserFile && !item.IsFromDownloads), "用户目录中的大文件建议迁移或人工确认。")
        }.Where(group => group.Items.Count > 0);
    }

    /// <summary>
    /// The rows are the Downloads page's found items; before that page has scanned there is no
    /// group.
    /// </summary>
    private IEnumerable<CleanFileGroup> CreateDownloadGroups()
    {
        // The root is built from the user-name token rather than from the profile folder; it only
        // seeds the group path before FinalizeGroup replaces it with the first item's path.
        var downloadsRoot = ExpandUserPath(@"C:\Users\%USERNAME%\Downloads");
        // RiskLevel, SuggestAction and PrimaryPath set here are overwritten by FinalizeGroup from
        // the items.
        var group = new CleanFileGroup
        {
            GroupName = "下载目录",
            Category = "下载与安装包",
            Description = "下载目录、安装包与压缩包默认不勾选，建议人工确认。",
            RiskLevel = CleanRiskLevel.Medium,
            SuggestAction = CleanSuggestAction.建议检查,
            IsExpanded = true,
            PrimaryPath = downloadsRoot,
            DisplayPath = BuildDisplayPath(downloadsRoot)
        };

        // Rows are copied from the downloads page's items without a CleanItemKey, so ticking one
        // changes only that row and never a CleanItem.
        foreach (var item in _downloadsPageViewModel.Items)
        {
            group.Items.Add(CreateManualCleanFileItem(item.Name, item.FullPath, item.FileType, item.SizeBytes, item.SourceApp, item.RiskLevel, item.RiskMessage, item.SuggestAction, item.CanAutoClean, item.NeedConfirm, item.IsPrivacyRelated, item.IsSystemProtected, item.LastModifiedTime, item.LastUsedTime));
        }

        // All entries start unselected, so this group never contributes to a default selection.
        FinalizeGroup(group);
        // Returns no group at all when the downloads page has found nothing.
        return new[] { group }.Where(downloadGroup => downloadGroup.Items.Count > 0);
    }

    /// <summary>
    /// Only meaningful CleanItems become rows. Each row keeps the item's key in CleanItemKey, which
    /// CleanFileItem_PropertyChanged uses to copy row ticks back to CleanItems.
    /// </summary>
    private CleanFileGroup CreateCleanItemGroup(string groupName, string category, string description, IEnumerable<CleanItem> items, string defaultFileType)
    {
        var group = new CleanFileGroup
        {
            GroupName = groupName,
            Category = category,
            Description = description,
            IsExpanded = true
        };

        foreach (var item in items.Where(IsMeaningfulCleanItem))
        {
            // The Windows Update item shows a fixed note in place of a path, since its group
            // description says it is cleaned only through DISM.
            var displayPath = item.Key == "WindowsUpdateCleanup" ? "通过 DISM 官方清理" : BuildDisplayPath(item.PrimaryPath);
            // NeedConfirm is true for the listed history, chat-media and rollback keys, for
            // anything not marked as auto-cleanable, and for medium or high risk. IsSelected is the
            // CleanItem's own, so the row shows what the clean takes.
            var fileItem = new CleanFileItem
            {
                CleanItemKey = item.Key,
                Name = item.Name,
                FullPath = item.PrimaryPath,
                DisplayPath = displayPath,
                FileType = string.IsNullOrWhiteSpace(item.FileSource) ? defaultFileType : item.FileSource,
                SizeBytes = item.EstimatedSizeBytes,
                HasScannedSize = item.ScanStatus == ScanStatus.Completed && item.EstimatedSizeBytes > 0,
                ScanStatus = item.ScanStatus,
                ScanDisplayText = item.EstimatedSizeText,
                LastModifiedTime = EstimateLastModified(item.RiskLevel),
                LastUsedTime = EstimateLastUsed(item.RiskLevel),
                RiskLevel = MapRiskLevel(item.RiskLevel),
                RiskMessage = BuildPrivacyAwareRiskMessage(item),
                SuggestAction = MapSuggestAction(item.SuggestionAction),
                CanAutoClean = item.Key != "WindowsUpdateCleanup" && item.AutoCleanText == "可自动清理",
                NeedConfirm = item.Key is "WindowsUpdateCleanup" or "OldWindows" or "Minidump" or "ChromeHistory" or "ChromeCookies" or "EdgeHistory" or "EdgeCookies" or "RecentFiles" or "BrowserHistoryCookies" or "WindowsOpenHistory" or "WeChatChatImages" or "WeChatChatVideos" or "WeChatReceivedFiles" or "QQChatImages" or "QQChatVideos" or "QQReceivedFiles" || item.AutoCleanText != "可自动清理" || item.RiskLevel is "中风险" or "高风险",
                IsPrivacyRelated = item.Key is "ChromeHistory" or "ChromeCookies" or "EdgeHistory" or "EdgeCookies" or "RecentFiles" or "WindowsOpenHistory" or "WeChatChatImages" or "WeChatChatVideos" or "WeChatReceivedFiles" or "QQChatImages" or "QQChatVideos" or "QQReceivedFiles" or "BrowserHistoryCookies",
                IsSystemProtected = false,
                SourceApp = ResolveSourceApp(item),
                IsSelected = item.IsSelected
            };

            // Hooking lets a tick on this row reach the CleanItem and refresh the group and
            // summary totals.
            HookCleanFileItem(fileItem);
            group.Items.Add(fileItem);
        }

        FinalizeGroup(group);
        return group;
    }

    /// <summary>
    /// Rows built here are never auto-cleanable, always need confirmation and start unselected.
    /// They carry no CleanItemKey, so their selection stays in the row.
    /// </summary>
    private CleanFileGroup CreateLargeFileGroup(string groupName, string category, IEnumerable<LargeFileItem> items, string description)
    {
        var group = new CleanFileGroup
        {
            GroupName = groupName,
            Category = category,
            Description = description,
            IsExpanded = true
        };

        foreach (var item in items)
        {
            // Protection is decided from the three file names at the end of the path, while
            // FileType below reads item.IsSystemProtected, which AddProtectedSystemFile sets for
            // the same files.
            var systemProtected = item.Path.EndsWith("pagefile.sys", StringComparison.OrdinalIgnoreCase) ||
                                  item.Path.EndsWith("hiberfil.sys", StringComparison.OrdinalIgnoreCase) ||
                                  item.Path.EndsWith("swapfile.sys", StringComparison.OrdinalIgnoreCase);
            // Downloads are checked before the type. A program folder gives Medium with 谨慎处理, a
            // downloaded archive gives Medium with 建议检查, a desktop video gives Low with 建议迁移, and
            // a page file gives High with 不建议删除.
            var risk = systemProtected
                ? CleanRiskLevel.High
                : item.Type switch
                {
                    _ when item.IsFromDownloads => CleanRiskLevel.Medium,
                    "软件目录" => CleanRiskLevel.Medium,
                    _ => CleanRiskLevel.Low
                };

            var action = systemProtected
                ? CleanSuggestAction.不建议删除
                : item.Type switch
                {
                    _ when item.IsFromDownloads => CleanSuggestAction.建议检查,
                    "软件目录" => CleanSuggestAction.谨慎处理,
                    _ => CleanSuggestAction.建议迁移
                };

            var fileItem = new CleanFileItem
            {
                Name = item.Name,
                FullPath = item.Path,
                DisplayPath = BuildDisplayPath(item.Path),
                FileType = item.Type switch
                {
                    _ when item.IsSystemProtected => "系统缓存",
                    _ when item.IsFromDownloads => "安装包",
                    "软件目录" => "应用缓存",
                    _ => "大文件"
                },
                SizeBytes = item.SizeBytes,
                HasScannedSize = true,
                LastModifiedTime = item.LastModifiedTime,
                LastUsedTime = item.IsFromDownloads ? DateTime.Now.AddDays(-8) : null,
                RiskLevel = risk,
                RiskMessage = systemProtected ? "系统保护，不可删除" : item.RiskDescription,
                SuggestAction = action,
                CanAutoClean = false,
                NeedConfirm = true,
                IsPrivacyRelated = false,
                IsSystemProtected = systemProtected,
                SourceApp = item.Type == "软件目录" ? "Windows" : item.IsFromDownloads ? "Downloads" : "Windows",
                IsSelected = false // 大文件默认不勾选
            };

            HookCleanFileItem(fileItem);
            group.Items.Add(fileItem);
        }

        FinalizeGroup(group);
        return group;
    }

    /// <summary>
    /// Rows from this factory always count as having a scanned size and start unselected, whatever
    /// the source item's own selection was.
    /// </summary>
    private CleanFileItem CreateManualCleanFileItem(
        string name,
        string fullPath,
        string fileType,
        long sizeBytes,
        string sourceApp,
        CleanRiskLevel riskLevel,
        string riskMessage,
        CleanSuggestAction suggestAction,
        bool canAutoClean,
        bool needConfirm,
        bool isPrivacyRelated,
        bool isSystemProtected,
        DateTime lastModified,
        DateTime? lastUsed)
    {
        var item = new CleanFileItem
        {
            Name = name,
            FullPath = fullPath,
            DisplayPath = BuildDisplayPath(fullPath),
            FileType = fileType,
            SizeBytes = sizeBytes,
            HasScannedSize = true,
            LastModifiedTime = lastModified,
            LastUsedTime = lastUsed,
            RiskLevel = riskLevel,
            RiskMessage = riskMessage,
            SuggestAction = suggestAction,
            CanAutoClean = canAutoClean,
            NeedConfirm = needConfirm,
            IsPrivacyRelated = isPrivacyRelated,
            IsSystemProtected = isSystemProtected,
            SourceApp = sourceApp,
            IsSelected = false
        };

        HookCleanFileItem(item);
        return item;
    }

    /// <summary>
    /// Derives every group total and flag from the rows, so it must run after all rows are added.
    /// Risk takes the highest level present, and the suggested action takes the first of 不建议删除,
    /// 谨慎处理, 建议迁移, 建议检查 found. For example, Low and Medium rows give Medium. An empty group gives
    /// Safe, 建议清理 and NotScanned.
    /// </summary>
    private void FinalizeGroup(CleanFileGroup group)
    {
        group.TotalSizeBytes = group.Items.Sum(item => item.SizeBytes);
        group.ItemCount = group.Items.Count;
        group.HasScannedSize = group.Items.Any(item => item.HasScannedSize);
        // The group path becomes the first row's path, or stays as set beforehand when the group
        // has no rows.
        group.PrimaryPath = group.Items.FirstOrDefault()?.FullPath ?? group.PrimaryPath;
        group.DisplayPath = string.IsNullOrWhiteSpace(group.PrimaryPath) ? group.DisplayPath : BuildDisplayPath(group.PrimaryPath);
        group.IsSelected = group.Items.Any(item => item.IsSelected);
        group.ScanStatus = DetermineGroupScanStatus(group.Items);
        group.ScanDisplayText = BuildGroupScanDisplayText(group);
        group.RiskLevel = group.Items.Any(item => item.RiskLevel == CleanRiskLevel.High)
            ? CleanRiskLevel.High
            : group.Items.Any(item => item.RiskLevel == CleanRiskLevel.Medium)
                ? CleanRiskLevel.Medium
                : group.Items.Any(item => item.RiskLevel == CleanRiskLevel.Low)
                    ? CleanRiskLevel.Low
                    : CleanRiskLevel.Safe;
        group.SuggestAction = group.Items.Any(item => item.SuggestAction == CleanSuggestAction.不建议删除)
            ? CleanSuggestAction.不建议删除
            : group.Items.Any(item => item.SuggestAction == CleanSuggestAction.谨慎处理)
                ? CleanSuggestAction.谨慎处理
                : group.Items.Any(item => item.SuggestAction == CleanSuggestAction.建议迁移)
                    ? CleanSuggestAction.建议迁移
                    : group.Items.Any(item => item.SuggestAction == CleanSuggestAction.建议检查)
                        ? CleanSuggestAction.建议检查
                        : CleanSuggestAction.建议清理;
    }

    private void HookCleanFileItem(CleanFileItem item)
    {
        item.PropertyChanged += CleanFileItem_PropertyChanged;
    }

    /// <summary>
    /// The first rule that matches wins: any completed row with bytes or a meaningful text, then
    /// any row scanning, any failed, all empty, all not scanned, and finally any completed. For
    /// example, one failed row and one completed 2 GB row give Completed, and Empty plus NotScanned
    /// rows give Empty.
    /// </summary>
    private static ScanStatus DetermineGroupScanStatus(IEnumerable<CleanFileItem> items)
    {
        var itemList = items.ToList();
        if (itemList.Count == 0)
        {
            return ScanStatus.NotScanned;
        }

        // Because && binds tighter than ||, this is (completed with bytes) or (completed with a
        // display text other than the two "nothing found" words).
        if (itemList.Any(item => item.ScanStatus == ScanStatus.Completed &&
                                 item.SizeBytes > 0 ||
                                 (item.ScanStatus == ScanStatus.Completed &&
                                  !string.IsNullOrWhiteSpace(item.ScanDisplayText) &&
                                  item.ScanDisplayText is not "无可释放" and not "未发现")))
        {
            return ScanStatus.Completed;
        }

        if (itemList.Any(item => item.ScanStatus == ScanStatus.Scanning))
        {
            return ScanStatus.Scanning;
        }

        if (itemList.Any(item => item.ScanStatus == ScanStatus.Failed))
        {
            return ScanStatus.Failed;
        }

        if (itemList.All(item => item.ScanStatus == ScanStatus.Empty))
        {
            return ScanStatus.Empty;
        }

        if (itemList.All(item => item.ScanStatus == ScanStatus.NotScanned))
        {
            return ScanStatus.NotScanned;
        }

        return itemList.Any(item => item.ScanStatus == ScanStatus.Completed)
            ? ScanStatus.Completed
            : ScanStatus.Empty;
    }

    /// <summary>
    /// A completed group with bytes shows the formatted total. Without bytes it borrows the first
    /// row text other than the two "nothing found" words, or shows "无可释放".
    /// </summary>
    private static string BuildGroupScanDisplayText(CleanFileGroup group)
    {
        return group.ScanStatus switch
        {
            ScanStatus.NotScanned => "待扫描",
            ScanStatus.Scanning => "扫描中...",
            ScanStatus.Failed => "扫描失败",
            ScanStatus.Empty => "未发现",
            ScanStatus.Completed => group.TotalSizeBytes > 0
                ? DiskScannerService.FormatSize(group.TotalSizeBytes)
                : group.Items.Select(item => item.ScanDisplayText)
                    .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text) && text is not "无可释放" and not "未发现") ?? "无可释放",
            _ => "待扫描"
        };
    }

    /// <summary>
    /// Each view wraps a list copied from CleanItems at this moment, so later membership changes
    /// show only after the next rebuild. Item property changes still show through the shared item
    /// objects.
    /// </summary>
    private void RebuildGroupedViews()
    {
        RecommendedItemsView = CollectionViewSource.GetDefaultView(CleanItems.Where(item => item.GroupName == "推荐清理").ToList());
        CautiousItemsView = CollectionViewSource.GetDefaultView(CleanItems.Where(item => item.GroupName == "谨慎清理").ToList());
        CheckOnlyItemsView = CollectionViewSource.GetDefaultView(CleanItems.Where(item => item.GroupName == "仅建议检查").ToList());
        OnPropertyChanged(nameof(RecommendedItemsView));
        OnPropertyChanged(nameof(CautiousItemsView));
        OnPropertyChanged(nameof(CheckOnlyItemsView));
    }

    /// <summary>
    /// Administrator status is checked again on each call. Without it, scanning still works but
    /// both clean gates stay false and a warning is shown.
    /// </summary>
    private void UpdateAdminState()
    {
        var isAdmin = AdminService.IsAdministrator();
        CanClean = isAdmin;
        AdminWarningMessage = isAdmin ? string.Empty : "当前未以管理员身份运行，可扫描，但清理操作暂时不可用。";
        OnPropertyChanged(nameof(CanRunSafeClean));
        OnPropertyChanged(nameof(CanRunDeepClean));
        RaiseCommandStates();
    }

    /// <summary>
    /// DiskStatus is replaced by a new object each time, which raises one change. Health is "良好"
    /// when free space exceeds 20% of the total, and the usage rate is 0 on a zero total. For
    /// example, 30 GB free of 200 GB is exactly 15%, so it shows "关注" with 85% used. Null state or
    /// detail keeps the previous text.
    /// </summary>
    private void RefreshDiskStatus(string? state = null, string? detail = null)
    {
        var (totalBytes, usedBytes, freeBytes) = _scanner.GetDriveInfo();
        DiskStatus = new DiskStatusInfo
        {
            HealthStatus = freeBytes > totalBytes * 0.2 ? "良好" : "关注",
            TotalBytes = totalBytes,
            UsedBytes = usedBytes,
            FreeBytes = freeBytes,
            UsageRate = totalBytes == 0 ? 0 : (double)usedBytes * 100 / totalBytes,
            TemperatureText = "未检测",
            CurrentState = state ?? DiskStatus.CurrentState,
            CurrentStateDetail = detail ?? DiskStatus.CurrentStateDetail
        };

        UpdateNavigationAlerts();
    }

    /// <summary>
    /// With showScanStatus false, used for the rescan after a clean, there is no scanning flag, no
    /// scan log lines, no telemetry and no status text change. IsBusy is still set and cleared. On
    /// failure, HasScanned and the previous results stay as they were.
    /// </summary>
    private async Task ScanAsync(bool clearReleaseMessage = true, bool showScanStatus = true)
    {
        try
        {
            IsBusy = true;
            _lastScanFailureMessage = string.Empty;
            if (showScanStatus)
            {
                IsScanning = true;
                RefreshDiskStatus("正在扫描", "正在扫描，请稍候...");
                _log.Info("开始扫描可释放项目");
                TrackClientEvent("scan_start", new Dictionary<string, object?> { ["module"] = "home" });
            }

            if (clearReleaseMessage)
            {
                LastReleasedBytes = 0;
            }

            // The live CleanItems collection is passed in, and the returned byte count becomes
            // TotalCleanableBytes.
            var cleanable = await _scanner.ScanAsync(CleanItems, CancellationToken.None);
            TotalCleanableBytes = cleanable;
            HasScanned = true;
            LastScanTimeText = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            // The per-item texts are filled before RebuildInsights, so the groups and advice built
            // there show the new counts and ranges.
            PopulateEstimateDetails();
            if (showScanStatus)
            {
                RefreshDiskStatus("已就绪", "已完成扫描，请选择需要处理的项目");
                _log.Info("扫描完成");
            }
            else
            {
                RefreshDiskStatus();
            }
            // Administrator status is checked again here in case it changed since startup.
            UpdateAdminState();
            RebuildInsights();
            BuildSlimCategoryBadges();
            BuildCleanFileGroups();
            if (showScanStatus)
            {
                TrackClientEvent("scan_complete", new Dictionary<string, object?>
                {
                    ["module"] = "home",
                    ["cleanableBytes"] = cleanable,
                    ["foundItemCount"] = FoundItemCount
                });
            }
        }
        catch (Exception exception)
        {
            _lastScanFailureMessage = UserFacingMessage.FromException(exception, "扫描未完成，请稍后重试。");
            RefreshDiskStatus("已就绪", _lastScanFailureMessage);
            _log.Error(exception.Message);
            if (showScanStatus)
            {
                TrackClientEvent("scan_failed", new Dictionary<string, object?> { ["module"] = "home" });
            }
        }
        finally
        {
            // IsScanning is cleared only when this call set it, and the final RaiseSummaryChanges
            // refreshes the texts for both success and failure.
            if (showScanStatus)
            {
                IsScanning = false;
            }
            IsBusy = false;
            RaiseSummaryChanges();
        }
    }

    /// <summary>
    /// Gives each item an estimated file count and texts that match its scan status. A sample text
    /// is filled only when the item has none yet, so once set it is kept on later scans.
    /// </summary>
    private void PopulateEstimateDetails()
    {
        foreach (var item in CleanItems)
        {
            item.FileCount = EstimateFileCount(item.EstimatedSizeBytes, item.RiskLevel);
            item.FileCountText = item.ScanStatus switch
            {
                ScanStatus.NotScanned => "待扫描",
                ScanStatus.Scanning => "扫描中...",
                ScanStatus.Failed => "扫描失败",
                ScanStatus.Empty => "未发现",
                ScanStatus.Completed when item.EstimatedSizeBytes > 0 => $"{item.FileCount} 项",
                ScanStatus.Completed when item.IsMeaningfulResult => item.EstimatedSizeText,
                ScanStatus.Completed => "无可释放",
                _ => "待扫描"
            };
            item.ModifiedRangeText = BuildModifiedRangeText(item);
            if (string.IsNullOrWhiteSpace(item.SampleFilesText))
            {
                item.SampleFilesText = BuildSampleFilesText(item);
            }
        }
    }

    /// <summary>
    /// The count is a size estimate, not an enumeration. Bytes are divided by 256, 64 or 24 MiB by
    /// risk and rounded to even. For example, 600 MiB at low risk gives 25, and 36 MiB gives 1.5,
    /// which rounds to 2. Any positive size gives at least 1.
    /// </summary>
    private static int EstimateFileCount(long sizeBytes, string riskLevel)
    {
        if (sizeBytes <= 0)
        {
            return 0;
        }

        var divisor = riskLevel switch
        {
            "高风险" => 256L * 1024 * 1024,
            "中风险" => 64L * 1024 * 1024,
            _ => 24L * 1024 * 1024
        };

        return Math.Max(1, (int)Math.Round(sizeBytes / (double)divisor));
    }

    /// <summary>
    /// Only the status is read; the date ranges shown are fixed texts chosen by risk level.
    /// </summary>
    private static string BuildModifiedRangeText(CleanItem item)
    {
        if (item.ScanStatus == ScanStatus.NotScanned)
        {
            return "待扫描";
        }

        if (item.ScanStatus == ScanStatus.Scanning)
        {
            return "扫描中...";
        }

        if (item.ScanStatus == ScanStatus.Failed)
        {
            return "扫描失败";
        }

        if (item.ScanStatus == ScanStatus.Empty)
        {
            return "未发现可处理内容";
        }

        if (item.ScanStatus == ScanStatus.Completed && item.EstimatedSizeBytes <= 0)
        {
            return item.IsMeaningfulResult ? "需进一步分析后确认范围" : "无可释放";
        }

        return item.RiskLevel switch
        {
            "高风险" => "最近 30 - 360 天",
            "中风险" => "最近 15 - 180 天",
            _ => "最近 1 - 60 天"
        };
    }

    /// <summary>
    /// Used only when the profile gave no sample text. Per-key examples are shown only for
    /// completed items with bytes; other statuses get explanatory text.
    /// </summary>
    private static string BuildSampleFilesText(CleanItem item)
    {
        if (item.ScanStatus is ScanStatus.NotScanned or ScanStatus.Scanning)
        {
            return "扫描后会显示该项目下的典型文件示例";
        }

        if (item.ScanStatus == ScanStatus.Failed)
        {
            return "扫描失败，请重试后查看该项目的典型文件示例";
        }

        if (item.ScanStatus == ScanStatus.Empty)
        {
            return "当前未发现需要处理的典型文件";
        }

        if (item.ScanStatus == ScanStatus.Completed && item.EstimatedSizeBytes <= 0)
        {
            return item.IsMeaningfulResult ? "该项目需进一步分析，清理前请手动确认。" : "当前未发现需要处理的典型文件";
        }

        return item.Key switch
        {
            "WindowsTemp" => "temp*.tmp、cab_*.tmp、更新安装残留",
            "UserTemp" => "应用临时缓存、解压残留、安装临时文件",
            "RecycleBin" => "已删除文档、图片、压缩包等回收站内容",
            "ThumbnailCache" => "thumbcache_*.db、iconcache_*.db",
            "ChromeCache" or "EdgeCache" => "Cache、Code Cache、GPUCache",
            "WindowsUpdateCleanup" => "下载的更新缓存、旧版补丁残留",
            "BrowserHistoryCookies" => "Cookies、History、Session Storage、Login Data",
            "OldWindows" => "旧系统文件、回退映像、旧版驱动与配置",
            _ => "常见缓存文件、临时日志、诊断残留"
        };
    }

    /// <summary>
    /// Returns without a message when not administrator or not scanned. A deep clean, or any
    /// selected allowed "WeChat"/"QQ" item, needs an active VIP checked with the server. Anything
    /// else needs only the follow unlock. Then the privacy, large-file, running-application and
    /// deep confirmations are asked in that order, and any refusal stops before IsBusy is set.
    /// </summary>
    private async Task CleanAsync(bool deep)
    {
        if (!CanClean || !HasScanned)
        {
            return;
        }

        var requiresVip = deep ||
                          CleanItems.Any(item => item.IsSelected && item.IsAllowed &&
                                                 (item.Key.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase) ||
                                                  item.Key.StartsWith("QQ", StringComparison.OrdinalIgnoreCase)));
        // The VIP branch is awaited because it refreshes the profile online; the basic branch is a
        // synchronous dialog check.
        if (requiresVip ? !await EnsureVipForPaidAction() : !EnsureFollowUnlockedForBasicClean())
        {
            return;
        }

        // Only these history, cookie and chat-media keys trigger the privacy confirmation, and
        // only selected ones are passed to the dialog.
        var selectedSensitivePrivacyItems = CleanItems
            .Where(item => item.IsSelected && item.Key is "BrowserHistoryCookies" or "ChromeHistory" or "ChromeCookies" or "EdgeHistory" or "EdgeCookies" or "WeChatChatImages" or "WeChatChatVideos" or "WeChatReceivedFiles" or "QQChatImages" or "QQChatVideos" or "QQReceivedFiles")
            .ToList();
        if (selectedSensitivePrivacyItems.Count > 0 && ConfirmPrivacyCleanRequest is not null &&
            !ConfirmPrivacyCleanRequest(selectedSensitivePrivacyItems))
        {
            RefreshDiskStatus("已就绪", "隐私清理已取消");
            return;
        }

        // Selected user or download files prompt the confirmation. The cleaner call below receives
        // only CleanItems.
        var selectedLargeFiles = LargeFileItems
            .Where(item => item.IsSelected && (item.IsUserFile || item.IsFromDownloads))
            .ToList();
        if (selectedLargeFiles.Count > 0 && ConfirmLargeFileCleanRequest is not null && !ConfirmLargeFileCleanRequest(selectedLargeFiles))
        {
            RefreshDiskStatus("已就绪", "大文件清理已取消");
            return;
        }

        // The process lookup runs only when a "WeChat" item is selected, and declining the prompt
        // cancels the whole clean, not just those items.
        if (CleanItems.Where(item => item.IsSelected && item.Key.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase)).ToList() is { Count: > 0 } &&
            IsAnyProcessRunning("WeChat", "Weixin", "WeChatAppEx") &&
            ConfirmAppRunningRequest is not null &&
            !ConfirmAppRunningRequest("微信"))
        {
            RefreshDiskStatus("已就绪", "微信专清已取消");
            return;
        }

        if (CleanItems.Where(item => item.IsSelected && item.Key.StartsWith("QQ", StringComparison.OrdinalIgnoreCase)).ToList() is { Count: > 0 } &&
            IsAnyProcessRunning("QQ", "QQScLauncher", "TIM") &&
            ConfirmAppRunningRequest is not null &&
            !ConfirmAppRunningRequest("QQ / TIM"))
        {
            RefreshDiskStatus("已就绪", "QQ 专清已取消");
            return;
        }

        if (deep)
        {
            // The dialog receives only the selected high-risk items and is asked even when that
            // list is empty.
            var selectedDeepItems = CleanItems.Where(item => item.IsSelected && item.RiskLevel == "高风险").ToList();
            if (ConfirmDeepCleanRequest is not null && !ConfirmDeepCleanRequest(selectedDeepItems))
            {
                RefreshDiskStatus("已就绪", "深度清理已取消");
                return;
            }
        }

        try
        {
            IsBusy = true;
            IsCleaning = true;
            IsLogExpanded = true;
            // The selected size is taken before cleaning because the rescan afterwards changes the
            // item sizes reported in telemetry.
            var selectedSizeBeforeClean = SelectedCleanableBytes;
            RefreshDiskStatus("正在清理", "正在清理，请勿关闭程序...");
            TrackClientEvent("clean_start", new Dictionary<string, object?>
            {
                ["mode"] = deep ? "deep" : "safe",
                ["selectedBytes"] = selectedSizeBeforeClean,
                ["selectedCount"] = CleanItems.Count(item => item.IsSelected)
            });
            // Progress reports are discarded; the clean cannot be cancelled because it is given
            // CancellationToken.None.
            var result = await _cleaner.CleanAsync(CleanItems, deep, new Progress<int>(_ => { }), CancellationToken.None);
            _log.Info("清理流程结束");
            LastReleasedBytes = result.ReleasedBytes;
            // The newest record goes first. This insert skips AddCleanHistoryRecord; the history
            // badge and flag refresh through the rescan's BuildSlimCategoryBadges and
            // RaiseSummaryChanges.
            CleanHistoryRecords.Insert(0, new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = deep ? "深度清理" : "安全清理",
                ReleasedBytes = LastReleasedBytes,
                CDriveFreeSpaceChangeBytes = result.CDriveFreeSpaceChangeBytes,
                ItemCount = CleanItems.Count(item => item.IsSelected),
                MovedCount = result.MovedFileCount,
                SkippedCount = result.SkippedFileCount,
                FailedCount = result.FailedFileCount,
                IssueSummary = CleanResultFormatter.BuildIssueSummary(result),
                Result = result.Success ? "已完成" : "部分完成"
            });
            // The rescan keeps LastReleasedBytes and the current status texts, so the result of
            // this clean is still shown afterwards.
            await ScanAsync(clearReleaseMessage: false, showScanStatus: false);
            // Written after the rescan so the final status shows the clean result.
            RefreshDiskStatus("清理完成", CleanResultFormatter.BuildCompactStatus(result));
            TrackClientEvent("clean_complete", new Dictionary<string, object?>
            {
                ["mode"] = deep ? "deep" : "safe",
                ["releasedBytes"] = LastReleasedBytes,
                ["failedCount"] = result.FailedFileCount,
                ["skippedCount"] = result.SkippedFileCount
            });
        }
        catch (Exception exception)
        {
            // A failure is still recorded, with zero released bytes and the count of items that
            // were selected.
            CleanHistoryRecords.Insert(0, new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = deep ? "深度清理" : "安全清理",
                ReleasedBytes = 0,
                ItemCount = CleanItems.Count(item => item.IsSelected),
                Result = "失败"
            });
            RefreshDiskStatus("已就绪", "清理失败，请检查日志");
            _log.Error(exception.Message);
            TrackClientEvent("clean_failed", new Dictionary<string, object?>
            {
                ["mode"] = deep ? "deep" : "safe"
            });
        }
        finally
        {
            IsCleaning = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// File enumeration runs on a worker thread through Task.Run. LargeFileItems is replaced after
    /// the await, back on the calling context, because bound collections must change there.
    /// </summary>
    private async Task RefreshLargeFileAnalysisAsync()
    {
        try
        {
            _lastScanFailureMessage = string.Empty;
            IsBusy = true;
            IsScanning = true;
            RefreshDiskStatus("正在扫描", "正在扫描，请稍候...");
            var result = await Task.Run(() =>
            {
                var items = new List<LargeFileItem>();
                // The Users root already covers Public and the current user's Downloads, Desktop
                // and Documents. Each root has its own 8000-file cap, so the later roots can add
                // files the first pass stopped before, and duplicates are removed below.
                ScanLargeFiles(items, Path.Combine("C:\\", "Users"));
                ScanLargeFiles(items, Path.Combine("C:\\", "Users", "Public"));
                ScanLargeFiles(items, Path.Combine("C:\\", "ProgramData"));
                ScanLargeFiles(items, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
                ScanLargeFiles(items, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs"));
                ScanLargeFiles(items, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "Download"));
                ScanLargeFiles(items, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
                ScanLargeFiles(items, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                ScanLargeFiles(items, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
                // These three files are added when they exist, marked protected, whether or not
                // the enumeration above found them.
                AddProtectedSystemFile(items, @"C:\pagefile.sys");
                AddProtectedSystemFile(items, @"C:\hiberfil.sys");
                AddProtectedSystemFile(items, @"C:\swapfile.sys");
                AddProgramFilesTopLevel(items, @"C:\Program Files");
                AddProgramFilesTopLevel(items, @"C:\Program Files (x86)");

                // Sorts by size, keeps the first entry for each path case-insensitively, sorts
                // again and keeps the 120 largest. For example, a download found under both Users
                // and Downloads appears once.
                return items
                    .OrderByDescending(item => item.SizeBytes)
                    .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderByDescending(item => item.SizeBytes)
                    .Take(120)
                    .ToList();
            });

            LargeFileItems.Clear();
            foreach (var item in result)
            {
                item.PropertyChanged += LargeFileItem_PropertyChanged;
                LargeFileItems.Add(item);
            }
            // The flag must be set before the notifications, because the count, total, summary and
            // filtered list all return empty while it is false.
            _hasLargeFileScanCompleted = true;
            OnPropertyChanged(nameof(FilteredLargeFileItems));
            OnPropertyChanged(nameof(LargeFileCount));
            OnPropertyChanged(nameof(LargeFileTotalBytes));
            OnPropertyChanged(nameof(LargeFileSummary));
            RefreshDiskStatus("已就绪", result.Count == 0 ? "未发现可释放项目" : "已完成扫描，请勾选需要处理的项目");
        }
        catch (Exception exception)
        {
            _lastScanFailureMessage = UserFacingMessage.FromException(exception, "扫描未完成，请稍后重试。");
            _log.Warn($"大文件分析暂时不可用: {exception.Message}");
            RefreshDiskStatus("已就绪", _lastScanFailureMessage);
        }
        finally
        {
            IsScanning = false;
            IsBusy = false;
            RaiseSummaryChanges();
        }
    }

    /// <summary>
    /// Takes at most the first 8000 files the enumeration yields under the root and keeps those of
    /// 50 MiB or more. A failure on one file skips that file, while an enumeration failure logs a
    /// warning and ends this root only.
    /// </summary>
    private void ScanLargeFiles(ICollection<LargeFileItem> items, string root)
    {
        try
        {
            if (!Directory.Exists(root))
            {
                return;
            }

            foreach (var path in FileSafetyHelper.EnumerateFilesSafe(root, true).Take(8000))
            {
                try
                {
                    var info = new FileInfo(path);
                    if (!info.Exists || info.Length < 50L * 1024 * 1024)
                    {
                        continue;
                    }

                    items.Add(CreateLargeFileItem(info));
                }
                catch
                {
                    // Skip unreadable paths.
                }
            }
        }
        catch (Exception exception)
        {
            _log.Warn($"大文件扫描失败 {root}: {exception.Message}");
        }
    }

    /// <summary>
    /// The file is listed for information only: it cannot be opened from the list, starts
    /// unselected, and is placed in the "其他" category.
    /// </summary>
    private void AddProtectedSystemFile(ICollection<LargeFileItem> items, string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var info = new FileInfo(path);
        items.Add(new LargeFileItem
        {
            Name = info.Name,
            Path = path,
            DisplayPath = BuildDisplayPath(path),
            Category = "其他",
            Type = "系统保护文件",
            SizeBytes = info.Length,
            LastModifiedTime = info.LastWriteTime,
            RiskDescription = "系统保护文件，仅展示说明，不允许勾选。",
            SuggestionAction = "不建议删除",
            CanDeleteDirectly = false,
            CanOpenLocation = false,
            NeedConfirm = true,
            IsSystemProtected = true,
            IsSelected = false
        });
    }

    /// <summary>
    /// Each top-level folder is summed with its subfolders; links are not followed.
    /// </summary>
    private void AddProgramFilesTopLevel(ICollection<LargeFileItem> items, string root)
    {
        // A directory whose sum throws part way keeps size 0, since the assignment happens only
        // after Sum completes, and is then dropped by the 200 MiB threshold together with small
        // folders.
        if (!Directory.Exists(root))
        {
            return;
        }

        try
        {
            var directories = Directory.EnumerateDirectories(root);
            foreach (var directory in directories)
            {
                long size = 0;
                try
                {
                    size = FileSafetyHelper.EnumerateFilesSafe(directory, true)
                        .Sum(file => new FileInfo(file).Length);
                }
                catch
                {
                    // Skip partial directories.
                }

                if (size < 200L * 1024 * 1024)
                {
                    continue;
                }

                items.Add(new LargeFileItem
                {
                    Name = Path.GetFileName(directory),
                    Path = directory,
                    DisplayPath = BuildDisplayPath(directory),
                    Category = "其他",
                    Type = "软件目录",
                    SizeBytes = size,
                    LastModifiedTime = Directory.GetLastWriteTime(directory),
                    RiskDescription = "Program Files 目录建议通过卸载程序处理，不直接删除。",
                    SuggestionAction = "建议迁移",
                    CanDeleteDirectly = false,
                    CanOpenLocation = true,
                    NeedConfirm = true,
                    IsSelected = false
                });
            }
        }
        catch (Exception exception)
        {
            _log.Warn($"Program Files 统计失败 {root}: {exception.Message}");
        }
    }

    /// <summary>
    /// Location flags come from path substrings. Any path containing "\Users\" counts as a user
    /// file, so every file from the Users root needs confirmation. The keyword check applies only
    /// to downloads.
    /// </summary>
    private LargeFileItem CreateLargeFileItem(FileInfo info)
    {
        var category = ClassifyLargeFileCategory(info.Extension);
        var isDownloads = info.FullName.Contains(@"\Downloads\", StringComparison.OrdinalIgnoreCase);
        var isDesktop = info.FullName.Contains(@"\Desktop\", StringComparison.OrdinalIgnoreCase);
        var isDocuments = info.FullName.Contains(@"\Documents\", StringComparison.OrdinalIgnoreCase);
        var isUserFile = isDownloads || isDesktop || isDocuments || info.FullName.Contains(@"\Users\", StringComparison.OrdinalIgnoreCase);
        var isSensitiveDownload = isDownloads && ContainsSensitiveDownloadKeyword(info.Name);

        return new LargeFileItem
        {
            Name = info.Name,
            Path = info.FullName,
            DisplayPath = BuildDisplayPath(info.FullName),
            Category = category,
            Type = GetLargeFileTypeLabel(category, info.FullName),
            SizeBytes = info.Length,
            LastModifiedTime = info.LastWriteTime,
            RiskDescription = GetLargeFileRiskDescription(info.FullName, isUserFile, isDownloads, isDesktop, isDocuments, isSensitiveDownload),
            SuggestionAction = GetLargeFileSuggestion(info.FullName, isUserFile, isDownloads),
            CanDeleteDirectly = false,
            CanOpenLocation = true,
            NeedConfirm = isUserFile, // 用户文件需二次确认
            IsSystemProtected = false,
            IsUserFile = isUserFile,
            IsFromDownloads = isDownloads,
            IsSelected = false // 大文件默认不勾选
        };
    }

    /// <summary>
    /// Image, virtual-machine and log categories are not in LargeFileCategories, so files in them
    /// appear only under "全部".
    /// </summary>
    private static string ClassifyLargeFileCategory(string extension) => extension.ToLowerInvariant() switch
    {
        ".mp4" or ".mkv" or ".mov" or ".avi" or ".wmv" => "视频",
        ".mp3" or ".aac" or ".wav" or ".flac" => "音乐",
        ".doc" or ".pdf" or ".ppt" or ".xls" or ".txt" or ".docx" or ".pptx" or ".xlsx" => "文档",
        ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp" => "图片",
        ".tar" or ".zip" or ".rar" or ".7z" or ".gz" => "压缩包",
        ".msi" or ".pkg" or ".exe" => "安装包",
        ".iso" or ".img" => "镜像文件",
        ".vdi" or ".vmdk" or ".qcow2" => "虚拟机文件",
        ".etl" or ".log" => "日志文件",
        _ => "其他"
    };

    /// <summary>
    /// Location wins over extension in the order Downloads, Desktop, Documents. Only files outside
    /// those three folders are labelled by their category.
    /// </summary>
    private static string GetLargeFileTypeLabel(string category, string path)
    {
        if (path.Contains(@"\Downloads\", StringComparison.OrdinalIgnoreCase))
        {
            return "下载目录";
        }

        if (path.Contains(@"\Desktop\", StringComparison.OrdinalIgnoreCase))
        {
            return "桌面文件";
        }

        if (path.Contains(@"\Documents\", StringComparison.OrdinalIgnoreCase))
        {
            return "文档目录";
        }

        return category;
    }

    /// <summary>
    /// The checks run in order: protected system file, Program Files path, sensitive download name,
    /// other download, desktop or documents, other user file, then the generic text. A sensitive
    /// name in Downloads therefore gets the privacy warning, not the plain download text.
    /// </summary>
    private static string GetLargeFileRiskDescription(string path, bool isUserFile, bool isDownloads, bool isDesktop, bool isDocuments, bool isSensitiveDownload)
    {
        var normalized = path.ToLowerInvariant();
        if (normalized.EndsWith("pagefile.sys") || normalized.EndsWith("hiberfil.sys") || normalized.EndsWith("swapfile.sys"))
        {
            return "系统保护文件，仅展示说明，不允许勾选。";
        }

        if (normalized.Contains(@"\program files"))
        {
            return "Program Files 下目录建议卸载或迁移，不直接删除。";
        }

        if (isSensitiveDownload)
        {
            return "检测到敏感文件名，存在隐私风险，建议人工检查。";
        }

        if (isDownloads)
        {
            return "下载目录文件默认不勾选，建议人工检查。";
        }

        if (isDesktop || isDocuments)
        {
            return "桌面或文档目录文件仅展示，不默认清理。";
        }

        if (isUserFile)
        {
            return "用户文件默认不勾选，删除前需二次确认。";
        }

        return "仅分析占用空间，请确认用途后再处理。";
    }

    /// <summary>
    /// The same order as the risk description, but without the sensitive, desktop and documents
    /// branches. A file outside user folders and Program Files gets 建议检查.
    /// </summary>
    private static string GetLargeFileSuggestion(string path, bool isUserFile, bool isDownloads)
    {
        var normalized = path.ToLowerInvariant();
        if (normalized.EndsWith("pagefile.sys") || normalized.EndsWith("hiberfil.sys") || normalized.EndsWith("swapfile.sys"))
        {
            return "不建议删除";
        }

        if (normalized.Contains(@"\program files"))
        {
            return "建议迁移";
        }

        if (isDownloads)
        {
            return "建议检查";
        }

        if (isUserFile)
        {
            return "建议迁移";
        }

        return "建议检查";
    }

    /// <summary>
    /// Rebuilds every view, advice list, badge and group from the current CleanItems, then raises
    /// the summaries. ScanAsync calls it and then rebuilds badges and groups once more.
    /// </summary>
    private void RebuildInsights()
    {
        RebuildGroupedViews();
        BuildRiskAdviceItems();
        BuildSmartSuggestionLines();
        BuildSlimCategoryBadges();
        BuildCleanFileGroups();
        RaiseSummaryChanges();
    }

    /// <summary>
    /// Lists meaningful items by risk weight, highest first, then by size. High-risk entries get a
    /// manual-confirmation suggestion and start unticked, while all others start ticked.
    /// </summary>
    private void BuildRiskAdviceItems()
    {
        RiskAdviceItems.Clear();
        foreach (var item in CleanItems.Where(IsMeaningfulCleanItem).OrderByDescending(cleanItem => GetRiskWeight(cleanItem.RiskLevel)).ThenByDescending(cleanItem => cleanItem.EstimatedSizeBytes))
        {
            var advice = new RiskAdviceItem
            {
                Title = item.Name,
                Description = item.Description,
                RiskLevel = item.RiskLevel,
                RiskReason = item.RiskDescription,
                SuggestionAction = item.RiskLevel == "高风险" ? "建议人工确认后处理" : item.SuggestionAction,
                SizeBytes = item.EstimatedSizeBytes,
                IsSelected = item.RiskLevel != "高风险"
            };

            RiskAdviceItems.Add(advice);
        }

        // The four risk views filter the list just built, so they must be rebuilt after it and
        // raised by name.
        SafeRiskItemsView = CollectionViewSource.GetDefaultView(RiskAdviceItems.Where(item => item.RiskLevel == "安全").ToList());
        LowRiskItemsView = CollectionViewSource.GetDefaultView(RiskAdviceItems.Where(item => item.RiskLevel == "低风险").ToList());
        MediumRiskItemsView = CollectionViewSource.GetDefaultView(RiskAdviceItems.Where(item => item.RiskLevel == "中风险").ToList());
        HighRiskItemsView = CollectionViewSource.GetDefaultView(RiskAdviceItems.Where(item => item.RiskLevel == "高风险").ToList());
        OnPropertyChanged(nameof(SafeRiskItemsView));
        OnPropertyChanged(nameof(LowRiskItemsView));
        OnPropertyChanged(nameof(MediumRiskItemsView));
        OnPropertyChanged(nameof(HighRiskItemsView));
    }

    /// <summary>
    /// The suggestion lines are fixed texts, independent of the scan results.
    /// </summary>
    private void BuildSmartSuggestionLines()
    {
        SmartSuggestionLines.Clear();
        SmartSuggestionLines.Add("建议优先清理系统临时文件");
        SmartSuggestionLines.Add("浏览器缓存可安全清理");
        SmartSuggestionLines.Add("Windows.old 删除后无法回退旧系统");
        SmartSuggestionLines.Add("下载目录建议人工检查");
        SmartSuggestionLines.Add("大型软件目录建议卸载，不建议直接删除");
    }

    /// <summary>
    /// Opening an item's details makes it the selected item, which closes all others. Selection,
    /// size and expansion changes refresh all summaries and the clean gates.
    /// </summary>
    private void CleanItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is CleanItem item && e.PropertyName == nameof(CleanItem.IsDetailsExpanded) && item.IsDetailsExpanded)
        {
            SelectedCleanItem = item;
            return;
        }

        if (e.PropertyName is nameof(CleanItem.IsSelected) or nameof(CleanItem.EstimatedSizeBytes) or nameof(CleanItem.EstimatedSizeText) or nameof(CleanItem.IsDetailsExpanded))
        {
            RaiseSummaryChanges();
        }
    }

    /// <summary>
    /// A row tick is copied to its CleanItem when the row has a CleanItemKey. The group ticks of
    /// the displayed groups are then updated and the summaries raised. Rows from large files or
    /// downloads only update their groups.
    /// </summary>
    private void CleanFileItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not CleanFileItem fileItem || e.PropertyName != nameof(CleanFileItem.IsSelected))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(fileItem.CleanItemKey))
        {
            var cleanItem = CleanItems.FirstOrDefault(item => item.Key == fileItem.CleanItemKey);
            // Setting only on a difference avoids a second round of notifications from the
            // CleanItem.
            if (cleanItem is not null && cleanItem.IsSelected != fileItem.IsSelected)
            {
                cleanItem.IsSelected = fileItem.IsSelected;
            }
        }

        // Only groups currently held in CleanFileGroups are updated; groups built for other
        // properties are rebuilt on their next read.
        foreach (var group in CleanFileGroups.Where(group => group.Items.Contains(fileItem)))
        {
            group.IsSelected = group.Items.Any(item => item.IsSelected);
        }

        RaiseSummaryChanges();
    }

    private void LargeFileItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LargeFileItem.IsSelected))
        {
            return;
        }

        RaiseSummaryChanges();
    }

    /// <summary>
    /// Exactly one item ends up expanded, or none when the selection is null.
    /// </summary>
    private void SyncExpandedDetails(CleanItem? selectedItem)
    {
        foreach (var item in CleanItems)
        {
            item.IsDetailsExpanded = ReferenceEquals(item, selectedItem);
        }
    }

    /// <summary>
    /// Runs for every log entry, including those written on other code paths, so the badge rebuild
    /// happens often.
    /// </summary>
    private void Logs_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(LogSummary));
        OnPropertyChanged(nameof(HasCleanHistory));
        BuildSlimCategoryBadges();
    }

    /// <summary>
    /// Used by the page models, so their records appear newest first next to those from CleanAsync,
    /// and the history badge counts them at once.
    /// </summary>
    internal void AddCleanHistoryRecord(CleanHistoryRecord record)
    {
        CleanHistoryRecords.Insert(0, record);
        OnPropertyChanged(nameof(HasCleanHistory));
        UpdateNavigationBadge("CleanHistory", CleanHistoryRecords.Count, asCount: true);
    }

    /// <summary>
    /// The path is normalized and added only if no entry matches it case-insensitively, then saved
    /// and logged. The input is cleared in every non-blank case, which also disables the add
    /// command. The log line notes that a new exclusion applies from the next scan.
    /// </summary>
    private void AddCleanExclusion()
    {
        var normalized = FileSafetyHelper.NormalizePath(NewCleanExclusionPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        if (!CleanExcludedPaths.Any(path => path.Equals(normalized, StringComparison.OrdinalIgnoreCase)))
        {
            CleanExcludedPaths.Add(normalized);
            SaveCleanExclusions();
            _log.Info($"已添加清理排除路径，重新扫描后生效: {normalized}");
        }

        NewCleanExclusionPath = string.Empty;
    }

    /// <summary>
    /// Removal uses the collection's exact string equality. The list is saved and the removal
    /// logged even when the path was not in it.
    /// </summary>
    private void RemoveCleanExclusion(object? parameter)
    {
        if (parameter is not string path || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        CleanExcludedPaths.Remove(path);
        SaveCleanExclusions();
        _log.Info($"已移除清理排除路径，重新扫描后生效: {path}");
    }

    /// <summary>
    /// Both the exclusions and the transfer root are written together each time, so changing either
    /// one saves the current value of the other.
    /// </summary>
    private void SaveCleanExclusions()
    {
        _cleanExclusionSettings.Save(new CleanExclusionSettings
        {
            ExcludedPaths = CleanExcludedPaths.ToList(),
            TransferRootPath = TransferRootPath
        });
    }

    /// <summary>
    /// The directory is created first so that Explorer opens an existing folder; failures are
    /// logged, not shown.
    /// </summary>
    private void OpenCrashLogDirectory()
    {
        try
        {
            Directory.CreateDirectory(CrashReportService.LogDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{CrashReportService.LogDirectory}\"") { UseShellExecute = true });
            _log.Info("已打开崩溃日志目录。");
        }
        catch (Exception exception)
        {
            _log.Warn($"无法打开崩溃日志目录: {exception.Message}");
        }
    }

    /// <summary>
    /// Collects version, system, privilege and folder details into one text for the clipboard. A
    /// clipboard failure is logged as a warning.
    /// </summary>
    private void CopyDiagnosticInfo()
    {
        try
        {
            var diagnostics = string.Join(Environment.NewLine, new[]
            {
                "麻瓜C盘清理诊断信息",
                $"版本: {Assembly.GetExecutingAssembly().GetName().Version}",
                $"产品版本: {Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "未知"}",
                $"系统: {Environment.OSVersion}",
                $".NET: {Environment.Version}",
                $"64位进程: {Environment.Is64BitProcess}",
                $"管理员权限: {(AdminService.IsAdministrator() ? "是" : "否")}",
                $"配置目录: {Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\\CPanCleaner",
                $"崩溃日志目录: {CrashReportService.LogDirectory}",
                $"当前时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}"
            });

            Clipboard.SetText(diagnostics);
            _log.Info("已复制诊断信息到剪贴板。");
        }
        catch (Exception exception)
        {
            _log.Warn($"无法复制诊断信息: {exception.Message}");
        }
    }

    /// <summary>
    /// quiet suppresses the status message on failure but not the log entry. The VIP properties are
    /// raised after a returned result, success or not, but not after an exception.
    /// </summary>
    private async Task<bool> EnsureDeviceSessionAsync(bool quiet = false)
    {
        try
        {
            var result = await _vipAuthService.DeviceLoginAsync(_vipState);
            if (!result.Success && !quiet)
            {
                VipStatusMessage = result.Message;
            }
            RaiseVipStateChanged();
            return result.Success;
        }
        catch (Exception exception)
        {
            _log.Warn($"设备登录失败: {exception}");
            if (!quiet)
            {
                VipStatusMessage = UserFacingMessage.FromException(exception, "暂时无法识别此设备。请稍后重试，或联系售后。");
            }
            return false;
        }
    }

    private async Task ActivateVipAsync()
    {
        if (string.IsNullOrWhiteSpace(VipActivationCode))
        {
            VipStatusMessage = "请输入激活码";
            return;
        }

        // The code is trimmed before sending, and the input box is cleared only when activation
        // succeeds.
        var code = VipActivationCode.Trim();
        var result = await RunVipOperationAsync(() => _vipAuthService.ActivateAsync(_vipState, code));
        if (result.Success)
        {
            VipActivationCode = string.Empty;
        }
    }

    private async Task RefreshVipProfileAsync()
    {
        await RunVipOperationAsync(async () => await _vipAuthService.RefreshProfileAsync(_vipState));
    }

    /// <summary>
    /// Handles IsBusy itself instead of using RunVipOperationAsync, so the dialog opens while busy.
    /// The return after a failed session still runs the finally block. The payment check waits
    /// until after that block, when IsBusy is false again.
    /// </summary>
    private async Task BuyVipPlanAsync(string? planCode)
    {
        if (string.IsNullOrWhiteSpace(planCode))
        {
            VipStatusMessage = "请选择VIP套餐";
            return;
        }

        var shouldCheckPayment = false;
        try
        {
            IsBusy = true;
            VipStatusMessage = "正在连接会员中心…";
            if (!await EnsureDeviceSessionAsync())
            {
                return;
            }
            VipStatusMessage = "正在获取支付宝付款码…";
            var result = await _vipAuthService.CreatePaymentAsync(_vipState, planCode.Trim());
            VipStatusMessage = result.Message;
            if (result.Success)
            {
                TrackClientEvent("pay_create", new Dictionary<string, object?> { ["planCode"] = planCode.Trim() });
                // A null dialog delegate counts as not asking for a payment check.
                shouldCheckPayment = ShowPaymentRequest?.Invoke(result) == true;
            }
        }
        catch (Exception exception)
        {
            VipStatusMessage = UserFacingMessage.FromException(exception, "创建支付订单失败，请稍后重试。");
            _log.Warn($"创建支付订单失败: {exception}");
        }
        finally
        {
            IsBusy = false;
            RaiseVipStateChanged();
        }

        if (shouldCheckPayment)
        {
            await CheckVipPaymentAsync();
        }
    }

    /// <summary>
    /// Unlike RunVipOperationAsync, there is no busy check on entry. A successful check also
    /// refreshes the profile, so VIP status updates without a separate refresh.
    /// </summary>
    private async Task CheckVipPaymentAsync()
    {
        try
        {
            IsBusy = true;
            if (!await EnsureDeviceSessionAsync())
            {
                return;
            }
            VipStatusMessage = "正在确认支付状态…";
            var result = await _vipAuthService.CheckPaymentAsync(_vipState);
            VipStatusMessage = result.Message;
            if (result.Success)
            {
                await _vipAuthService.RefreshProfileAsync(_vipState);
                TrackClientEvent("pay_check", new Dictionary<string, object?> { ["paid"] = result.Paid });
            }
        }
        catch (Exception exception)
        {
            VipStatusMessage = UserFacingMessage.FromException(exception, "无法确认支付结果，请稍后刷新。");
            _log.Warn($"查询支付状态失败: {exception}");
        }
        finally
        {
            IsBusy = false;
            RaiseVipStateChanged();
        }
    }

    private void CopyMachineCode()
    {
        try
        {
            // The full fingerprint is copied, not the short code shown on screen.
            Clipboard.SetText(_vipState.MachineFingerprint);
            _log.Info("已复制机器码。");
            VipStatusMessage = "已复制完整设备码";
        }
        catch (Exception exception)
        {
            _log.Warn($"复制设备码失败: {exception}");
            VipStatusMessage = "暂时无法复制设备码，请稍后重试。";
        }
    }

    /// <summary>
    /// Refuses with a message and changes nothing while IsBusy is true, so a scan or clean in
    /// progress also blocks activation and refresh. A device session is made first, and its failure
    /// message becomes the returned result.
    /// </summary>
    private async Task<VipAuthResult> RunVipOperationAsync(Func<Task<VipAuthResult>> operation)
    {
        if (IsBusy)
        {
            return VipAuthResult.Fail("正在处理，请稍候。");
        }

        try
        {
            IsBusy = true;
            VipStatusMessage = "正在连接会员中心…";
            if (!await EnsureDeviceSessionAsync())
            {
                return VipAuthResult.Fail(VipStatusMessage);
            }

            var result = await operation();
            VipStatusMessage = result.Message;
            if (result.Success)
            {
                TrackClientEvent("vip_auth_success", new Dictionary<string, object?> { ["isVip"] = _vipState.IsVip });
            }
            return result;
        }
        catch (Exception exception)
        {
            VipStatusMessage = UserFacingMessage.FromException(exception, "会员服务暂时无法处理此操作，请稍后重试。");
            _log.Warn($"会员中心请求失败: {exception}");
            return VipAuthResult.Fail(VipStatusMessage);
        }
        finally
        {
            IsBusy = false;
            RaiseVipStateChanged();
        }
    }

    /// <summary>
    /// Raises every property derived from _vipState and re-queries the four membership commands,
    /// whose enabled state depends on it.
    /// </summary>
    private void RaiseVipStateChanged()
    {
        OnPropertyChanged(nameof(MachineShortCode));
        OnPropertyChanged(nameof(VipIsLoggedIn));
        OnPropertyChanged(nameof(VipIsActive));
        OnPropertyChanged(nameof(VipLevelText));
        OnPropertyChanged(nameof(VipExpireText));
        OnPropertyChanged(nameof(VipStatusBannerText));
        OnPropertyChanged(nameof(VipLastOrderText));
        OnPropertyChanged(nameof(HasPendingVipOrder));
        OnPropertyChanged(nameof(VipPendingOrderVisibility));
        _vipActivateCommand.RaiseCanExecuteChanged();
        _vipRefreshCommand.RaiseCanExecuteChanged();
        _vipBuyCommand.RaiseCanExecuteChanged();
        _vipCheckPaymentCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Unknown risk text weighs as little as "安全", so such items sort with the lowest risk.
    /// </summary>
    private static int GetRiskWeight(string riskLevel) => riskLevel switch
    {
        "高风险" => 4,
        "中风险" => 3,
        "低风险" => 2,
        _ => 1
    };

    /// <summary>
    /// Raises every property derived from CleanItems, CleanFileGroups, LargeFileItems and
    /// DiskStatus. The group properties rebuild their groups on each read, so this call makes the
    /// view rebuild many groups at once. It also re-queries the clean commands and updates the
    /// navigation alerts.
    /// </summary>
    private void RaiseSummaryChanges()
    {
        OnPropertyChanged(nameof(FoundItemCount));
        OnPropertyChanged(nameof(SelectedItemCount));
        OnPropertyChanged(nameof(SelectedCleanableBytes));
        OnPropertyChanged(nameof(CanRunSafeClean));
        OnPropertyChanged(nameof(CanRunDeepClean));
        OnPropertyChanged(nameof(ScanResultSummary));
        OnPropertyChanged(nameof(SlimHeroSummary));
        OnPropertyChanged(nameof(SelectedCountSummary));
        OnPropertyChanged(nameof(SelectedSizeSummary));
        OnPropertyChanged(nameof(HasSelectedRiskItems));
        OnPropertyChanged(nameof(SystemCleanGroups));
        OnPropertyChanged(nameof(SystemCleanTotalBytes));
        OnPropertyChanged(nameof(SystemCleanSummary));
        OnPropertyChanged(nameof(HasSystemCleanHighRisk));
        OnPropertyChanged(nameof(SystemCleanSelectedCount));
        OnPropertyChanged(nameof(SystemCleanSelectedBytes));
        OnPropertyChanged(nameof(SystemCleanSelectedSummary));
        OnPropertyChanged(nameof(PrivacyCleanGroups));
        OnPropertyChanged(nameof(PrivacyCleanTotalBytes));
        OnPropertyChanged(nameof(PrivacyCleanItemCount));
        OnPropertyChanged(nameof(PrivacyCleanSummary));
        OnPropertyChanged(nameof(HasPrivacySensitiveSelection));
        OnPropertyChanged(nameof(PrivacyRiskCount));
        OnPropertyChanged(nameof(HasPrivacyRiskWarning));
        OnPropertyChanged(nameof(PrivacyRiskSummaryText));
        OnPropertyChanged(nameof(PrivacyCleanSelectedCount));
        OnPropertyChanged(nameof(PrivacyCleanSelectedBytes));
        OnPropertyChanged(nameof(PrivacyCleanSelectedSummary));
        OnPropertyChanged(nameof(WeChatCleanGroups));
        OnPropertyChanged(nameof(WeChatCleanTotalBytes));
        OnPropertyChanged(nameof(WeChatCleanSummary));
        OnPropertyChanged(nameof(HasWeChatSensitiveSelection));
        OnPropertyChanged(nameof(QQCleanGroups));
        OnPropertyChanged(nameof(QQCleanTotalBytes));
        OnPropertyChanged(nameof(QQCleanSummary));
        OnPropertyChanged(nameof(HasQQSensitiveSelection));
        OnPropertyChanged(nameof(IsWeChatChatTab));
        OnPropertyChanged(nameof(CurrentChatTitle));
        OnPropertyChanged(nameof(CurrentChatGroups));
        OnPropertyChanged(nameof(CurrentChatSelectedCountSummary));
        OnPropertyChanged(nameof(CurrentChatSelectedSizeSummary));
        OnPropertyChanged(nameof(HasCurrentChatSensitiveSelection));
        OnPropertyChanged(nameof(IsDiskSpaceWarning));
        OnPropertyChanged(nameof(IsDiskSpaceSevereWarning));
        OnPropertyChanged(nameof(DiskSpaceWarningText));
        OnPropertyChanged(nameof(DiskSpaceRecommendedReleaseText));
        OnPropertyChanged(nameof(DiskSpaceWarningVisibility));
        OnPropertyChanged(nameof(HighRiskCount));
        OnPropertyChanged(nameof(LargeFileSelectedCount));
        OnPropertyChanged(nameof(LargeFileSelectedBytes));
        OnPropertyChanged(nameof(LargeFileSelectedSummary));
        OnPropertyChanged(nameof(HasLargeFileSensitiveSelection));
        OnPropertyChanged(nameof(HasCleanHistory));
        _safeCleanCommand.RaiseCanExecuteChanged();
        _deepCleanCommand.RaiseCanExecuteChanged();
        UpdateNavigationAlerts();
    }

    /// <summary>
    /// Re-queries every command whose enabled state depends on IsBusy.
    /// </summary>
    private void RaiseCommandStates()
    {
        _rescanCommand.RaiseCanExecuteChanged();
        _safeCleanCommand.RaiseCanExecuteChanged();
        _deepCleanCommand.RaiseCanExecuteChanged();
        _refreshAnalysisCommand.RaiseCanExecuteChanged();
        _vipActivateCommand.RaiseCanExecuteChanged();
        _vipRefreshCommand.RaiseCanExecuteChanged();
        _vipBuyCommand.RaiseCanExecuteChanged();
        _vipCheckPaymentCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// An active VIP, or a stored follow unlock, passes without a dialog. Otherwise the view's
    /// dialog decides, and a missing dialog refuses.
    /// </summary>
    public bool EnsureFollowUnlockedForBasicClean()
    {
        if (VipIsLoggedIn && VipIsActive)
        {
            return true;
        }
        if (!_vipState.IsFollowUnlocked)
        {
            return ShowFollowUnlockRequest?.Invoke() == true;
        }
        return true;
    }

    /// <summary>
    /// Passes straight to the service, without changing IsBusy, the status message or the VIP
    /// notifications.
    /// </summary>
    public Task<VipAuthResult> UnlockBasicCleanAsync(string passcode)
        => _vipAuthService.UnlockBasicCleanAsync(_vipState, passcode);

    /// <summary>
    /// A failed device session, a failed refresh, an inactive membership or an exception all end by
    /// invoking RequestVipUpgrade and returning false. Only a successful refresh with active VIP
    /// returns true, and that result is sent as telemetry.
    /// </summary>
    public async Task<bool> EnsureVipForPaidAction()
    {
        if (!await EnsureDeviceSessionAsync())
        {
            RequestVipUpgrade?.Invoke();
            return false;
        }

        try
        {
            var result = await _vipAuthService.RefreshProfileAsync(_vipState);
            VipStatusMessage = result.Message;
            RaiseVipStateChanged();
            var allowed = result.Success && VipIsActive;
            TrackClientEvent("paid_action_check", new Dictionary<string, object?> { ["allowed"] = allowed });
            if (allowed)
            {
                return true;
            }
        }
        catch (Exception exception)
        {
            VipStatusMessage = UserFacingMessage.FromException(exception, "暂时无法确认会员状态，请稍后重试。");
            _log.Warn($"会员状态校验失败: {exception}");
        }

        RequestVipUpgrade?.Invoke();
        return false;
    }

    private void TrackClientEvent(string eventName, IReadOnlyDictionary<string, object?>? metadata = null)
    {
        _telemetry.Track(_vipState, eventName, metadata);
    }

    /// <summary>
    /// The slot code chooses which ad property receives the result, and an unknown slot is only
    /// loaded and discarded. An impression is tracked only when the ad has content.
    /// </summary>
    private async Task LoadAdAsync(string slotCode)
    {
        var ad = await _adService.LoadAsync(_vipState, slotCode);
        switch (slotCode)
        {
            case "pc_large_file_header_right":
                LargeFileHeaderAd = ad;
                break;
            case "pc_settings_header_right":
                SettingsHeaderAd = ad;
                break;
            case "pc_settings_about_bottom":
                SettingsAboutAd = ad;
                break;
        }
        if (ad.HasContent)
        {
            _adService.Track(_vipState, ad, "impression");
        }
    }

    /// <summary>
    /// Only ads with a target, and only absolute http or https links, are started through the
    /// shell. The click is tracked before the browser starts, so a start failure after tracking is
    /// only logged.
    /// </summary>
    private void OpenAd(object? parameter)
    {
        if (parameter is not AdInfo ad || !ad.HasTarget)
        {
            return;
        }

        if (!Uri.TryCreate(ad.TargetUrl, UriKind.Absolute, out var targetUri) ||
            (targetUri.Scheme != Uri.UriSchemeHttp && targetUri.Scheme != Uri.UriSchemeHttps))
        {
            _log.Warn("打开广告链接失败: 链接格式不受支持");
            return;
        }

        try
        {
            _adService.Track(_vipState, ad, "click");
            Process.Start(new ProcessStartInfo(targetUri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            _log.Warn($"打开广告链接失败: {exception.Message}");
        }
    }

    /// <summary>
    /// An existing file is selected in Explorer with /select; anything else is opened as a folder
    /// path. The path is quoted so spaces survive in the arguments.
    /// </summary>
    private void OpenItemLocation(object? parameter)
    {
        var target = parameter switch
        {
            LargeFileItem item => item.Path,
            string path => path,
            _ => string.Empty
        };

        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        try
        {
            var arguments = File.Exists(target) ? $"/select,\"{target}\"" : $"\"{target}\"";
            Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            _log.Warn($"无法打开所在位置: {exception.Message}");
        }
    }

    /// <summary>
    /// Names are passed without extension as GetProcessesByName expects. The first name with a
    /// running process returns true, and a lookup failure moves on to the next name.
    /// </summary>
    private static bool IsAnyProcessRunning(params string[] processNames)
    {
        foreach (var name in processNames)
        {
            try
            {
                if (Process.GetProcessesByName(name).Length > 0)
                {
                    return true;
                }
            }
            catch
            {
                // Ignore lookup failures and continue.
            }
        }

        return false;
    }

    /// <summary>
    /// Stores and raises only on a real change, by default equality, and reports whether it
    /// changed. Callers use that result to raise dependent names only when needed.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
