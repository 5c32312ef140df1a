using System.Windows.Data;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CPanCleaner.Models;
using CPanCleaner.Services;
using System.Text.RegularExpressions;
using System.Reflection;

namespace CPanCleaner.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private bool _hasLargeFileScanCompleted;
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
    private readonly RelayCommand _vipRegisterCommand;
    private readonly RelayCommand _vipLoginCommand;
    private readonly RelayCommand _vipActivateCommand;
    private readonly RelayCommand _vipRefreshCommand;
    private readonly RelayCommand _vipLogoutCommand;
    private readonly RelayCommand _vipBuyCommand;
    private readonly RelayCommand _vipCheckPaymentCommand;
    private readonly RelayCommand _copyMachineCodeCommand;
    private readonly RelayCommand _toggleVipRegisterModeCommand;
    private readonly RelayCommand _openAdCommand;
    private readonly CleanExclusionSettingsService _cleanExclusionSettings;
    private readonly VipAuthService _vipAuthService;
    private readonly ClientTelemetryService _telemetry;
    private readonly AdService _adService;
    private VipLicenseState _vipState;
    private readonly CDiskSlimViewModel _homeViewModel;
    private readonly SystemCleanPageViewModel _systemCleanPageViewModel;
    private readonly PrivacyCleanPageViewModel _privacyCleanPageViewModel;
    private readonly LargeFilePageViewModel _largeFilePageViewModel;
    private readonly SpaceAnalysisViewModel _spaceAnalysisViewModel;
    private readonly DeepCleanActionsViewModel _deepCleanActionsViewModel;
    private readonly ChatCleanPageViewModel _chatCleanPageViewModel;
    private readonly DownloadsCleanPageViewModel _downloadsPageViewModel;
    private static readonly string[] SensitiveDownloadKeywords =
    {
        "身份证", "合同", "发票", "工资", "密码", "账号"
    };

    private int _selectedChatTabIndex;

    private bool _isBusy;
    private bool _hasScanned;
    private bool _isScanning;
    private bool _isCleaning;
    private bool _isLogExpanded;
    private bool _isVipRegisterMode;
    private long _lastReleasedBytes;
    private long _totalCleanableBytes;
    private NavigationItem _selectedNavigationItem;
    private CleanItem? _selectedCleanItem;
    private NavigationItem? _selectedSlimCategory;
    private string _adminWarningMessage = string.Empty;
    private string _lastScanFailureMessage = string.Empty;
    private string _lastScanTimeText = "尚未扫描";
    private string _newCleanExclusionPath = string.Empty;
    private string _transferRootPath = @"D:\清理转移区";
    private string _vipUsername = string.Empty;
    private string _vipPassword = string.Empty;
    private string _vipConfirmPassword = string.Empty;
    private string _vipActivationCode = string.Empty;
    private string _vipStatusMessage = "未登录";
    private DiskStatusInfo _diskStatus = new();
    private string _selectedLargeFileCategory = "全部";
    private AdInfo _largeFileHeaderAd = AdInfo.Empty;
    private AdInfo _settingsHeaderAd = AdInfo.Empty;
    private AdInfo _settingsAboutAd = AdInfo.Empty;
    public ObservableCollection<string> LargeFileCategories { get; } = new();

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
        _vipState = _vipAuthService.Load();
        _vipStatusMessage = _vipState.LastMessage;
        _vipUsername = _vipState.Username;

        MainNavigationItems = new ObservableCollection<NavigationItem>
        {
            new() { Key = "Home", Title = "C盘瘦身", Glyph = "\uE74D", BadgeText = "--", PageType = "Home" },
            new() { Key = "SystemClean", Title = "系统清理", Glyph = "\uE946", BadgeText = "--", PageType = "SystemClean" },
            new() { Key = "PrivacyClean", Title = "隐私清理", Glyph = "\uE72E", BadgeText = "--", PageType = "PrivacyClean" },
            new() { Key = "LargeFiles", Title = "大文件专清", Glyph = "\uE838", BadgeText = "--", PageType = "LargeFiles" },
            new() { Key = "SpaceAnalysis", Title = "空间分析", Glyph = "\uE9D9", BadgeText = string.Empty, PageType = "SpaceAnalysis" },
            new() { Key = "DeepActions", Title = "深度动作", Glyph = "\uE7BE", BadgeText = string.Empty, PageType = "DeepActions" },
            new() { Key = "ChatClean", Title = "聊天软件清理", Glyph = "\uE8BD", BadgeText = "--", PageType = "ChatClean" },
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
        // The saved exclusions and transfer root are read once at construction. A blank saved root
        // falls back to the built-in default.
        var cleanExclusions = _cleanExclusionSettings.Load();
        CleanExcludedPaths = new ObservableCollection<string>(cleanExclusions.ExcludedPaths);
        _transferRootPath = string.IsNullOrWhiteSpace(cleanExclusions.TransferRootPath) ? @"D:\清理转移区" : cleanExclusions.TransferRootPath;
        Logs = _log.Entries;
        Logs.CollectionChanged += Logs_CollectionChanged;

        // The IsBusy guard stops a rescan from starting while a scan, clean or member request is
        // running.
        _rescanCommand = new RelayCommand(async _ => await ScanAsync(showScanStatus: true), _ => !IsBusy);
        _safeCleanCommand = new RelayCommand(async _ => await CleanAsync(false), _ => CanRunSafeClean);
        _deepCleanCommand = new RelayCommand(async _ => await CleanAsync(true), _ => CanRunDeepClean);
        _refreshAnalysisCommand = new RelayCommand(async _ => await RefreshLargeFileAnalysisAsync(), _ => !IsBusy);
        _openLocationCommand = new RelayCommand(OpenItemLocation);
        _selectCategoryCommand = new RelayCommand(SelectSlimCategory);
        _selectLargeFileCategoryCommand = new RelayCommand(SelectLargeFileCategory);
        _addCleanExclusionCommand = new RelayCommand(_ => AddCleanExclusion(), _ => !string.IsNullOrWhiteSpace(NewCleanExclusionPath));
        _removeCleanExclusionCommand = new RelayCommand(RemoveCleanExclusion);
        _openCrashLogDirectoryCommand = new RelayCommand(_ => OpenCrashLogDirectory());
        _copyDiagnosticInfoCommand = new RelayCommand(_ => CopyDiagnosticInfo());
        _vipRegisterCommand = new RelayCommand(async _ => await RegisterVipAccountAsync(), _ => !IsBusy);
        _vipLoginCommand = new RelayCommand(async _ => await LoginVipAccountAsync(), _ => !IsBusy);
        _vipActivateCommand = new RelayCommand(async _ => await ActivateVipAsync(), _ => !IsBusy && VipIsLoggedIn);
        _vipRefreshCommand = new RelayCommand(async _ => await RefreshVipProfileAsync(), _ => !IsBusy && VipIsLoggedIn);
        _vipLogoutCommand = new RelayCommand(_ => LogoutVipAccount(), _ => VipIsLoggedIn);
        _vipBuyCommand = new RelayCommand(async planCode => await BuyVipPlanAsync(planCode as string), _ => !IsBusy && VipIsLoggedIn);
        // Checking a payment also requires a stored order number. This predicate is re-evaluated
        // through RaiseVipStateChanged after a purchase reloads the state.
        _vipCheckPaymentCommand = new RelayCommand(async _ => await CheckVipPaymentAsync(), _ => !IsBusy && VipIsLoggedIn && !string.IsNullOrWhiteSpace(_vipState.LastOrderNo));
        _copyMachineCodeCommand = new RelayCommand(_ => CopyMachineCode());
        _toggleVipRegisterModeCommand = new RelayCommand(_ => ToggleVipRegisterMode());
        _openAdCommand = new RelayCommand(OpenAd);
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
        VipRegisterCommand = _vipRegisterCommand;
        VipLoginCommand = _vipLoginCommand;
        VipActivateCommand = _vipActivateCommand;
        VipRefreshCommand = _vipRefreshCommand;
        VipLogoutCommand = _vipLogoutCommand;
        VipBuyCommand = _vipBuyCommand;
        VipCheckPaymentCommand = _vipCheckPaymentCommand;
        CopyMachineCodeCommand = _copyMachineCodeCommand;
        ToggleVipRegisterModeCommand = _toggleVipRegisterModeCommand;
        OpenAdCommand = _openAdCommand;
        // The page view models are created after all commands exist. CDiskSlimViewModel receives
        // this instance before the rest of the constructor finishes.
        _homeViewModel = new CDiskSlimViewModel(this);
        _systemCleanPageViewModel = new SystemCleanPageViewModel(log, _cleaner, AddCleanHistoryRecord);
        _privacyCleanPageViewModel = new PrivacyCleanPageViewModel(log, _cleaner, AddCleanHistoryRecord);
        _largeFilePageViewModel = new LargeFilePageViewModel(log, _cleaner, AddCleanHistoryRecord);
        _spaceAnalysisViewModel = new SpaceAnalysisViewModel(log);
        _deepCleanActionsViewModel = new DeepCleanActionsViewModel(log);
        _chatCleanPageViewModel = new ChatCleanPageViewModel(log, _cleaner, AddCleanHistoryRecord);
        _downloadsPageViewModel = new DownloadsCleanPageViewModel(log, _cleaner, AddCleanHistoryRecord);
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

        // The first navigation item is selected before the item data loads. Setting it raises
        // page-change notifications but no ad or telemetry calls, because the first page is Home.
        SelectedNavigationItem = MainNavigationItems.FirstOrDefault()!;
        // Load order matters. Categories must exist before groups, grouped views and disk status
        // read CleanItems.
        LoadItems();
        BuildSlimCategories();
        RebuildGroupedViews();
        UpdateAdminState();
        RefreshDiskStatus("已就绪", "请先扫描，查看可释放项目");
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
    public DeepCleanActionsViewModel DeepCleanActionsViewModel => _deepCleanActionsViewModel;
    public ChatCleanPageViewModel ChatCleanPageViewModel => _chatCleanPageViewModel;
    public DownloadsCleanPageViewModel DownloadsPageViewModel => _downloadsPageViewModel;
    public ICommand RescanCommand { get; }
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
    public ICommand VipRegisterCommand { get; }
    public ICommand VipLoginCommand { get; }
    public ICommand VipActivateCommand { get; }
    public ICommand VipRefreshCommand { get; }
    public ICommand VipLogoutCommand { get; }
    public ICommand VipBuyCommand { get; }
    public ICommand VipCheckPaymentCommand { get; }
    public ICommand CopyMachineCodeCommand { get; }
    public ICommand ToggleVipRegisterModeCommand { get; }
    public ICommand OpenAdCommand { get; }
    public Func<IReadOnlyList<CleanItem>, bool>? ConfirmDeepCleanRequest { get; set; }
    public Func<IReadOnlyList<CleanItem>, bool>? ConfirmPrivacyCleanRequest { get; set; }
    public Func<IReadOnlyList<LargeFileItem>, bool>? ConfirmLargeFileCleanRequest { get; set; }
    public Func<string, bool>? ConfirmAppRunningRequest { get; set; }
    public Func<bool>? RequestVipUpgrade { get; set; }
    public Action<VipPaymentResult>? ShowPaymentRequest { get; set; }

    public string BrandName => "麻瓜C盘清理";
    public string AppVersion => "v" + (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "2.3.0");
    public string BrandSubtitle => "深度清理 · 释放空间 · 提升性能";
    public string CrashLogDirectoryText => CrashReportService.LogDirectory;
    public string MachineShortCode => MachineFingerprintService.ToShortCode(_vipState.MachineFingerprint);
    public string MachineFingerprintText => _vipState.MachineFingerprint;
    public bool VipIsLoggedIn => _vipState.IsLoggedIn;
    public Visibility VipLoggedInVisibility => VipIsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
    public Visibility VipLoggedOutVisibility => VipIsLoggedIn ? Visibility.Collapsed : Visibility.Visible;
    public bool VipIsActive => _vipState.IsVip;
    public string VipAccountText => string.IsNullOrWhiteSpace(_vipState.Username) ? "未登录" : _vipState.Username;
    public string VipLevelText => VipIsActive ? "VIP" : "普通版";
    public string VipExpireText => !VipIsActive
        ? "--"
        : _vipState.ExpiresAt.HasValue
            ? _vipState.ExpiresAt.Value.ToString("yyyy-MM-dd HH:mm")
            : "长期有效";
    public string VipStatusBannerText => !VipIsLoggedIn
        ? "未登录会员账号，登录后可购买或激活VIP。"
        : (VipIsActive
            ? "VIP已开通"
            : "已登录普通版") + " 账号：" + VipAccountText + (VipIsActive ? " 到期：" + VipExpireText : " 可购买套餐或输入激活码升级。");
    public string VipLastOrderText => string.IsNullOrWhiteSpace(_vipState.LastOrderNo) ? "暂无订单" : _vipState.LastOrderNo;
    public bool HasPendingVipOrder => !string.IsNullOrWhiteSpace(_vipState.LastOrderNo);
    public Visibility VipPendingOrderVisibility => HasPendingVipOrder ? Visibility.Visible : Visibility.Collapsed;
    public string VipStatusMessage { get => _vipStatusMessage; private set => SetField(ref _vipStatusMessage, value); }

    public bool IsVipRegisterMode
    {
        get => _isVipRegisterMode;
        set
        {
            if (SetField(ref _isVipRegisterMode, value))
            {
                OnPropertyChanged(nameof(VipRegisterModeVisibility));
                OnPropertyChanged(nameof(VipLoginModeVisibility));
            }
        }
    }

    public Visibility VipRegisterModeVisibility => IsVipRegisterMode ? Visibility.Visible : Visibility.Collapsed;
    public Visibility VipLoginModeVisibility => IsVipRegisterMode ? Visibility.Collapsed : Visibility.Visible;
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

    public string VipUsername { get => _vipUsername; set => SetField(ref _vipUsername, value); }
    public string VipPassword { get => _vipPassword; set => SetField(ref _vipPassword, value); }
    public string VipConfirmPassword { get => _vipConfirmPassword; set => SetField(ref _vipConfirmPassword, value); }
    public string VipActivationCode { get => _vipActivationCode; set => SetField(ref _vipActivationCode, value); }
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
    /// Each change is saved straight to the settings file together with the current exclusion list.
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
    /// Unlike the other setters, visibility is raised even when the message is unchanged.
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

    public Visibility AdminWarningVisibility => string.IsNullOrWhiteSpace(AdminWarningMessage) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Command predicates are re-queried on every set, including when the value is unchanged.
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

    public NavigationItem? SelectedSlimCategory
    {
        get => _selectedSlimCategory;
        set
        {
            if (SetField(ref _selectedSlimCategory, value))
            {
                foreach (var category in SlimCategories)
                {
                    category.IsSelected = ReferenceEquals(category, value);
                }

                BuildCleanFileGroups();
                OnPropertyChanged(nameof(CurrentSlimCategoryTitle));
                OnPropertyChanged(nameof(SlimCategories));
            }
        }
    }

    /// <summary>
    /// Setting a selection forces IsDetailsExpanded to true only on that item and false on all
    /// others, so at most one item is expanded at a time. Null collapses all.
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

    public NavigationItem SelectedNavigationItem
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
                OnPropertyChanged(nameof(IsDeepActionsPage));
                OnPropertyChanged(nameof(IsChatCleanPage));
                OnPropertyChanged(nameof(IsDownloadsCleanPage));
                OnPropertyChanged(nameof(IsCleanHistoryPage));
                OnPropertyChanged(nameof(IsVipPage));
                OnPropertyChanged(nameof(IsSettingsPage));
                // Entering the large-file or settings page starts ad loads without awaiting them.
                // An exception from LoadAdAsync is not observed here.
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

    private static bool IsVipNavigation(NavigationItem item)
    {
        return item.PageType is "LargeFiles" or "DeepActions" or "ChatClean" or "DownloadsClean";
    }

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
    public bool IsDeepActionsPage => SelectedNavigationItem?.PageType == "DeepActions";
    public bool IsChatCleanPage => SelectedNavigationItem?.PageType == "ChatClean";
    public bool IsDownloadsCleanPage => SelectedNavigationItem?.PageType == "DownloadsClean";
    public bool IsCleanHistoryPage => SelectedNavigationItem?.PageType == "CleanHistory";
    public bool IsVipPage => SelectedNavigationItem?.PageType == "Vip";
    public bool IsSettingsPage => SelectedNavigationItem?.PageType == "Settings";
    public object CurrentPageViewModel => SelectedNavigationItem?.PageType switch
    {
        "Home" => _homeViewModel,
        "SystemClean" => _systemCleanPageViewModel,
        "PrivacyClean" => _privacyCleanPageViewModel,
        "LargeFiles" => _largeFilePageViewModel,
        "SpaceAnalysis" => _spaceAnalysisViewModel,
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
    public int FoundItemCount => CleanItems.Count(IsMeaningfulCleanItem);
    public int SelectedItemCount => CleanItems.Count(item => item.IsSelected);
    public long SelectedCleanableBytes => CleanItems.Where(item => item.IsSelected).Sum(item => item.EstimatedSizeBytes);
    public int HighRiskCount => CleanItems.Count(item => item.RiskLevel == "高风险");
    /// <summary>
    /// CanRunSafeClean and CanRunDeepClean use the same condition. Deep cleaning differs only in
    /// the extra prompt and the flag passed to the cleaner.
    /// </summary>
    public bool CanRunSafeClean => CanClean && HasScanned && !IsBusy && HasSelectedActionableItems;
    public bool CanRunDeepClean => CanClean && HasScanned && !IsBusy && HasSelectedActionableItems;
    public string ScanResultSummary => BuildScanSummaryText();
    public string SlimHeroSummary => BuildSlimHeroSummaryText();
    public string CurrentSlimCategoryTitle => SelectedSlimCategory?.Title ?? "系统清理";
    public string SlimMoveTargetText => $"默认路径：{TransferRootPath}";
    /// <summary>
    /// A warning shows below 21,474,836,480 bytes (20 GiB) free or 15% free rate. Severe means
    /// below 10,737,418,240 bytes (10 GiB) or 8%. Either condition alone triggers.
    /// </summary>
    public bool IsDiskSpaceWarning => DiskStatus.FreeBytes < 21474836480L || DiskStatus.FreeRate < 15.0;
    public bool IsDiskSpaceSevereWarning => DiskStatus.FreeBytes < 10737418240L || DiskStatus.FreeRate < 8.0;
    public string DiskSpaceWarningText => IsDiskSpaceSevereWarning
        ? "C盘空间严重不足，可能影响系统运行。"
        : "C盘可用空间偏低，建议清理。";
    /// <summary>
    /// The recommendation is the gap up to 20 GiB free, with a floor of 10 GiB when severe and 6
    /// GiB when only warning. For example, with 3 GiB free and severe, max(17, 10) gives 17 GiB.
    /// With 18 GiB free and warning, max(2, 6) gives 6 GiB.
    /// </summary>
    public string DiskSpaceRecommendedReleaseText => IsDiskSpaceSevereWarning
        ? $"建议尽快释放至少 {DiskScannerService.FormatSize(Math.Max(21474836480L - DiskStatus.FreeBytes, 10737418240L))}"
        : IsDiskSpaceWarning
            ? $"建议释放约 {DiskScannerService.FormatSize(Math.Max(21474836480L - DiskStatus.FreeBytes, 6442450944L))}"
            : "当前可用空间状态正常";
    public Visibility DiskSpaceWarningVisibility => IsDiskSpaceWarning ? Visibility.Visible : Visibility.Collapsed;
    public bool HasSelectedRiskItems => CleanFileGroups.SelectMany(group => group.Items)
        .Any(item => item.IsSelected && item.RiskLevel is CleanRiskLevel.Medium or CleanRiskLevel.High);
    public string SelectedCountSummary => $"已选择 {CleanFileGroups.SelectMany(group => group.Items).Count(item => item.IsSelected)} 项";
    public string SelectedSizeSummary => $"已选中 {DiskScannerService.FormatSize(CleanFileGroups.SelectMany(group => group.Items).Where(item => item.IsSelected).Sum(item => item.SizeBytes))}";
    /// <summary>
    /// Each read builds new groups and new CleanFileItems, and hooks a new PropertyChanged handler
    /// onto each. Every binding refresh raised by RaiseSummaryChanges produces another set, and
    /// derived totals here re-run that construction.
    /// </summary>
    public IEnumerable<CleanFileGroup> SystemCleanGroups => CreateSystemCleanGroups();
    public long SystemCleanTotalBytes => SystemCleanGroups.Sum(group => group.TotalSizeBytes);
    public string SystemCleanSummary => $"系统清理发现 {DiskScannerService.FormatSize(SystemCleanTotalBytes)}";
    public bool HasSystemCleanHighRisk => SystemCleanGroups.SelectMany(group => group.Items).Any(item => item.IsSelected && item.RiskLevel == CleanRiskLevel.High);
    public IEnumerable<CleanFileGroup> PrivacyCleanGroups => CreatePrivacyGroups();
    public long PrivacyCleanTotalBytes => PrivacyCleanGroups.Sum(group => group.TotalSizeBytes);
    public int PrivacyCleanItemCount => PrivacyCleanGroups.SelectMany(group => group.Items).Count();
    public string PrivacyCleanSummary => $"发现 {PrivacyCleanItemCount} 项隐私痕迹，可释放 {DiskScannerService.FormatSize(PrivacyCleanTotalBytes)}";
    public bool HasPrivacySensitiveSelection => PrivacyCleanGroups.SelectMany(group => group.Items).Any(item => item.IsSelected && (item.IsPrivacyRelated || item.NeedConfirm));
    public int PrivacyRiskCount => CleanItems.Count(IsPrivacySensitiveItem);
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
    public bool IsWeChatChatTab => SelectedChatTabIndex == 0;
    public string CurrentChatTitle => IsWeChatChatTab ? WeChatCleanSummary : QQCleanSummary;
    public IEnumerable<CleanFileGroup> CurrentChatGroups => IsWeChatChatTab ? WeChatCleanGroups : QQCleanGroups;
    public string CurrentChatSelectedCountSummary =>
        $"已选择 {CurrentChatGroups.SelectMany(group => group.Items).Count(item => item.IsSelected)} 项";
    public string CurrentChatSelectedSizeSummary =>
        $"已选中 {DiskScannerService.FormatSize(CurrentChatGroups.SelectMany(group => group.Items).Where(item => item.IsSelected).Sum(item => item.SizeBytes))}";
    public bool HasCurrentChatSensitiveSelection => CurrentChatGroups.SelectMany(group => group.Items)
        .Any(item => item.IsSelected && (item.NeedConfirm || item.IsPrivacyRelated));
    public string SmartAdviceBanner => "建议优先处理系统临时文件与浏览器缓存，既安全又容易释放空间。";
    public string HomeActionStatusText => BuildHomeActionStatusText();

    public int SystemCleanSelectedCount => SystemCleanGroups.SelectMany(group => group.Items).Count(item => item.IsSelected);
    public long SystemCleanSelectedBytes => SystemCleanGroups.SelectMany(group => group.Items).Where(item => item.IsSelected).Sum(item => item.SizeBytes);
    public string SystemCleanSelectedSummary => $"已选择 {SystemCleanSelectedCount} 项 · {DiskScannerService.FormatSize(SystemCleanSelectedBytes)}";
    public int PrivacyCleanSelectedCount => PrivacyCleanGroups.SelectMany(group => group.Items).Count(item => item.IsSelected);
    public long PrivacyCleanSelectedBytes => PrivacyCleanGroups.SelectMany(group => group.Items).Where(item => item.IsSelected).Sum(item => item.SizeBytes);
    public string PrivacyCleanSelectedSummary => $"已选择 {PrivacyCleanSelectedCount} 项 · {DiskScannerService.FormatSize(PrivacyCleanSelectedBytes)}";
    public int LargeFileCount => HasLargeFileScanCompleted ? FilteredLargeFileItems.Count() : 0;
    public long LargeFileTotalBytes => HasLargeFileScanCompleted ? FilteredLargeFileItems.Sum(item => item.SizeBytes) : 0L;
    public string LargeFileSummary => HasLargeFileScanCompleted
        ? LargeFileCount == 0 ? "未发现明显可释放项目" : $"发现 {LargeFileCount} 个大文件，共 {DiskScannerService.FormatSize(LargeFileTotalBytes)}"
        : "请先扫描，查看可释放空间";
    public int LargeFileSelectedCount => LargeFileItems.Count(item => item.IsSelected);
    public long LargeFileSelectedBytes => LargeFileItems.Where(item => item.IsSelected).Sum(item => item.SizeBytes);
    public string LargeFileSelectedSummary => $"已选择 {LargeFileSelectedCount} 项 · {DiskScannerService.FormatSize(LargeFileSelectedBytes)}";
    public bool HasLargeFileSensitiveSelection => LargeFileItems.Any(item => item.IsSelected && (item.NeedConfirm || item.IsUserFile || item.IsFromDownloads));
    public bool HasCleanHistory => CleanHistoryRecords.Count > 0;
    /// <summary>
    /// Sorted largest first on every read. "全部" skips the category filter. The list is empty until
    /// a large-file scan succeeds.
    /// </summary>
    public IEnumerable<LargeFileItem> FilteredLargeFileItems => HasLargeFileScanCompleted
        ? SelectedLargeFileCategory == "全部"
            ? LargeFileItems.OrderByDescending(item => item.SizeBytes)
            : LargeFileItems.Where(item => item.Category == SelectedLargeFileCategory).OrderByDescending(item => item.SizeBytes)
        : Enumerable.Empty<LargeFileItem>();

    /// <summary>
    /// The profile refresh runs before telemetry, so the first-open and start events carry the
    /// refreshed member state.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (VipIsLoggedIn)
        {
            await RefreshVipProfileAsync();
        }

        _telemetry.TrackFirstOpenIfNeeded(_vipState, new Dictionary<string, object>
        {
            ["isAdmin"] = AdminService.IsAdministrator(),
            ["isLoggedIn"] = VipIsLoggedIn
        });
        TrackClientEvent("app_start", new Dictionary<string, object>
        {
            ["isAdmin"] = AdminService.IsAdministrator(),
            ["isLoggedIn"] = VipIsLoggedIn
        });
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void LoadItems()
    {
        CleanItems.Clear();

        foreach (var category in _profiles.GetCategories())
        {
            var item = new CleanItem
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
            item.PropertyChanged += CleanItem_PropertyChanged;
            CleanItems.Add(item);
        }

        SelectedCleanItem = CleanItems.FirstOrDefault();
        RaiseSummaryChanges();
    }

    private void BuildSlimCategories()
    {
        SlimCategories.Clear();
        SlimCategories.Add(new NavigationItem
        {
            Key = "SystemClean",
            Title = "系统清理",
            Glyph = "\uE946",
            BadgeText = "--"
        });
        SlimCategories.Add(new NavigationItem
        {
            Key = "PrivacyClean",
            Title = "隐私清理",
            Glyph = "\uE72E",
            BadgeText = "--"
        });
        SlimCategories.Add(new NavigationItem
        {
            Key = "LargeFiles",
            Title = "大文件专清",
            Glyph = "\uE838",
            BadgeText = "--"
        });
        SlimCategories.Add(new NavigationItem
        {
            Key = "ChatClean",
            Title = "聊天软件清理",
            Glyph = "\uE8BD",
            BadgeText = "--"
        });
        SlimCategories.Add(new NavigationItem
        {
            Key = "DownloadPackages",
            Title = "下载与安装包",
            Glyph = "\uE896",
            BadgeText = "--"
        });
        SelectedSlimCategory = SlimCategories.FirstOrDefault();
    }

    private void BuildSlimCategoryBadges()
    {
        var systemSize = CleanItems.Where(item => item.Key is "WindowsTemp" or "UserTemp" or "RecycleBin" or "ThumbnailCache" or "WindowsUpdateCleanup" or "DeliveryOptimization" or "WindowsLogsTemp").Sum(item => item.EstimatedSizeBytes);
        // The privacy badge shows the sum of estimated file counts, not bytes, so it is shown as a
        // count.
        var privacyCount = CleanItems.Where(item => item.Key is "EdgeCache" or "ChromeCache" or "BrowserHistoryCookies").Sum(item => item.FileCount);
        var largeFilesSize = LargeFileItems.Sum(item => item.SizeBytes);
        var chatSize = CleanItems.Where(item => item.Key.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase) || item.Key.StartsWith("QQ", StringComparison.OrdinalIgnoreCase)).Sum(item => item.EstimatedSizeBytes);
        // Downloads uses a fixed estimate from EstimateCategoryBytes, while the other badges are
        // computed from scanned items.
        var downloadSize = EstimateCategoryBytes("DownloadPackages");

        UpdateSlimBadge("SystemClean", systemSize);
        UpdateSlimBadge("PrivacyClean", privacyCount, asCount: true);
        UpdateSlimBadge("LargeFiles", largeFilesSize);
        UpdateSlimBadge("ChatClean", chatSize);
        UpdateSlimBadge("DownloadPackages", downloadSize);

        UpdateNavigationBadge("Home", TotalCleanableBytes);
        UpdateNavigationBadge("SystemClean", systemSize);
        UpdateNavigationBadge("PrivacyClean", privacyCount, asCount: true);
        UpdateNavigationBadge("LargeFiles", largeFilesSize);
        UpdateNavigationBadge("ChatClean", chatSize);
        UpdateNavigationBadge("DownloadPackages", downloadSize);
        UpdateNavigationBadge("CleanHistory", CleanHistoryRecords.Count, asCount: true);
        UpdateNavigationBadge("Settings", 0, emptyWhenZero: true);
    }

    private static string BuildDisplayPath(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            return fullPath;
        }

        // Paths longer than 42 characters are shortened to the first 18 and last 20 characters
        // around "...". For example, a 60-character path shows 18 + 3 + 20 = 41 characters.
        return fullPath.Length <= 42 ? fullPath : $"{fullPath[..18]}...{fullPath[^20..]}";
    }

    private static string ExpandUserPath(string path)
    {
        return path.Replace("%USERNAME%", Environment.UserName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Modified and last-used dates are derived from the risk level relative to now, not read from
    /// disk. For example, a medium-risk item always shows 20 days ago.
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

    private static CleanRiskLevel MapRiskLevel(string riskLevel)
    {
        return riskLevel switch
        {
            "高风险" => CleanRiskLevel.High,
            "中风险" => CleanRiskLevel.Medium,
            "低风险" => CleanRiskLevel.Low,
            _ => CleanRiskLevel.Safe
        };
    }

    private static CleanSuggestAction MapSuggestAction(string suggestAction)
    {
        return suggestAction switch
        {
            "建议检查" => CleanSuggestAction.建议检查,
            "建议迁移" => CleanSuggestAction.建议迁移,
            "谨慎清理" => CleanSuggestAction.谨慎处理,
            "不建议自动清理" => CleanSuggestAction.不建议删除,
            _ => CleanSuggestAction.建议清理
        };
    }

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

    private static string BuildPrivacyAwareRiskMessage(CleanItem item)
    {
        if (item.Key is "WeChatChatImages" or "WeChatChatVideos" or "WeChatReceivedFiles"
            or "QQChatImages" or "QQChatVideos" or "QQReceivedFiles")
        {
            return "可能删除本机聊天文件记录，请确认已备份。";
        }

        if (item.Key.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase) ||
            item.Key.StartsWith("QQ", StringComparison.OrdinalIgnoreCase))
        {
            return item.RiskDescription;
        }

        if (item.Key is "ChromeCookies" or "EdgeCookies" or "BrowserHistoryCookies")
        {
            return "清理后可能需要重新登录网站。";
        }

        if (item.Key is "ChromeHistory" or "EdgeHistory")
        {
            return "浏览历史将被删除，存在隐私风险。";
        }

        if (item.Key is "RecentFiles" or "WindowsOpenHistory")
        {
            return "会清除最近打开和使用痕迹。";
        }

        return item.RiskDescription;
    }

    /// <summary>
    /// The first list wins even when canAutoClean is false, so those keys are always pre-selected.
    /// Privacy and chat-media keys, plus OldWindows and Minidump, are never pre-selected. Anything
    /// else is pre-selected only if auto-cleanable and Safe or Low risk.
    /// </summary>
    private static bool DetermineDefaultSelection(string cleanItemKey, CleanRiskLevel riskLevel, bool canAutoClean)
    {
        if (cleanItemKey is "UserTemp" or "WindowsTemp" or "ChromeCache" or "AppTempLogs" or "RecycleBin" or "QQLogFiles" or "ThumbnailCache" or "WeChatLogFiles" or "DirectXCache" or "QQCacheFiles" or "QQEmojiCache" or "EdgeCache" or "CrashDump" or "WeChatCacheFiles" or "WeChatEmojiCache" or "WeChatMiniProgramCache")
        {
            return true;
        }

        if (!canAutoClean)
        {
            return false;
        }

        if (cleanItemKey is "BrowserHistoryCookies" or "ChromeHistory" or "ChromeCookies" or "EdgeHistory" or "EdgeCookies" or "RecentFiles" or "WindowsOpenHistory" or "OldWindows" or "Minidump" or "WeChatChatImages" or "WeChatChatVideos" or "WeChatReceivedFiles" or "QQChatImages" or "QQChatVideos" or "QQReceivedFiles")
        {
            return false;
        }

        return riskLevel is CleanRiskLevel.Safe or CleanRiskLevel.Low;
    }

    private static string ToRiskLevelText(CleanRiskLevel level)
    {
        return level switch
        {
            CleanRiskLevel.Safe => "安全",
            CleanRiskLevel.Low => "低风险",
            CleanRiskLevel.Medium => "中风险",
            _ => "高风险"
        };
    }

    private static string ToSuggestActionText(CleanSuggestAction action)
    {
        return action.ToString();
    }

    private void UpdateSlimBadge(string key, long value, bool asCount = false, bool preferMb = false)
    {
        var item = SlimCategories.FirstOrDefault(item => item.Key == key);
        if (item is null)
        {
            return;
        }

        item.BadgeText = FormatBadgeText(value, asCount, preferMb);
        OnPropertyChanged(nameof(SlimCategories));
    }

    private void UpdateNavigationBadge(string key, long value, bool asCount = false, bool preferMb = false, bool emptyWhenZero = false)
    {
        var item = MainNavigationItems.FirstOrDefault(nav => nav.Key == key);
        if (item is null)
        {
            return;
        }

        // emptyWhenZero hides the badge instead of showing "--". Settings uses it, so its badge is
        // always blank.
        item.BadgeText = emptyWhenZero && value <= 0
            ? string.Empty
            : FormatBadgeText(value, asCount, preferMb);
    }

    /// <summary>
    /// Zero or negative values show "--". Counts show as plain numbers. With preferMb, values under
    /// 1 GiB show in MB with one decimal, for example 1,572,864 bytes shows "1.5 MB".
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

        if (preferMb && value < 1024L * 1024L * 1024L)
        {
            return $"{value / 1024d / 1024d:0.#} MB";
        }

        return DiskScannerService.FormatSize(value);
    }

    private long EstimateCategoryBytes(string key)
    {
        return key switch
        {
            "ChatClean" => 7689207808L,
            "DownloadPackages" => 13304332288L,
            _ => 0
        };
    }

    private static bool IsPrivacySensitiveItem(CleanItem item)
    {
        if (item.Key is "ChromeHistory" or "ChromeCookies" or "EdgeHistory" or "EdgeCookies" or "RecentFiles" or "WindowsOpenHistory")
        {
            return true;
        }

        if (item.Key is "WeChatChatImages" or "WeChatChatVideos" or "WeChatReceivedFiles"
            or "QQChatImages" or "QQChatVideos" or "QQReceivedFiles")
        {
            return true;
        }

        return item.Key.StartsWith("DownloadsSensitive", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsSensitiveDownloadKeyword(string pathOrName)
    {
        return SensitiveDownloadKeywords.Any(keyword => pathOrName.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    private bool HasSelectedActionableItems =>
        CleanItems.Any(item => item.IsSelected && IsActionableCleanItem(item));

    private bool HasMeaningfulScanResults => CleanItems.Any(IsMeaningfulCleanItem);

    private bool HasFailedScanItems => CleanItems.Any(item => item.ScanStatus == ScanStatus.Failed);

    private bool HasSpecialEstimatedResults =>
        CleanItems.Any(item => item.ScanStatus == ScanStatus.Completed && item.EstimatedSizeBytes <= 0 && item.IsMeaningfulResult);

    /// <summary>
    /// A failed item counts as meaningful, so it appears in groups and counts, where it shows its
    /// failure. A completed zero-size item counts only when flagged as a meaningful result, as with
    /// DISM estimates.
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

    /// <summary>
    /// Only completed, allowed items with a positive size can be cleaned. Selecting only failed or
    /// zero-size items leaves both clean commands disabled.
    /// </summary>
    private static bool IsActionableCleanItem(CleanItem item)
    {
        return item.ScanStatus == ScanStatus.Completed && item.EstimatedSizeBytes > 0 && item.IsAllowed;
    }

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

        // The failure text shows only when some item failed and nothing else is worth showing.
        // Mixed results show the normal totals.
        if (HasFailedScanItems && !HasMeaningfulScanResults && !HasSpecialEstimatedResults)
        {
            return string.IsNullOrWhiteSpace(_lastScanFailureMessage) ? "扫描失败，请重新扫描。" : $"扫描失败：{_lastScanFailureMessage}";
        }

        if (!HasMeaningfulScanResults)
        {
            return "未发现明显可释放项目。";
        }

        return $"发现 {DiskScannerService.FormatSize(TotalCleanableBytes)} 可释放，已勾选 {DiskScannerService.FormatSize(SelectedCleanableBytes)}。";
    }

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
            return string.IsNullOrWhiteSpace(_lastScanFailureMessage) ? "扫描失败，请重新扫描。" : $"扫描失败：{_lastScanFailureMessage}";
        }

        if (!HasMeaningfulScanResults)
        {
            return "未发现明显可释放项目。";
        }

        return $"发现 {DiskScannerService.FormatSize(TotalCleanableBytes)} 可释放，已勾选 {DiskScannerService.FormatSize(SelectedCleanableBytes)}";
    }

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
            return string.IsNullOrWhiteSpace(_lastScanFailureMessage) ? "扫描失败，请重新扫描" : $"扫描失败：{_lastScanFailureMessage}";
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

    private void UpdateNavigationAlerts()
    {
        foreach (var item in MainNavigationItems)
        {
            item.ShowAlert = item.Key switch
            {
                "Home" => IsDiskSpaceWarning,
                "PrivacyClean" => HasPrivacyRiskWarning,
                "ChatClean" => CleanItems.Any(cleanItem => (cleanItem.Key.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase) || cleanItem.Key.StartsWith("QQ", StringComparison.OrdinalIgnoreCase)) && IsMeaningfulCleanItem(cleanItem)),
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

    /// <summary>
    /// Only known category names are accepted. Counts and totals are raised here because the setter
    /// raises only the filtered list.
    /// </summary>
    private void SelectLargeFileCategory(object? parameter)
    {
        if (parameter is string category && LargeFileCategories.Contains(category))
        {
            SelectedLargeFileCategory = category;
            OnPropertyChanged(nameof(LargeFileCount));
            OnPropertyChanged(nameof(LargeFileTotalBytes));
            OnPropertyChanged(nameof(LargeFileSummary));
        }
    }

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

    private IEnumerable<CleanFileGroup> CreateCleanFileGroups(string categoryKey)
    {
        return categoryKey switch
        {
            "SystemClean" => CreateSystemCleanGroups(),
            "PrivacyClean" => CreatePrivacyGroups(),
            "LargeFiles" => CreateLargeFileGroups(),
            "ChatClean" => CreateChatGroups(),
            "DownloadPackages" => CreateDownloadGroups(),
            _ => Array.Empty<CleanFileGroup>()
        };
    }

    /// <summary>
    /// WeChat groups come before QQ groups in the combined chat category.
    /// </summary>
    private IEnumerable<CleanFileGroup> CreateChatGroups()
    {
        return CreateWeChatGroups().Concat(CreateQQGroups());
    }

    private IEnumerable<CleanFileGroup> CreateSystemCleanGroups()
    {
        return
        [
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
        ].Where(group => group.Items.Count > 0);
    }

    private IEnumerable<CleanFileGroup> CreatePrivacyGroups()
    {
        return
        [
            CreateCleanItemGroup("Chrome 浏览器", "隐私清理", "Chrome 浏览缓存、历史与 Cookies。", CleanItems.Where(item => item.Key is "ChromeCache" or "ChromeHistory" or "ChromeCookies"), "浏览器缓存"),
            CreateCleanItemGroup("Edge 浏览器", "隐私清理", "Edge 浏览缓存、历史与 Cookies。", CleanItems.Where(item => item.Key is "EdgeCache" or "EdgeHistory" or "EdgeCookies"), "浏览器缓存"),
            CreateCleanItemGroup("系统使用痕迹", "隐私清理", "最近打开记录、临时打开痕迹、崩溃报告与应用临时日志。", CleanItems.Where(item => item.Key is "RecentFiles" or "WindowsOpenHistory" or "CrashDump" or "AppTempLogs" or "ThumbnailCache"), "系统痕迹")
        ].Where(group => group.Items.Count > 0);
    }

    private IEnumerable<CleanFileGroup> CreateWeChatGroups()
    {
        return
        [
            CreateCleanItemGroup("聊天图片", "微信专清", "聊天图片默认不勾选，删除前请确认已备份。", CleanItems.Where(item => item.Key == "WeChatChatImages"), "聊天图片"),
            CreateCleanItemGroup("聊天视频", "微信专清", "聊天视频默认不勾选，删除后可能无法回看。", CleanItems.Where(item => item.Key == "WeChatChatVideos"), "聊天视频"),
            CreateCleanItemGroup("文件接收", "微信专清", "接收文件默认不勾选，建议先迁移再处理。", CleanItems.Where(item => item.Key == "WeChatReceivedFiles"), "文件接收"),
            CreateCleanItemGroup("缓存文件", "微信专清", "缓存文件可优先处理。", CleanItems.Where(item => item.Key == "WeChatCacheFiles"), "缓存文件"),
            CreateCleanItemGroup("日志文件", "微信专清", "日志文件不影响日常聊天。", CleanItems.Where(item => item.Key == "WeChatLogFiles"), "日志文件"),
            CreateCleanItemGroup("小程序缓存", "微信专清", "小程序缓存清理后会重新加载。", CleanItems.Where(item => item.Key == "WeChatMiniProgramCache"), "小程序缓存"),
            CreateCleanItemGroup("头像和表情缓存", "微信专清", "头像和表情会在需要时重新拉取。", CleanItems.Where(item => item.Key == "WeChatEmojiCache"), "头像和表情缓存")
        ].Where(group => group.Items.Count > 0);
    }

    private IEnumerable<CleanFileGroup> CreateQQGroups()
    {
        return
        [
            CreateCleanItemGroup("聊天图片", "QQ专清", "聊天图片默认不勾选，建议确认后处理。", CleanItems.Where(item => item.Key == "QQChatImages"), "聊天图片"),
            CreateCleanItemGroup("聊天视频", "QQ专清", "聊天视频默认不勾选，删除后可能无法回看。", CleanItems.Where(item => item.Key == "QQChatVideos"), "聊天视频"),
            CreateCleanItemGroup("接收文件", "QQ专清", "接收文件默认不勾选，建议先迁移。", CleanItems.Where(item => item.Key == "QQReceivedFiles"), "接收文件"),
            CreateCleanItemGroup("缓存文件", "QQ专清", "缓存文件可优先处理。", CleanItems.Where(item => item.Key == "QQCacheFiles"), "缓存文件"),
            CreateCleanItemGroup("日志文件", "QQ专清", "日志文件不影响日常使用。", CleanItems.Where(item => item.Key == "QQLogFiles"), "日志文件"),
            CreateCleanItemGroup("表情缓存", "QQ专清", "表情和头像会在需要时重新加载。", CleanItems.Where(item => item.Key == "QQEmojiCache"), "表情缓存")
        ].Where(group => group.Items.Count > 0);
    }

    private IEnumerable<CleanFileGroup> CreateLargeFileGroups()
    {
        return
        [
            CreateLargeFileGroup("下载目录", "大文件专清", LargeFileItems.Where(item => item.Type == "下载内容"), "下载目录中的大型文件，默认建议人工检查。"),
            CreateLargeFileGroup("系统文件", "大文件专清", LargeFileItems.Where(item => item.Type == "系统文件"), "系统保护文件仅展示说明，不可删除。"),
            CreateLargeFileGroup("软件目录", "大文件专清", LargeFileItems.Where(item => item.Type == "软件目录"), "大型软件目录建议通过卸载程序处理。"),
            CreateLargeFileGroup("用户文件", "大文件专清", LargeFileItems.Where(item => item.Type == "用户文件"), "用户目录中的大文件建议迁移或人工确认。")
        ].Where(group => group.Items.Count > 0);
    }

    private IEnumerable<CleanFileGroup> CreateDownloadGroups()
    {
        // The Downloads path is built from the C:\Users pattern and the current user name, not
        // from the profile folder. The three rows below use fixed sizes rather than scanned ones,
        // and none is pre-selected.
        var download = ExpandUserPath(@"C:\Users\%USERNAME%\Downloads");
        var group = new CleanFileGroup
        {
            GroupName = "下载目录",
            Category = "下载与安装包",
            Description = "下载目录、安装包与压缩包默认不勾选，建议人工确认。",
            RiskLevel = CleanRiskLevel.Medium,
            SuggestAction = CleanSuggestAction.建议检查,
            IsExpanded = true,
            PrimaryPath = download,
            DisplayPath = BuildDisplayPath(download)
        };
        group.Items.Add(CreateManualCleanFileItem("安装包集合", download + @"\Installers", "安装包", 8589934592L, "Downloads", CleanRiskLevel.Medium, "安装包可迁移或人工确认后删除。", CleanSuggestAction.建议检查, false, true, false, false, DateTime.Now.AddDays(-30), DateTime.Now.AddDays(-10)));
        group.Items.Add(CreateManualCleanFileItem("压缩包集合", download + @"\Archives", "压缩包", 3221225472L, "Downloads", CleanRiskLevel.Low, "压缩包建议迁移，不默认清理。", CleanSuggestAction.建议迁移, false, true, false, false, DateTime.Now.AddDays(-25), null));
        group.Items.Add(CreateManualCleanFileItem("杂项下载文件", download, "下载内容", 1468006400L, "Downloads", CleanRiskLevel.Low, "下载目录默认不勾选。", CleanSuggestAction.建议检查, false, true, false, false, DateTime.Now.AddDays(-7), DateTime.Now.AddDays(-3)));
        FinalizeGroup(group);
        return [group];
    }

    private CleanFileGroup CreateCleanItemGroup(string groupName, string category, string description, IEnumerable<CleanItem> items, string defaultFileType)
    {
        var group = new CleanFileGroup
        {
            GroupName = groupName,
            Category = category,
            Description = description,
            IsExpanded = true
        };

        // Only items with a size, a meaningful result or a failed scan become rows. A group whose
        // items are all unscanned or empty ends up with zero items and is dropped by the callers'
        // Count > 0 filter.
        foreach (var item in items.Where(IsMeaningfulCleanItem))
        {
            // WindowsUpdateCleanup is handled through DISM, not by deleting a path. It therefore
            // shows a fixed label instead of a path, is never auto-cleanable and always needs
            // confirmation.
            var displayPath = item.Key == "WindowsUpdateCleanup" ? "通过 DISM 官方清理" : BuildDisplayPath(item.PrimaryPath);
            var cleanFileItem = new CleanFileItem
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
                NeedConfirm = item.Key is "WindowsUpdateCleanup" or "OldWindows" or "Minidump" or "BrowserHistoryCookies" or "ChromeHistory" or "ChromeCookies" or "EdgeHistory" or "EdgeCookies" or "RecentFiles" or "WindowsOpenHistory" or "WeChatChatImages" or "WeChatChatVideos" or "WeChatReceivedFiles" or "QQChatImages" or "QQChatVideos" or "QQReceivedFiles" || item.AutoCleanText != "可自动清理" || item.RiskLevel is "中风险" or "高风险",
                IsPrivacyRelated = item.Key is "BrowserHistoryCookies" or "ChromeHistory" or "ChromeCookies" or "EdgeHistory" or "EdgeCookies" or "RecentFiles" or "WindowsOpenHistory" or "WeChatChatImages" or "WeChatChatVideos" or "WeChatReceivedFiles" or "QQChatImages" or "QQChatVideos" or "QQReceivedFiles",
                IsSystemProtected = false,
                SourceApp = ResolveSourceApp(item),
                IsSelected = DetermineDefaultSelection(item.Key, MapRiskLevel(item.RiskLevel), item.Key != "WindowsUpdateCleanup" && item.AutoCleanText == "可自动清理")
            };
            HookCleanFileItem(cleanFileItem);
            group.Items.Add(cleanFileItem);
        }

        FinalizeGroup(group);
        return group;
    }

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
            // Paging, hibernation and swap files are matched by name suffix. They always get High
            // risk, a "do not delete" suggestion and the system-protected flag, whatever Type they
            // carry.
            var protectedFile = item.Path.EndsWith("pagefile.sys", StringComparison.OrdinalIgnoreCase)
                || item.Path.EndsWith("hiberfil.sys", StringComparison.OrdinalIgnoreCase)
                || item.Path.EndsWith("swapfile.sys", StringComparison.OrdinalIgnoreCase);

            // The chain compares Type against "下载内容" and "软件目录". CreateLargeFileItem sets Type
            // from GetLargeFileTypeLabel, so its Downloads files carry "下载目录" and fall through to
            // Low. The same applies to CreateLargeFileGroups, which filters on these Type texts.
            var riskLevel = protectedFile
                ? CleanRiskLevel.High
                : item.Type == "下载内容"
                    ? CleanRiskLevel.Medium
                    : item.Type == "软件目录"
                        ? CleanRiskLevel.Medium
                        : CleanRiskLevel.Low;

            var suggestAction = protectedFile
                ? CleanSuggestAction.不建议删除
                : item.Type == "下载内容"
                    ? CleanSuggestAction.建议检查
                    : item.Type == "软件目录"
                        ? CleanSuggestAction.谨慎处理
                        : CleanSuggestAction.建议迁移;

            var cleanFile = new CleanFileItem
            {
                Name = item.Name,
                FullPath = item.Path,
                DisplayPath = BuildDisplayPath(item.Path),
                FileType = item.Type switch
                {
                    "系统文件" => "系统缓存",
                    "下载内容" => "安装包",
                    "软件目录" => "应用缓存",
                    _ => "大文件"
                },
                SizeBytes = item.SizeBytes,
                HasScannedSize = true,
                LastModifiedTime = DateTime.Now.AddDays(-20),
                LastUsedTime = item.Type == "下载内容" ? DateTime.Now.AddDays(-8) : null,
                RiskLevel = riskLevel,
                RiskMessage = protectedFile ? "系统保护，不可删除" : item.RiskDescription,
                SuggestAction = suggestAction,
                CanAutoClean = false,
                NeedConfirm = true,
                IsPrivacyRelated = false,
                IsSystemProtected = protectedFile,
                SourceApp = item.Type == "软件目录" ? "Windows" : item.Type == "下载内容" ? "Downloads" : "Windows",
                IsSelected = false
            };
            HookCleanFileItem(cleanFile);
            group.Items.Add(cleanFile);
        }

        FinalizeGroup(group);
        return group;
    }

    private CleanFileItem CreateManualCleanFileItem(string name, string fullPath, string fileType, long sizeBytes, string sourceApp, CleanRiskLevel riskLevel, string riskMessage, CleanSuggestAction suggestAction, bool canAutoClean, bool needConfirm, bool isPrivacyRelated, bool isSystemProtected, DateTime lastModified, DateTime? lastUsed)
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

    private void FinalizeGroup(CleanFileGroup group)
    {
        group.TotalSizeBytes = group.Items.Sum(item => item.SizeBytes);
        group.ItemCount = group.Items.Count;
        group.HasScannedSize = group.Items.Any(item => item.HasScannedSize);
        // An empty group keeps any PrimaryPath set before this call, as CreateDownloadGroups does.
        // Otherwise the first item's path wins.
        group.PrimaryPath = group.Items.FirstOrDefault()?.FullPath ?? group.PrimaryPath;
        group.DisplayPath = string.IsNullOrWhiteSpace(group.PrimaryPath) ? group.DisplayPath : BuildDisplayPath(group.PrimaryPath);
        group.IsSelected = group.Items.Any(item => item.IsSelected);
        group.ScanStatus = DetermineGroupScanStatus(group.Items);
        group.ScanDisplayText = BuildGroupScanDisplayText(group);
        // The group takes its worst item's risk: High over Medium over Low over Safe. Suggested
        // actions are ranked the same way, from "do not delete" down to the default clean
        // suggestion.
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

    private static ScanStatus DetermineGroupScanStatus(IEnumerable<CleanFileItem> items)
    {
        var itemList = items.ToList();
        if (itemList.Count == 0)
        {
            return ScanStatus.NotScanned;
        }

        // A group counts as Completed as soon as one item has a size, or has a display text other
        // than the two "nothing found" texts. This outranks Scanning and Failed on other items, so
        // a partly failed group still shows its size.
        if (itemList.Any(item => item.ScanStatus == ScanStatus.Completed && (item.SizeBytes > 0 || (!string.IsNullOrWhiteSpace(item.ScanDisplayText) && item.ScanDisplayText is not ("无可释放" or "未发现")))))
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

        // This is reached only for mixes such as Empty with NotScanned, where no item is
        // Completed, Scanning or Failed. Such a group is reported as Empty.
        return itemList.Any(item => item.ScanStatus == ScanStatus.Completed)
            ? ScanStatus.Completed
            : ScanStatus.Empty;
    }

    private static string BuildGroupScanDisplayText(CleanFileGroup group)
    {
        return group.ScanStatus switch
        {
            ScanStatus.NotScanned => "待扫描",
            ScanStatus.Scanning => "扫描中...",
            ScanStatus.Failed => "扫描失败",
            ScanStatus.Empty => "未发现",
            ScanStatus.Completed when group.TotalSizeBytes > 0 => DiskScannerService.FormatSize(group.TotalSizeBytes),
            ScanStatus.Completed => group.Items.Select(item => item.ScanDisplayText).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text) && text is not ("无可释放" or "未发现")) ?? "无可释放",
            _ => "待扫描"
        };
    }

    /// <summary>
    /// These views wrap list snapshots, so they must be rebuilt and re-raised after items change.
    /// Edits to CleanItems alone do not show in them.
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
    /// Without administrator rights, scanning still works but both clean commands stay disabled
    /// through CanClean.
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

    private void RefreshDiskStatus(string? state = null, string? detail = null)
    {
        var (total, used, free) = _scanner.GetDriveInfo();
        // DiskStatus is replaced with a new instance, so its binding sees a change. State and
        // detail left null keep the previous values, which is how the silent rescan preserves
        // text. Health is "良好" only when more than 20% is free. A total of 0 yields a usage rate
        // of 0 instead of dividing by zero.
        DiskStatus = new DiskStatusInfo
        {
            HealthStatus = free > total * 0.2 ? "良好" : "关注",
            TotalBytes = total,
            UsedBytes = used,
            FreeBytes = free,
            UsageRate = total == 0 ? 0 : used * 100d / total,
            TemperatureText = "未检测",
            CurrentState = state ?? DiskStatus.CurrentState,
            CurrentStateDetail = detail ?? DiskStatus.CurrentStateDetail
        };
        // Only the navigation alerts are refreshed here. The disk-warning properties that read
        // DiskStatus update only when RaiseSummaryChanges runs.
        UpdateNavigationAlerts();
    }

    /// <summary>
    /// IsBusy is set before any await, which disables the command predicates that check !IsBusy.
    /// The finally always clears it and refreshes summaries, even after an exception.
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
                TrackClientEvent("scan_start", new Dictionary<string, object>
                {
                    ["module"] = "home"
                });
            }

            if (clearReleaseMessage)
            {
                LastReleasedBytes = 0;
            }
            // The scanner fills the sizes and statuses on CleanItems in place. Everything after
            // this line reads those updated items.
            var cleanable = await _scanner.ScanAsync(CleanItems);
            TotalCleanableBytes = cleanable;
            HasScanned = true;
            LastScanTimeText = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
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
            // Admin state is re-checked on every scan, so CanClean follows the current process
            // elevation.
            UpdateAdminState();
            // RebuildInsights already calls BuildSlimCategoryBadges and BuildCleanFileGroups, so
            // the next two calls repeat that work.
            RebuildInsights();
            BuildSlimCategoryBadges();
            BuildCleanFileGroups();
            if (showScanStatus)
            {
                TrackClientEvent("scan_complete", new Dictionary<string, object>
                {
                    ["module"] = "home",
                    ["cleanableBytes"] = cleanable,
                    ["foundItemCount"] = FoundItemCount
                });
            }
        }
        catch (Exception ex)
        {
            // A failure keeps HasScanned and any results from an earlier successful scan. Only the
            // failure message and status text change.
            _lastScanFailureMessage = ex.Message;
            RefreshDiskStatus("已就绪", $"扫描失败：{ex.Message}");
            _log.Error(ex.Message);
            if (showScanStatus)
            {
                TrackClientEvent("scan_failed", new Dictionary<string, object>
                {
                    ["module"] = "home"
                });
            }
        }
        finally
        {
            if (showScanStatus)
            {
                IsScanning = false;
            }
            IsBusy = false;
            RaiseSummaryChanges();
        }
    }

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
            // Sample text from the profile is kept. A generated text is only filled in when the
            // profile left it blank, and it stays once set, even across later scans.
            if (string.IsNullOrWhiteSpace(item.SampleFilesText))
            {
                item.SampleFilesText = BuildSampleFilesText(item);
            }
        }
    }

    /// <summary>
    /// This returns an estimated file count, not a counted one. The size is divided by an assumed
    /// average per file: 256 MB for high risk, 64 MB for medium, 24 MB otherwise. It is rounded and
    /// at least 1. For example, 100 MB at low risk gives round(4.17) = 4, and 10 MB gives 1.
    /// </summary>
    private static int EstimateFileCount(long sizeBytes, string riskLevel)
    {
        if (sizeBytes <= 0)
        {
            return 0;
        }

        // The multiplications are done in long. An int product would overflow once the multiplier
        // reached 2 GB.
        long assumed = riskLevel == "高风险" ? 256L * 1024 * 1024 : riskLevel == "中风险" ? 64L * 1024 * 1024 : 24L * 1024 * 1024;
        return Math.Max(1, (int)Math.Round(sizeBytes / (double)assumed));
    }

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

        if (item.ScanStatus == ScanStatus.Completed && item.EstimatedSizeBytes <= 0 && !item.IsMeaningfulResult)
        {
            return "无可释放";
        }

        if (item.ScanStatus == ScanStatus.Completed && item.EstimatedSizeBytes <= 0)
        {
            return "需进一步分析后确认范围";
        }

        // The date range is chosen from the risk level, not from the scanned files.
        return item.RiskLevel switch
        {
            "高风险" => "最近 30 - 360 天",
            "中风险" => "最近 15 - 180 天",
            _ => "最近 1 - 60 天"
        };
    }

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

        if (item.ScanStatus == ScanStatus.Completed && item.EstimatedSizeBytes <= 0 && !item.IsMeaningfulResult)
        {
            return "当前未发现需要处理的典型文件";
        }

        if (item.ScanStatus == ScanStatus.Completed && item.EstimatedSizeBytes <= 0)
        {
            return "该项目需进一步分析，清理前请手动确认。";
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
    /// Every confirmation gate below runs before IsBusy is set, and any refusal returns early with
    /// a status message. A cancelled clean therefore never touches files, never writes a history
    /// record and never triggers a rescan. Each gate is skipped when its callback is null, so with
    /// no callbacks wired the clean runs without asking.
    /// </summary>
    private async Task CleanAsync(bool deep)
    {
        if (!CanClean || !HasScanned)
        {
            return;
        }

        // The pattern binds as IsSelected && (Key is A or B or ...), so only selected browser
        // history/cookie and chat media items are collected. RecentFiles and WindowsOpenHistory
        // are not in this list, so selecting them alone raises no privacy prompt here.
        var confirmedPrivacyItems = CleanItems.Where(item => item.IsSelected && item.Key is "BrowserHistoryCookies" or "ChromeHistory" or "ChromeCookies" or "EdgeHistory" or "EdgeCookies" or "WeChatChatImages" or "WeChatChatVideos" or "WeChatReceivedFiles" or "QQChatImages" or "QQChatVideos" or "QQReceivedFiles").ToList();
        if (confirmedPrivacyItems.Count > 0 && ConfirmPrivacyCleanRequest is not null && !ConfirmPrivacyCleanRequest(confirmedPrivacyItems))
        {
            RefreshDiskStatus("已就绪", "隐私清理已取消");
            return;
        }

        // Large-file items come from a separate collection that _cleaner.CleanAsync is not given.
        // This prompt is still asked when any selected user or Downloads file exists, and a
        // refusal cancels the whole clean.
        var confirmedLargeFiles = LargeFileItems.Where(item => item.IsSelected && (item.IsUserFile || item.IsFromDownloads)).ToList();
        if (confirmedLargeFiles.Count > 0 && ConfirmLargeFileCleanRequest is not null && !ConfirmLargeFileCleanRequest(confirmedLargeFiles))
        {
            RefreshDiskStatus("已就绪", "大文件清理已取消");
            return;
        }

        var selectedWeChatItems = CleanItems.Where(item => item.IsSelected && item.Key.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase)).ToList();
        // The running-process check is only made when a WeChat item is selected. It asks once for
        // all WeChat items; a "no" cancels the entire clean, not just the WeChat part.
        if (selectedWeChatItems.Count > 0 && IsAnyProcessRunning(new[] { "WeChat", "Weixin", "WeChatAppEx" }) && ConfirmAppRunningRequest is not null && !ConfirmAppRunningRequest("微信"))
        {
            RefreshDiskStatus("已就绪", "微信专清已取消");
            return;
        }

        var selectedQQItems = CleanItems.Where(item => item.IsSelected && item.Key.StartsWith("QQ", StringComparison.OrdinalIgnoreCase)).ToList();
        if (selectedQQItems.Count > 0 && IsAnyProcessRunning(new[] { "QQ", "QQScLauncher", "TIM" }) && ConfirmAppRunningRequest is not null && !ConfirmAppRunningRequest("QQ / TIM"))
        {
            RefreshDiskStatus("已就绪", "QQ 专清已取消");
            return;
        }

        if (deep)
        {
            var highRiskItems = CleanItems.Where(item => item.IsSelected && item.RiskLevel == "高风险").ToList();
            // The deep-clean prompt is asked even when highRiskItems is empty, so the callback
            // must handle an empty list.
            if (ConfirmDeepCleanRequest is not null && !ConfirmDeepCleanRequest(highRiskItems))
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
            // The selected size is captured before cleaning. It is the fallback for
            // LastReleasedBytes when the cleaner reports 0 or less released bytes. For example,
            // with 3 GB selected and ReleasedBytes 0, the history shows 3 GB.
            var selectedBeforeClean = SelectedCleanableBytes;
            RefreshDiskStatus("正在清理", "正在清理，请勿关闭程序...");
            TrackClientEvent("clean_start", new Dictionary<string, object>
            {
                ["mode"] = deep ? "deep" : "safe",
                ["selectedBytes"] = selectedBeforeClean,
                ["selectedCount"] = CleanItems.Count(item => item.IsSelected)
            });
            var result = await _cleaner.CleanAsync(CleanItems, deep, new Progress<int>(_ => { }));
            _log.Info("清理流程结束");
            LastReleasedBytes = result.ReleasedBytes > 0 ? result.ReleasedBytes : selectedBeforeClean;
            // This record is inserted directly rather than through AddCleanHistoryRecord, so
            // HasCleanHistory and the CleanHistory badge update only through later summary/badge
            // refreshes.
            CleanHistoryRecords.Insert(0, new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = deep ? "深度清理" : "安全清理",
                ReleasedBytes = LastReleasedBytes,
                ItemCount = CleanItems.Count(item => item.IsSelected),
                MovedCount = result.MovedFileCount,
                SkippedCount = result.SkippedFileCount,
                FailedCount = result.FailedFileCount,
                IssueSummary = CleanResultFormatter.BuildIssueSummary(result),
                Result = result.Success ? "已完成" : "部分完成"
            });
            // The rescan passes clearReleaseMessage: false so the released size just set survives.
            // It passes showScanStatus: false so it emits no scan telemetry and leaves IsScanning
            // alone. It sets IsBusy itself, and this method's finally resets it again afterwards.
            await ScanAsync(clearReleaseMessage: false, showScanStatus: false);
            // This runs after the rescan on purpose. The rescan's RefreshDiskStatus() keeps the
            // previous state text, and this call then overwrites it with the clean result.
            RefreshDiskStatus("清理完成", $"本次已释放 {DiskScannerService.FormatSize(LastReleasedBytes)} 空间");
            TrackClientEvent("clean_complete", new Dictionary<string, object>
            {
                ["mode"] = deep ? "deep" : "safe",
                ["releasedBytes"] = LastReleasedBytes,
                ["failedCount"] = result.FailedFileCount,
                ["skippedCount"] = result.SkippedFileCount
            });
        }
        catch (Exception ex)
        {
            CleanHistoryRecords.Insert(0, new CleanHistoryRecord
            {
                Time = DateTime.Now,
                CleanType = deep ? "深度清理" : "安全清理",
                ReleasedBytes = 0,
                ItemCount = CleanItems.Count(item => item.IsSelected),
                Result = "失败"
            });
            RefreshDiskStatus("已就绪", "清理失败，请检查日志");
            _log.Error(ex.Message);
            TrackClientEvent("clean_failed", new Dictionary<string, object>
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

    private async Task RefreshLargeFileAnalysisAsync()
    {
        try
        {
            _lastScanFailureMessage = string.Empty;
            IsBusy = true;
            IsScanning = true;
            RefreshDiskStatus("正在扫描", "正在扫描，请稍候...");
            var items = await Task.Run(() =>
            {
                var found = new List<LargeFileItem>();
                // Each root is capped at 8000 enumerated files in ScanLargeFiles, so a large Users
                // tree may stop before reaching deeper files. Roots that do not exist are skipped
                // silently.
                ScanLargeFiles(found, Path.Combine(@"C:\", "Users"));
                ScanLargeFiles(found, Path.Combine(@"C:\", "Users", "Public"));
                ScanLargeFiles(found, Path.Combine(@"C:\", "ProgramData"));
                ScanLargeFiles(found, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
                ScanLargeFiles(found, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs"));
                ScanLargeFiles(found, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "Download"));
                ScanLargeFiles(found, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
                ScanLargeFiles(found, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
                ScanLargeFiles(found, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)));

                AddProtectedSystemFile(found, @"C:\pagefile.sys");
                AddProtectedSystemFile(found, @"C:\hiberfil.sys");
                AddProtectedSystemFile(found, @"C:\swapfile.sys");
                AddProgramFilesTopLevel(found, @"C:\Program Files");
                AddProgramFilesTopLevel(found, @"C:\Program Files (x86)");

                // Sorting by size first makes GroupBy(...).First() keep the largest entry when a
                // path is found twice. Public is scanned both on its own and under Users, which
                // produces such duplicates. Paths compare case-insensitively, and only the 120
                // largest survive.
                return found.OrderByDescending(item => item.SizeBytes)
                    .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderByDescending(item => item.SizeBytes)
                    .Take(120)
                    .ToList();
            });

            LargeFileItems.Clear();
            foreach (var item in items)
            {
                // A handler is attached to each new item, but handlers on cleared items are not
                // detached. The old items stay referenced for as long as they are reachable
                // elsewhere.
                item.PropertyChanged += LargeFileItem_PropertyChanged;
                LargeFileItems.Add(item);
            }

            // The flag is set only after LargeFileItems is fully rebuilt. Until then,
            // FilteredLargeFileItems, LargeFileCount and LargeFileTotalBytes report empty or zero.
            // A failed scan leaves the previous value.
            _hasLargeFileScanCompleted = true;
            OnPropertyChanged(nameof(FilteredLargeFileItems));
            OnPropertyChanged(nameof(LargeFileCount));
            OnPropertyChanged(nameof(LargeFileTotalBytes));
            OnPropertyChanged(nameof(LargeFileSummary));
            RefreshDiskStatus("已就绪", items.Count == 0 ? "未发现可释放项目" : "已完成扫描，请勾选需要处理的项目");
        }
        catch (Exception ex)
        {
            _lastScanFailureMessage = ex.Message;
            _log.Warn($"大文件分析暂时不可用: {ex.Message}");
            RefreshDiskStatus("已就绪", $"扫描失败：{ex.Message}");
        }
        finally
        {
            IsScanning = false;
            IsBusy = false;
            RaiseSummaryChanges();
        }
    }

    private void ScanLargeFiles(ICollection<LargeFileItem> items, string root)
    {
        try
        {
            if (!Directory.Exists(root))
            {
                return;
            }

            // The Take(8000) counts every enumerated file, not only large ones. Files under 50 MB
            // (52,428,800 bytes) still use up the budget.
            foreach (var file in FileSafetyHelper.EnumerateFilesSafe(root).Take(8000))
            {
                try
                {
                    var info = new FileInfo(file);
                    if (!info.Exists || info.Length < 50L * 1024 * 1024)
                    {
                        continue;
                    }

                    items.Add(CreateLargeFileItem(info));
                }
                catch
                {
                    continue;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"大文件扫描失败 {root}: {ex.Message}");
        }
    }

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

    private void AddProgramFilesTopLevel(ICollection<LargeFileItem> items, string root)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        try
        {
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                long size = 0;
                try
                {
                    // Only files directly inside each Program Files subfolder are summed
                    // (TopDirectoryOnly). A folder holding most data in subfolders can fall under
                    // the 200 MB (209,715,200 bytes) threshold. A folder that throws is skipped.
                    size = Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly).Sum(file => new FileInfo(file).Length);
                }
                catch
                {
                    continue;
                }

                if (size >= 200L * 1024 * 1024)
                {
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
        }
        catch (Exception ex)
        {
            _log.Warn($"Program Files 统计失败 {root}: {ex.Message}");
        }
    }

    private LargeFileItem CreateLargeFileItem(FileInfo info)
    {
        var category = ClassifyLargeFileCategory(info.Extension);
        // The folder checks look for \Downloads\ and similar segments anywhere in the full path. A
        // file under any folder with that name counts, not only the user's own Downloads.
        var inDownloads = info.FullName.Contains(@"\Downloads\", StringComparison.OrdinalIgnoreCase);
        var inDesktop = info.FullName.Contains(@"\Desktop\", StringComparison.OrdinalIgnoreCase);
        var inDocuments = info.FullName.Contains(@"\Documents\", StringComparison.OrdinalIgnoreCase);
        // Any path containing \Users\ counts as a user file, so every file found under C:\Users
        // needs confirmation and triggers the large-file prompt in CleanAsync.
        var isUserFile = inDownloads || inDesktop || inDocuments || info.FullName.Contains(@"\Users\", StringComparison.OrdinalIgnoreCase);
        // The sensitive-keyword check is applied to the file name only, and only for files in a
        // Downloads folder.
        var sensitive = inDownloads && ContainsSensitiveDownloadKeyword(info.Name);
        return new LargeFileItem
        {
            Name = info.Name,
            Path = info.FullName,
            DisplayPath = BuildDisplayPath(info.FullName),
            Category = category,
            Type = GetLargeFileTypeLabel(category, info.FullName),
            SizeBytes = info.Length,
            LastModifiedTime = info.LastWriteTime,
            RiskDescription = GetLargeFileRiskDescription(info.FullName, isUserFile, inDownloads, inDesktop, inDocuments, sensitive),
            SuggestionAction = GetLargeFileSuggestion(info.FullName, isUserFile, inDownloads),
            CanDeleteDirectly = false,
            CanOpenLocation = true,
            NeedConfirm = isUserFile,
            IsSystemProtected = false,
            IsUserFile = isUserFile,
            IsFromDownloads = inDownloads,
            IsSelected = false
        };
    }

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

    private static string GetLargeFileTypeLabel(string category, string path)
    {
        // The folder label takes priority over the extension category. A video in Downloads is
        // labelled as a Downloads item, and its Category stays "视频" for filtering.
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

    private static string GetLargeFileRiskDescription(string path, bool isUserFile, bool isDownloads, bool isDesktop, bool isDocuments, bool isSensitiveDownload)
    {
        var lower = path.ToLowerInvariant();
        // The protected-file and Program Files checks come first, so they override the
        // user/Downloads texts. The path is lowercased once so that EndsWith and Contains match
        // regardless of case.
        if (lower.EndsWith("pagefile.sys") || lower.EndsWith("hiberfil.sys") || lower.EndsWith("swapfile.sys"))
        {
            return "系统保护文件，仅展示说明，不允许勾选。";
        }

        if (lower.Contains(@"\program files"))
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

    private static string GetLargeFileSuggestion(string path, bool isUserFile, bool isDownloads)
    {
        var lower = path.ToLowerInvariant();
        if (lower.EndsWith("pagefile.sys") || lower.EndsWith("hiberfil.sys") || lower.EndsWith("swapfile.sys"))
        {
            return "不建议删除";
        }

        if (lower.Contains(@"\program files"))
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

    private void RebuildInsights()
    {
        RebuildGroupedViews();
        BuildRiskAdviceItems();
        BuildSmartSuggestionLines();
        BuildSlimCategoryBadges();
        BuildCleanFileGroups();
        RaiseSummaryChanges();
    }

    private void BuildRiskAdviceItems()
    {
        RiskAdviceItems.Clear();
        // High risk sorts first (weight 4), then medium, low and any other level. Within a level,
        // larger items come first. High-risk advice rows start unselected.
        foreach (var item in CleanItems
            .Where(IsMeaningfulCleanItem)
            .OrderByDescending(cleanItem => GetRiskWeight(cleanItem.RiskLevel))
            .ThenByDescending(cleanItem => cleanItem.EstimatedSizeBytes))
        {
            RiskAdviceItems.Add(new RiskAdviceItem
            {
                Title = item.Name,
                Description = item.Description,
                RiskLevel = item.RiskLevel,
                RiskReason = item.RiskDescription,
                SuggestionAction = item.RiskLevel == "高风险" ? "建议人工确认后处理" : item.SuggestionAction,
                SizeBytes = item.EstimatedSizeBytes,
                IsSelected = item.RiskLevel != "高风险"
            });
        }

        // Same snapshot approach as the grouped views. Built after RiskAdviceItems is refilled,
        // ordered by risk weight and then by size.
        SafeRiskItemsView = CollectionViewSource.GetDefaultView(RiskAdviceItems.Where(item => item.RiskLevel == "安全").ToList());
        LowRiskItemsView = CollectionViewSource.GetDefaultView(RiskAdviceItems.Where(item => item.RiskLevel == "低风险").ToList());
        MediumRiskItemsView = CollectionViewSource.GetDefaultView(RiskAdviceItems.Where(item => item.RiskLevel == "中风险").ToList());
        HighRiskItemsView = CollectionViewSource.GetDefaultView(RiskAdviceItems.Where(item => item.RiskLevel == "高风险").ToList());
        OnPropertyChanged(nameof(SafeRiskItemsView));
        OnPropertyChanged(nameof(LowRiskItemsView));
        OnPropertyChanged(nameof(MediumRiskItemsView));
        OnPropertyChanged(nameof(HighRiskItemsView));
    }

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
    /// Expanding an item's details makes it the selection, and SyncExpandedDetails then collapses
    /// every other item. Collapses arrive here with IsDetailsExpanded false and fall into the
    /// summary refresh branch instead.
    /// </summary>
    private void CleanItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is CleanItem item && e.PropertyName == nameof(CleanItem.IsDetailsExpanded) && item.IsDetailsExpanded)
        {
            SelectedCleanItem = item;
        }
        else if (e.PropertyName is nameof(CleanItem.IsSelected) or nameof(CleanItem.EstimatedSizeBytes) or nameof(CleanItem.EstimatedSizeText) or nameof(CleanItem.IsDetailsExpanded))
        {
            RaiseSummaryChanges();
        }

    }

    /// <summary>
    /// A selection change on a row is mirrored onto the CleanItem with the same key, which is what
    /// the cleaner acts on. The inequality check stops a loop if the parent's change later feeds
    /// back. Items built from LargeFileItems or the manual download rows have no CleanItemKey, so
    /// they only update their group.
    /// </summary>
    private void CleanFileItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not CleanFileItem fileItem || e.PropertyName != nameof(CleanFileItem.IsSelected))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(fileItem.CleanItemKey))
        {
            var parent = CleanItems.FirstOrDefault(item => item.Key == fileItem.CleanItemKey);
            if (parent is not null && parent.IsSelected != fileItem.IsSelected)
            {
                parent.IsSelected = fileItem.IsSelected;
            }
        }

        // Contains matches by reference, so only groups currently in CleanFileGroups are updated.
        // Groups returned fresh by the SystemCleanGroups/PrivacyCleanGroups getters are separate
        // instances and are not updated here.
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

    private void SyncExpandedDetails(CleanItem? selectedItem)
    {
        foreach (var item in CleanItems)
        {
            item.IsDetailsExpanded = ReferenceEquals(item, selectedItem);
        }
    }

    /// <summary>
    /// Every new log entry rebuilds all badges, as well as updating the log counter.
    /// </summary>
    private void Logs_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(LogSummary));
        OnPropertyChanged(nameof(HasCleanHistory));
        BuildSlimCategoryBadges();
    }

    /// <summary>
    /// Page view models report their own cleans through this callback. It updates the history flag
    /// and badge right away, which CleanAsync's direct insert does not.
    /// </summary>
    private void AddCleanHistoryRecord(CleanHistoryRecord record)
    {
        CleanHistoryRecords.Insert(0, record);
        OnPropertyChanged(nameof(HasCleanHistory));
        UpdateNavigationBadge("CleanHistory", CleanHistoryRecords.Count, asCount: true, emptyWhenZero: false);
    }

    private void AddCleanExclusion()
    {
        var normalized = FileSafetyHelper.NormalizePath(NewCleanExclusionPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        // Paths are normalised and de-duplicated case-insensitively. Adding an existing path only
        // clears the input box. The log states that changes apply from the next scan.
        if (!CleanExcludedPaths.Any(path => path.Equals(normalized, StringComparison.OrdinalIgnoreCase)))
        {
            CleanExcludedPaths.Add(normalized);
            SaveCleanExclusions();
            _log.Info($"已添加清理排除路径，重新扫描后生效: {normalized}");
        }

        NewCleanExclusionPath = string.Empty;
    }

    private void RemoveCleanExclusion(object? parameter)
    {
        if (parameter is not string path || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Removal matches the exact stored string, so the parameter must be the list entry itself.
        CleanExcludedPaths.Remove(path);
        SaveCleanExclusions();
        _log.Info($"已移除清理排除路径，重新扫描后生效: {path}");
    }

    private void SaveCleanExclusions()
    {
        _cleanExclusionSettings.Save(new CleanExclusionSettings
        {
            ExcludedPaths = CleanExcludedPaths.ToList(),
            TransferRootPath = TransferRootPath
        });
    }

    /// <summary>
    /// The folder is created first so Explorer opens even before any crash log exists.
    /// </summary>
    private void OpenCrashLogDirectory()
    {
        try
        {
            Directory.CreateDirectory(CrashReportService.LogDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{CrashReportService.LogDirectory}\"")
            {
                UseShellExecute = true
            });
            _log.Info("已打开崩溃日志目录。");
        }
        catch (Exception ex)
        {
            _log.Warn($"无法打开崩溃日志目录: {ex.Message}");
        }
    }

    private void CopyDiagnosticInfo()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var info = string.Join(Environment.NewLine,
                "麻瓜C盘清理诊断信息",
                $"版本: {assembly.GetName().Version}",
                $"产品版本: {assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "未知"}",
                $"系统: {Environment.OSVersion}",
                $".NET: {Environment.Version}",
                $"64位进程: {Environment.Is64BitProcess}",
                $"管理员权限: {(AdminService.IsAdministrator() ? "是" : "否")}",
                $"配置目录: {Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\\CPanCleaner",
                $"崩溃日志目录: {CrashReportService.LogDirectory}",
                $"当前时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            Clipboard.SetText(info);
            _log.Info("已复制诊断信息到剪贴板。");
        }
        catch (Exception ex)
        {
            _log.Warn($"无法复制诊断信息: {ex.Message}");
        }
    }

    private async Task RegisterVipAccountAsync()
    {
        if (!ValidateVipCredentials(requireConfirm: true))
        {
            return;
        }

        // Credentials are trimmed once here, and the same values are used for both registration
        // and the automatic login after it. A failed registration returns its own result and skips
        // the login.
        var username = VipUsername.Trim();
        var password = VipPassword.Trim();
        await RunVipOperationAsync(async () =>
        {
            var registerResult = await _vipAuthService.RegisterAsync(_vipState, username, password);
            if (!registerResult.Success)
            {
                return registerResult;
            }

            return await _vipAuthService.LoginAsync(_vipState, username, password);
        });
        // Register mode is left only when the reloaded state shows a login. On failure, the form
        // and confirmation field are kept.
        if (_vipState.IsLoggedIn)
        {
            IsVipRegisterMode = false;
            VipConfirmPassword = string.Empty;
        }
    }

    private async Task LoginVipAccountAsync()
    {
        if (!ValidateVipCredentials(requireConfirm: false))
        {
            return;
        }

        await RunVipOperationAsync(() => _vipAuthService.LoginAsync(_vipState, VipUsername.Trim(), VipPassword.Trim()));
    }

    private async Task ActivateVipAsync()
    {
        if (string.IsNullOrWhiteSpace(VipActivationCode))
        {
            VipStatusMessage = "请输入激活码";
            return;
        }

        await RunVipOperationAsync(() => _vipAuthService.ActivateAsync(_vipState, VipActivationCode.Trim()));
        if (_vipState.IsVip)
        {
            VipActivationCode = string.Empty;
        }
    }

    private async Task RefreshVipProfileAsync()
    {
        await RunVipOperationAsync(() => _vipAuthService.RefreshProfileAsync(_vipState));
    }

    private async Task BuyVipPlanAsync(string? planCode)
    {
        if (string.IsNullOrWhiteSpace(planCode))
        {
            VipStatusMessage = "请选择VIP套餐";
            return;
        }

        try
        {
            IsBusy = true;
            VipStatusMessage = "正在创建支付订单...";
            var result = await _vipAuthService.CreatePaymentAsync(_vipState, planCode.Trim());
            VipStatusMessage = result.Message;
            if (result.Success)
            {
                // Reloading the state picks up the new order number, which enables the
                // payment-check command after the refresh in finally.
                _vipState = _vipAuthService.Load();
                TrackClientEvent("pay_create", new Dictionary<string, object>
                {
                    ["planCode"] = planCode.Trim()
                });
                ShowPaymentRequest?.Invoke(result);
            }
        }
        catch (Exception ex)
        {
            VipStatusMessage = $"创建支付订单失败: {ex.Message}";
            _log.Warn(VipStatusMessage);
        }
        finally
        {
            IsBusy = false;
            RaiseVipStateChanged();
        }
    }

    private async Task CheckVipPaymentAsync()
    {
        try
        {
            IsBusy = true;
            VipStatusMessage = "正在确认支付状态...";
            var result = await _vipAuthService.CheckPaymentAsync(_vipState);
            VipStatusMessage = result.Message;
            if (result.Success)
            {
                // A successful check refreshes the profile before reloading, so a paid order shows
                // as VIP in the same call.
                await _vipAuthService.RefreshProfileAsync(_vipState);
                _vipState = _vipAuthService.Load();
                TrackClientEvent("pay_check", new Dictionary<string, object>
                {
                    ["paid"] = result.Paid
                });
            }
        }
        catch (Exception ex)
        {
            VipStatusMessage = $"确认支付状态失败: {ex.Message}";
            _log.Warn(VipStatusMessage);
        }
        finally
        {
            IsBusy = false;
            RaiseVipStateChanged();
        }
    }

    private void LogoutVipAccount()
    {
        _vipAuthService.Logout(_vipState);
        IsVipRegisterMode = false;
        VipPassword = string.Empty;
        VipConfirmPassword = string.Empty;
        VipActivationCode = string.Empty;
        VipStatusMessage = _vipState.LastMessage;
        RaiseVipStateChanged();
    }

    private void ToggleVipRegisterMode()
    {
        IsVipRegisterMode = !IsVipRegisterMode;
        VipConfirmPassword = string.Empty;
        VipStatusMessage = IsVipRegisterMode ? "填写账号、密码和确认密码后完成注册。" : _vipState.LastMessage;
    }

    private void CopyMachineCode()
    {
        try
        {
            Clipboard.SetText(MachineShortCode);
            _log.Info("已复制机器码。");
            VipStatusMessage = "已复制机器码";
        }
        catch (Exception ex)
        {
            VipStatusMessage = $"复制机器码失败: {ex.Message}";
        }
    }

    /// <summary>
    /// Username must be 4–20 ASCII letters or digits, and password 6–32, after trimming. The
    /// confirmation is compared against the trimmed password only when registering.
    /// </summary>
    private bool ValidateVipCredentials(bool requireConfirm)
    {
        var username = VipUsername.Trim();
        var password = VipPassword.Trim();
        if (!Regex.IsMatch(username, "^[A-Za-z0-9]{4,20}$"))
        {
            VipStatusMessage = "账号需为 4-20 位字母或数字";
            return false;
        }

        if (!Regex.IsMatch(password, "^[A-Za-z0-9]{6,32}$"))
        {
            VipStatusMessage = "密码需为 6-32 位字母或数字";
            return false;
        }

        if (requireConfirm && password != VipConfirmPassword.Trim())
        {
            VipStatusMessage = "两次输入的密码不一致";
            return false;
        }

        return true;
    }

    /// <summary>
    /// On success the state is reloaded from the service, and passwords are cleared only then.
    /// Every path ends with IsBusy false and a full refresh of member properties and commands.
    /// </summary>
    private async Task RunVipOperationAsync(Func<Task<VipAuthResult>> operation)
    {
        try
        {
            IsBusy = true;
            VipStatusMessage = "正在连接会员中心...";
            var result = await operation();
            VipStatusMessage = result.Message;
            if (result.Success)
            {
                _vipState = _vipAuthService.Load();
                TrackClientEvent("vip_auth_success", new Dictionary<string, object>
                {
                    ["isVip"] = _vipState.IsVip
                });
                // Replaces the service message with a local one whenever the reloaded state is
                // logged in.
                VipStatusMessage = _vipState.IsLoggedIn
                    ? ((_vipState.IsVip ? "VIP状态已更新" : "登录成功") + "：" + _vipState.Username)
                    : result.Message;
                VipPassword = string.Empty;
                VipConfirmPassword = string.Empty;
            }
        }
        catch (Exception ex)
        {
            VipStatusMessage = "会员中心请求失败: " + ex.Message;
            _log.Warn(VipStatusMessage);
        }
        finally
        {
            IsBusy = false;
            RaiseVipStateChanged();
        }
    }

    private void RaiseVipStateChanged()
    {
        OnPropertyChanged(nameof(MachineShortCode));
        OnPropertyChanged(nameof(MachineFingerprintText));
        OnPropertyChanged(nameof(VipIsLoggedIn));
        OnPropertyChanged(nameof(VipLoggedInVisibility));
        OnPropertyChanged(nameof(VipLoggedOutVisibility));
        OnPropertyChanged(nameof(VipIsActive));
        OnPropertyChanged(nameof(VipAccountText));
        OnPropertyChanged(nameof(VipLevelText));
        OnPropertyChanged(nameof(VipExpireText));
        OnPropertyChanged(nameof(VipStatusBannerText));
        OnPropertyChanged(nameof(VipLastOrderText));
        OnPropertyChanged(nameof(HasPendingVipOrder));
        OnPropertyChanged(nameof(VipPendingOrderVisibility));
        _vipRegisterCommand.RaiseCanExecuteChanged();
        _vipLoginCommand.RaiseCanExecuteChanged();
        _vipActivateCommand.RaiseCanExecuteChanged();
        _vipRefreshCommand.RaiseCanExecuteChanged();
        _vipLogoutCommand.RaiseCanExecuteChanged();
        _vipBuyCommand.RaiseCanExecuteChanged();
        _vipCheckPaymentCommand.RaiseCanExecuteChanged();
    }

    private static int GetRiskWeight(string riskLevel) => riskLevel switch
    {
        "高风险" => 4,
        "中风险" => 3,
        "低风险" => 2,
        _ => 1
    };

    /// <summary>
    /// Derived properties have no backing fields, so every binding that depends on CleanItems,
    /// groups, large files or disk status must be listed here to refresh.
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
        UpdateNavigationAlerts();
    }

    private void RaiseCommandStates()
    {
        _rescanCommand.RaiseCanExecuteChanged();
        _safeCleanCommand.RaiseCanExecuteChanged();
        _deepCleanCommand.RaiseCanExecuteChanged();
        _refreshAnalysisCommand.RaiseCanExecuteChanged();
        _vipRegisterCommand.RaiseCanExecuteChanged();
        _vipLoginCommand.RaiseCanExecuteChanged();
        _vipActivateCommand.RaiseCanExecuteChanged();
        _vipRefreshCommand.RaiseCanExecuteChanged();
        _vipLogoutCommand.RaiseCanExecuteChanged();
        _vipBuyCommand.RaiseCanExecuteChanged();
        _vipCheckPaymentCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns true only when a fresh profile refresh shows an active VIP. Not logged in, a refresh
    /// that throws, or not VIP each record the reason, show a message and ask for an upgrade. This
    /// method does not set IsBusy.
    /// </summary>
    public async Task<bool> EnsureVipForPaidAction()
    {
        if (!VipIsLoggedIn)
        {
            VipStatusMessage = "该操作为VIP权益，请先登录并开通VIP后继续。";
            TrackClientEvent("paid_action_check", new Dictionary<string, object>
            {
                ["allowed"] = false,
                ["reason"] = "not_logged_in"
            });
            RequestVipUpgrade?.Invoke();
            return false;
        }

        try
        {
            VipStatusMessage = "正在校验VIP状态...";
            // The refresh result's success is not checked. The decision rests on the state
            // reloaded after it.
            var result = await _vipAuthService.RefreshProfileAsync(_vipState);
            VipStatusMessage = result.Message;
            _vipState = _vipAuthService.Load();
            RaiseVipStateChanged();
        }
        catch (Exception ex)
        {
            VipStatusMessage = $"VIP状态校验失败: {ex.Message}";
            _log.Warn(VipStatusMessage);
            TrackClientEvent("paid_action_check", new Dictionary<string, object>
            {
                ["allowed"] = false,
                ["reason"] = "verify_failed"
            });
            RequestVipUpgrade?.Invoke();
            return false;
        }

        if (VipIsActive)
        {
            TrackClientEvent("paid_action_check", new Dictionary<string, object>
            {
                ["allowed"] = true
            });
            return true;
        }

        VipStatusMessage = "该操作为VIP权益，请先开通VIP后继续。";
        TrackClientEvent("paid_action_check", new Dictionary<string, object>
        {
            ["allowed"] = false,
            ["reason"] = "not_vip"
        });
        RequestVipUpgrade?.Invoke();
        return false;
    }

    private void TrackClientEvent(string eventName, IReadOnlyDictionary<string, object?>? metadata = null)
    {
        _telemetry.Track(_vipState, eventName, metadata);
    }

    /// <summary>
    /// Whichever load finishes last sets the slot. An unknown slot code loads and may log an
    /// impression but is not shown.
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

    private void OpenAd(object? parameter)
    {
        if (parameter is not AdInfo ad || !ad.HasTarget)
        {
            return;
        }

        // Only absolute http or https links are opened. Any other scheme is logged and ignored
        // before the click is tracked.
        if (!Uri.TryCreate(ad.TargetUrl, UriKind.Absolute, out var targetUri)
            || (targetUri.Scheme != Uri.UriSchemeHttp && targetUri.Scheme != Uri.UriSchemeHttps))
        {
            _log.Warn($"广告链接格式不受支持: {ad.TargetUrl}");
            return;
        }

        try
        {
            _adService.Track(_vipState, ad, "click");
            Process.Start(new ProcessStartInfo(ad.TargetUrl)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _log.Warn($"打开广告链接失败: {ex.Message}");
        }
    }

    private void OpenItemLocation(object? parameter)
    {
        var path = parameter switch
        {
            LargeFileItem item => item.Path,
            string text => text,
            _ => string.Empty
        };
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // A path that exists as a file opens Explorer with that file selected. Anything else,
            // including a folder or a missing path, is passed as the folder to open.
            var argument = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"";
            Process.Start(new ProcessStartInfo("explorer.exe", argument)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _log.Warn($"无法打开所在位置: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns at the first name with a running process. Lookup errors for one name are ignored and
    /// the next name is tried.
    /// </summary>
    private static bool IsAnyProcessRunning(IEnumerable<string> processNames)
    {
        foreach (var processName in processNames)
        {
            try
            {
                var processes = Process.GetProcessesByName(processName);
                if (processes.Length > 0)
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true only when the value actually changed, and raises the change notification under
    /// the caller's property name. Setters use this to skip their dependent notifications.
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
