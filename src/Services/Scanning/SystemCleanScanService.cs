/*
 * Finds files that can be reclaimed for the system-clean category. It covers fixed Windows temp,
 * log, cache, dump and update folders, the recycle bin, third-party caches from
 * ThirdPartyCacheCatalog, app caches driven by rules in an embedded tab-separated resource, and
 * Windows.old. ExecuteScanAsync awaits each scan in turn on the thread pool. Each scan builds one
 * or more CleanFileGroup objects through base-class helpers such as ScanPaths, CreateItem and
 * CreateGroup, and appends problems to one shared warnings list. The rule-driven scan runs after
 * the fixed and catalog scans and receives their groups, so it skips files those groups already
 * hold. Empty groups are dropped at the end, except the placeholder made when the recycle bin
 * cannot be queried.
 */
using CPanCleaner.Models;
using System.Collections.Frozen;

namespace CPanCleaner.Services.Scanning
{
    /// <summary>
    /// 系统清理扫描服务
    /// 扫描 Windows 和应用程序的缓存、日志文件
    /// </summary>
    public sealed class SystemCleanScanService : CleanScanServiceBase
    {
        /// <summary>
        /// Parses the embedded rule table once, on first use of Value. Each data line must have
        /// exactly five tab-separated fields: name, root key, relative path, masks separated by
        /// ';', and "tree" to mean recursive. Because the factory is a Lazy&lt;T&gt; factory, a
        /// missing resource or a malformed line throws on the first read, and Lazy caches that
        /// exception and rethrows it on later reads.
        /// </summary>
        private static readonly Lazy<List<CommunityRule>> CommunityRules = new(static () =>
        {
            using Stream resource = typeof(SystemCleanScanService).Assembly.GetManifestResourceStream("Winapp2-cache-rules.tsv") ?? throw new InvalidDataException("未找到第三方应用清理规则。");
            using StreamReader reader = new(resource);
            List<CommunityRule> rules = [];
            while (reader.ReadLine() is { } line)
            {
                // Comment lines and blank lines are skipped. StartsWith on an empty string is
                // false, so the length test still catches blank lines.
                if (line.StartsWith('#') || line.Length == 0)
                {
                    continue;
                }

                string[] fields = line.Split('\t');
                if (fields.Length != 5)
                {
                    throw new InvalidDataException("第三方应用规则格式异常。");
                }

                // Only the exact lowercase word "tree" makes a rule recursive; any other fifth
                // field means only the top directory is scanned. For example, masks "*.log;*.tmp"
                // become two masks.
                rules.Add(new CommunityRule(fields[0], fields[1], fields[2], fields[3].Split(';'), fields[4] == "tree"));
            }

            return rules;
        });

        /// <summary>
        /// Path components, compared without case, that mark a file as user or profile data rather
        /// than disposable cache. IsPrivateCacheFile checks every component below the scanned root,
        /// including the file name itself.
        /// </summary>
        private static readonly HashSet<string> PrivateCacheEntries = new(StringComparer.OrdinalIgnoreCase)
        {
            "Local Storage", "Session Storage", "IndexedDB", "File System", "Service Worker",
            "Local State", "Login Data", "Login Data For Account", "Cookies", "History", "Bookmarks",
            "Preferences", "Network Persistent State", "Sessions", "Web Data", "Autofill", "Offline",
            "Offline Storage", "Visited Links", "Top Sites", "LOG", "LOG.old", "Drafts", "Backups",
            "Saved Games", "Saves", "Passwords", "Credentials", "Extensions", "Extension State",
            "Network", "leveldb", "AutoSave", "Autosaves", "Recovery", "Auto Recovery", "AutoRecover",
            "Recovery Files", "DocumentBackup", "Local History"
        };

        /// <summary>
        /// File extensions treated as personal documents, keys or databases. They are never offered
        /// for cleaning from an application cache, even when a mask matches them.
        /// </summary>
        private static readonly HashSet<string> PersonalExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".pst", ".ost", ".eml", ".kdbx", ".key", ".pem", ".pfx",
            ".sqlite", ".db", ".sav", ".psd", ".dwg", ".rvt", ".aep", ".prproj"
        };

        /// <summary>
        /// Suffixes of database side files, matched against the end of the file name. For example,
        /// "History-journal" ends with "-journal" and is excluded.
        /// </summary>
        private static readonly string[] DatabaseSidecarSuffixes = ["-wal", "-shm", "-journal"];

        /// <summary>
        /// Shorthand aliases for the suggestion values passed into the group and item factories
        /// below.
        /// </summary>
        private static readonly CleanSuggestAction SuggestClean = CleanSuggestAction.建议清理;

        private static readonly CleanSuggestAction SuggestCheck = CleanSuggestAction.建议检查;

        private static readonly CleanSuggestAction CautiousHandle = CleanSuggestAction.谨慎处理;

        /// <summary>
        /// Returns true if the file is personal or profile data under the scanned directory. For
        /// example, with directory ...\Cache and file ...\Cache\Default\Cookies, the relative path
        /// "Default\Cookies" splits into "Default" and "Cookies", and "Cookies" is in the set, so
        /// the file is private. The path is split only on backslashes.
        /// </summary>
        private static bool IsPrivateCacheFile(string directory, FileInfo file)
        {
            return PersonalExtensions.Contains(file.Extension)
                || DatabaseSidecarSuffixes.Any(suffix => file.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                || Path.GetRelativePath(directory, file.FullName).Split('\\').Any(PrivateCacheEntries.Contains);
        }

        /// <summary>
        /// Maps the three root keys a rule may name to real folders. ScanCommunityCaches indexes
        /// this map with rule.Root, so a rule with any other root key throws KeyNotFoundException.
        /// </summary>
        private Task<List<CleanFileGroup>> ScanCommunityCachesAsync(CleanScanContext context,
            IProgress<ScanProgressInfo> progress, List<string> warnings, CancellationToken token,
            IEnumerable<CleanFileGroup> earlierGroups)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            Dictionary<string, string> roots = new() { ["Local"] = localAppData, ["Roaming"] = roamingAppData, ["LocalLow"] = Path.Combine(context.CurrentUserProfilePath, "AppData", "LocalLow") };

            // The synchronous scan runs on the thread pool. The token is also given to Task.Run,
            // so a token cancelled before the task starts cancels the task without running it.
            return Task.Run(() => ScanCommunityCaches(roots, context, progress, warnings, token, earlierGroups), token);
        }

        /// <summary>
        /// Builds one group per distinct rule name, merging every rule that shares that name. The
        /// roots map is a parameter, so callers can point the scan at other folders. Files are
        /// deduplicated against the earlier groups and across rules through the shared seen set.
        /// </summary>
        internal List<CleanFileGroup> ScanCommunityCaches(IReadOnlyDictionary<string, string> roots, CleanScanContext context,
            IProgress<ScanProgressInfo> progress, List<string> warnings, CancellationToken token, IEnumerable<CleanFileGroup> earlierGroups)
        {
            // Seeded with the TargetIdentity of every item already found, compared without case.
            // The file filter below adds each accepted full path, so a file matched by two rules
            // lands only in the first group.
            HashSet<string> seen = earlierGroups.SelectMany(static g => g.Items).Select(static i => i.TargetIdentity).ToHashSet(StringComparer.OrdinalIgnoreCase);
            List<CleanFileGroup> groups = [];
            // Shared by all rules in this call, so rules with a common path prefix probe the disk
            // for that prefix only once.
            Dictionary<string, string[]> expansionCache = new(StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, CommunityRule> app in CommunityRules.Value.GroupBy(static r => r.Name))
            {
                token.ThrowIfCancellationRequested();
                List<CleanFileItem> items = [];
                foreach (CommunityRule rule in app)
                {
                    string root = roots[rule.Root];
                    // GetFolderPath returns an empty string when the folder is unavailable. Such
                    // roots, and roots that OnScanDrive rejects, are skipped.
                    if (root.Length == 0 || !OnScanDrive(root, context))
                    {
                        continue;
                    }

                    foreach (string directory in ExpandCachePath(root, rule.RelativePath, expansionCache, token))
                    {
                        // A directory holding a Preferences or Local State file, or
                        // Default\Preferences, looks like a profile root. The whole directory is
                        // left out rather than scanned file by file.
                        if (File.Exists(Path.Combine(directory, "Preferences")) || File.Exists(Path.Combine(directory, "Local State")) || File.Exists(Path.Combine(directory, "Default", "Preferences")))
                        {
                            continue;
                        }

                        // The filter order matters. seen.Add runs last, so a path is recorded only
                        // when it passed the mask, protection and privacy checks.
                        // MatchesSimpleExpression takes '*' and '?' wildcards and ignores case
                        // here.
                        items.AddRange(ScanPaths([directory], context, progress, file => rule.Masks.Any(mask => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(mask, file.Name, true)) && !FileSafetyHelper.IsDeletionProtected(file.FullName) && !IsPrivateCacheFile(directory, file) && seen.Add(file.FullName), file =>
                        {
                            // Items are low risk, not selected by default, and need confirmation,
                            // so nothing from these rules is removed unless the user picks it.
                            CleanFileItem item = CreateItem(file.Name, file.FullName, "应用缓存或诊断文件", file.Length, file.LastWriteTime, CleanRiskLevel.Low, "应用可以重建缓存；删除诊断记录后无法查看旧日志。", CleanSuggestAction.建议检查, false, true, false, false, rule.Name);
                            // The key groups all items from one rule name under a common cleaning
                            // identity.
                            item.CleanItemKey = "CommunityCache:" + rule.Name;
                            return item;
                        }, warnings, token, rule.Recursive));
                    }
                }

                // Rule names that produced no files get no group at all. This differs from
                // ScanDirectoryGroupAsync, which returns an empty group.
                if (items.Count == 0)
                {
                    continue;
                }

                CleanFileGroup group = CreateGroup(app.Key + " · 扩展规则", "第三方软件", "应用缓存或诊断文件", CleanRiskLevel.Low, SuggestCheck, items, false);
                // The group is also marked as needing confirmation, in addition to each of its
                // items.
                group.NeedConfirm = true;
                group.RiskMessage = "仅处理勾选的文件。建议先退出应用。规则来源为 Winapp2 项目（CC BY-SA 4.0），已筛选并限定清理范围。";
                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// Resolves a backslash-separated relative path, which may contain wildcards, into every
        /// existing directory it matches. It works level by level. For example, with root Local and
        /// path "Vendor\*\Cache", it first finds Local\Vendor, then its subfolders A and B, and
        /// finally keeps A\Cache and B\Cache where they exist.
        /// </summary>
        private static IEnumerable<string> ExpandCachePath(string root, string relativePath, Dictionary<string, string[]> cache, CancellationToken token)
        {
            IEnumerable<string> roots = [root];
            foreach (string component in relativePath.Split('\\'))
            {
                List<string> next = [];
                foreach (string value in roots)
                {
                    token.ThrowIfCancellationRequested();
                    string path = Path.Combine(value, component);
                    // The cache key is the parent joined with the raw component, and a wildcard
                    // stays in the key. Empty results are cached too.
                    if (!cache.TryGetValue(path, out string[]? matches))
                    {
                        // Only a component containing '*' is enumerated. Any other component is a
                        // plain existence test, which yields at most one path.
                        matches = component.Contains('*')
                            ? TryGetDirectories(value, component)
                            : Directory.Exists(path) ? [path] : [];
                        // Drops any candidate that HasReparsePointInPath flags, so expansion does
                        // not follow such paths into other locations.
                        matches = matches.Where(static p => !FileSafetyHelper.HasReparsePointInPath(p)).ToArray();
                        cache.Add(path, matches);
                    }

                    next.AddRange(matches);
                }

                // As soon as one level matches nothing, the whole path cannot exist, so the method
                // returns early.
                if (next.Count == 0)
                {
                    return [];
                }

                roots = next;
            }

            return roots;

            // Enumeration errors on an unreadable or vanished folder count as no match rather than
            // failing the scan. Only IOException and UnauthorizedAccessException are absorbed.
            static string[] TryGetDirectories(string value, string component)
            {
                try
                {
                    return Directory.GetDirectories(value, component);
                }
                catch (IOException)
                {
                    return [];
                }
                catch (UnauthorizedAccessException)
                {
                    return [];
                }
            }
        }

        /// <summary>
        /// Passes the logger straight to the base scan service.
        /// </summary>
        public SystemCleanScanService(LogService log) : base(log)
        {
        }

        /// <summary>
        /// 执行系统清理扫描
        /// </summary>
        /// <param name="context">扫描上下文</param>
        /// <param name="progress">进度回调</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>清理文件分组列表</returns>
        protected override async Task<IReadOnlyList<CleanFileGroup>> ExecuteScanAsync(CleanScanContext context, IProgress<ScanProgressInfo> progress, CancellationToken cancellationToken)
        {
            // Collects non-fatal per-path problems from every scan helper below.
            List<string> warnings = [];
            List<CleanFileGroup> groups = [];
            string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string tempPath = Path.GetTempPath();

            progress.Report(new ScanProgressInfo { CurrentMessage = "正在扫描系统清理项目..." });

            // Each group is awaited before the next starts, so the scans run one at a time. The
            // list order is the order in which groups are returned.
            groups.Add(await ScanDirectoryGroupAsync("当前用户 Temp", "系统清理", [tempPath], "临时文件", CleanRiskLevel.Safe, "临时缓存文件，可安全清理。", SuggestClean, true, false, progress, context, warnings, cancellationToken));
            groups.Add(await ScanDirectoryGroupAsync("Windows Temp", "系统清理", [Path.Combine(windowsPath, "Temp")], "系统缓存", CleanRiskLevel.Safe, "Windows 临时文件，可安全清理。", SuggestClean, true, false, progress, context, warnings, cancellationToken));
            groups.Add(await ScanRecycleBinAsync(progress, warnings, cancellationToken));
            groups.Add(await ScanDirectoryGroupAsync("Windows 更新下载缓存", "系统清理", [WindowsUpdateCache.DownloadPath], "更新缓存", CleanRiskLevel.Low, "仅处理确认选中的更新下载文件。Windows Update 服务运行时跳过，之后 Windows 可能重新下载。", SuggestCheck, false, true, progress, context, warnings, cancellationToken));
            groups.Add(await ScanDirectoryGroupAsync("Delivery Optimization 缓存", "系统清理", [Path.Combine(windowsPath, "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache")], "更新缓存", CleanRiskLevel.Low, "Windows 下载优化缓存，可按需处理。", SuggestCheck, false, false, progress, context, warnings, cancellationToken));
            // Only .log, .etl and .txt files in the log folders are offered.
            groups.Add(await ScanDirectoryGroupAsync("Windows 日志", "系统清理", [Path.Combine(windowsPath, "Logs"), Path.Combine(windowsPath, "Panther")], "日志文件", CleanRiskLevel.Low, "普通系统日志文件，可按建议处理。", SuggestClean, true, false, progress, context, warnings, cancellationToken, file => file.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase) || file.Extension.Equals(".etl", StringComparison.OrdinalIgnoreCase) || file.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)));
            groups.Add(await ScanDirectoryGroupAsync("DirectX Shader Cache", "系统清理", GetShaderCachePaths(localAppData), "着色器缓存", CleanRiskLevel.Safe, "显卡着色器缓存，可安全清理。", SuggestClean, true, false, progress, context, warnings, cancellationToken));
            groups.Add(await ScanDirectoryGroupAsync("Microsoft Store 缓存", "系统清理", GetMicrosoftStoreCachePaths(localAppData), "应用商店缓存", CleanRiskLevel.Safe, "Microsoft Store 和商店应用产生的可重建缓存。", SuggestClean, true, false, progress, context, warnings, cancellationToken));
            groups.Add(await ScanDirectoryGroupAsync("WinINet 网页缓存", "系统清理", [Path.Combine(localAppData, "Microsoft", "Windows", "INetCache")], "网页缓存", CleanRiskLevel.Safe, "Windows 组件和旧式浏览控件产生的网页缓存。", SuggestClean, true, false, progress, context, warnings, cancellationToken));
            groups.Add(await ScanDirectoryGroupAsync("Windows 错误报告", "系统清理", GetWerPaths(localAppData, programData), "错误报告", CleanRiskLevel.Low, "应用和系统崩溃后的错误报告，可按需清理。", SuggestClean, true, false, progress, context, warnings, cancellationToken));
            // Only files named thumbcache_*.db are offered from the folder.
            groups.Add(await ScanDirectoryGroupAsync("缩略图缓存", "系统清理", [Path.Combine(localAppData, "Microsoft", "Windows", "Explorer")], "缩略图缓存", CleanRiskLevel.Safe, "资源管理器缩略图缓存，可安全清理。", SuggestClean, true, false, progress, context, warnings, cancellationToken, file => Path.GetFileName(file.FullName).StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase) && file.Extension.Equals(".db", StringComparison.OrdinalIgnoreCase)));
            // The full memory dump is a single known file, so it is checked directly instead of
            // walking a directory.
            groups.Add(await ScanDumpGroupAsync("Dump 文件", "系统清理", [Path.Combine(windowsPath, "MEMORY.DMP")], "转储文件", CleanRiskLevel.Low, "系统崩溃后的内存转储，可按需处理。", SuggestClean, true, progress, context, warnings, cancellationToken));
            // Only .dmp files are offered. They need confirmation, are not selected by default,
            // and carry medium risk.
            groups.Add(await ScanDirectoryGroupAsync("Minidump", "系统清理", [Path.Combine(windowsPath, "Minidump")], "转储文件", CleanRiskLevel.Medium, "小型故障转储，建议人工确认后处理。", CautiousHandle, false, true, progress, context, warnings, cancellationToken, file => file.Extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase)));
            groups.Add(await ScanDirectoryGroupAsync("Defender 扫描历史", "系统清理", [Path.Combine(programData, "Microsoft", "Windows Defender", "Scans", "History", "Service")], "安全扫描历史", CleanRiskLevel.Low, "仅清理 Defender 历史记录，不影响防护能力；可能需要管理员权限。", SuggestCheck, false, true, progress, context, warnings, cancellationToken));

            // 扫描第三方软件缓存
            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Resolves every catalog rule's paths on the thread pool and keeps only the rules that
            // found at least one path.
            List<(ThirdPartyCacheRule Rule, IReadOnlyList<string> Paths)> thirdPartyCaches = await Task.Run(() => ThirdPartyCacheCatalog.Rules
                .Select(rule => (Rule: rule, Paths: ThirdPartyCacheCatalog.ResolvePaths(rule, localAppData, roamingAppData, "C:\\", cancellationToken)))
                .Where(static cache => cache.Paths.Count > 0)
                .ToList(), cancellationToken);
            foreach ((ThirdPartyCacheRule rule, IReadOnlyList<string> paths) in thirdPartyCaches)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // RequiresConfirmation switches three things at once: the suggestion becomes
                // SuggestCheck, default selection is turned off, and confirmation is required. The
                // key prefix makes ScanDirectoryGroupAsync apply the application-cache safety
                // filter.
                groups.Add(await ScanDirectoryGroupAsync($"{rule.Name} 缓存", "第三方软件", paths, "应用缓存", CleanRiskLevel.Low, rule.Description, rule.RequiresConfirmation ? SuggestCheck : SuggestClean, !rule.RequiresConfirmation, rule.RequiresConfirmation, progress, context, warnings, cancellationToken, sourceApp: rule.Name, cleanItemKey: ThirdPartyCacheCatalog.ItemKeyPrefix + rule.Name));
            }

            // 按扩展规则扫描应用缓存和诊断文件
            groups.AddRange(await ScanCommunityCachesAsync(context, progress, warnings, cancellationToken, groups));

            // Windows.old 目录扫描
            groups.Add(await ScanDirectoryGroupAsync("Windows.old", "系统清理", new[] { @"C:\Windows.old" }, "旧系统文件", CleanRiskLevel.High, "删除 Windows.old 后将无法回退旧版 Windows。", CautiousHandle, false, true, progress, context, warnings, cancellationToken));

            // Drops empty groups but keeps the recycle-bin placeholder whose text is "需系统评估", so a
            // failed query still shows up.
            return groups.Where(group => group.Items.Count > 0 || group.ScanDisplayText == "需系统评估").ToList();
        }

        /// <summary>
        /// Walks the given roots recursively and wraps every accepted file in one group. The group
        /// is returned even when empty, marked Empty with the text "无可清理".
        /// </summary>
        private async Task<CleanFileGroup> ScanDirectoryGroupAsync(string groupName, string category, IEnumerable<string> paths, string fileType, CleanRiskLevel riskLevel, string riskMessage, CleanSuggestAction suggestAction, bool defaultSelected, bool needConfirm, IProgress<ScanProgressInfo> progress, CleanScanContext context, List<string> warnings, CancellationToken cancellationToken, Func<FileInfo, bool>? extraFilter = null, string sourceApp = "Windows", string cleanItemKey = "")
        {
            return await Task.Run(() =>
            {
                // Blank entries are removed and duplicate roots are collapsed without regard to
                // case, so no file is listed twice through a repeated root.
                List<string> distinctPaths = paths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Only keys built with ThirdPartyCacheCatalog.ItemKeyPrefix turn on the extra
                // checks for protected and private files.
                bool applicationCache = cleanItemKey.StartsWith(ThirdPartyCacheCatalog.ItemKeyPrefix, StringComparison.Ordinal);
                // && binds tighter than ||, so the protected and private checks run only for
                // application caches. A file counts as private if it is private relative to any
                // root that contains it. A null extraFilter accepts every file.
                IEnumerable<CleanFileItem> fileItems = ScanPaths(distinctPaths, context, progress, file => !IsProtectedWindowsPath(file.FullName) && (extraFilter?.Invoke(file) ?? true) && (!applicationCache || !FileSafetyHelper.IsDeletionProtected(file.FullName) && !distinctPaths.Any(root => FileSafetyHelper.IsWithin(file.FullName, root) && IsPrivateCacheFile(root, file))), file =>
                {
                    CleanFileItem item = CreateItem(file.Name, file.FullName, fileType, file.Length, file.LastWriteTime, riskLevel, riskMessage, suggestAction, defaultSelected, needConfirm, false, false, sourceApp);
                    item.CleanItemKey = cleanItemKey;
                    return item;
                }, warnings, cancellationToken, true);
                CleanFileGroup group = CreateGroup(groupName, category, string.Join("; ", distinctPaths), riskLevel, suggestAction, fileItems, true);
                group.RiskMessage = riskMessage;
                group.NeedConfirm = needConfirm;
                if (group.Items.Count == 0)
                {
                    group.ScanStatus = ScanStatus.Empty;
                    group.ScanDisplayText = "无可清理";
                }
                else
                {
                    // A group spanning several roots shows its first root as the primary path.
                    group.PrimaryPath = distinctPaths.FirstOrDefault() ?? group.PrimaryPath;
                    group.DisplayPath = BuildDisplayPath(group.PrimaryPath);
                }
                return group;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks a fixed list of individual file paths instead of directories. Missing files are
        /// skipped, and so are files modified within context.MinFileAgeHours. For example, with 24
        /// hours, a dump written 3 hours ago is left out.
        /// </summary>
        private async Task<CleanFileGroup> ScanDumpGroupAsync(string groupName, string category, IEnumerable<string> filePaths, string fileType, CleanRiskLevel riskLevel, string riskMessage, CleanSuggestAction suggestAction, bool defaultSelected, IProgress<ScanProgressInfo> progress, CleanScanContext context, List<string> warnings, CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                List<CleanFileItem> fileItems = [];
                List<string> distinctPaths = filePaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
                foreach (string filePath in distinctPaths)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress.Report(new ScanProgressInfo { CurrentPath = filePath, CurrentMessage = $"正在扫描 {groupName}", FoundItems = fileItems.Count });

                    try
                    {
                        // Each file is handled in its own try, so one unreadable path becomes a
                        // warning and the loop moves on to the next.
                        if (!File.Exists(filePath)) continue;
                        FileInfo file = new(filePath);
                        if ((DateTime.Now - file.LastWriteTime).TotalHours < context.MinFileAgeHours) continue;
                        fileItems.Add(CreateItem(file.Name, file.FullName, fileType, file.Length, file.LastWriteTime, riskLevel, riskMessage, suggestAction, defaultSelected, false, false, false, "Windows"));
                    }
                    catch (Exception ex)
                    {
                        warnings.Add($"{filePath}: {ex.Message}");
                    }
                }

                CleanFileGroup group = CreateGroup(groupName, category, string.Join("; ", distinctPaths), riskLevel, suggestAction, fileItems, true);
                if (group.Items.Count == 0)
                {
                    group.ScanStatus = ScanStatus.Empty;
                    group.ScanDisplayText = "无可清理";
                }
                return group;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reports the whole recycle bin as one item sized by RecycleBinService.Query instead of
        /// listing its files. If the query throws, the error becomes a warning and a placeholder
        /// group is returned.
        /// </summary>
        private async Task<CleanFileGroup> ScanRecycleBinAsync(IProgress<ScanProgressInfo> progress, List<string> warnings, CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress.Report(new ScanProgressInfo { CurrentMessage = "正在评估回收站占用..." });
                try
                {
                    string groupPath = @"C:\$Recycle.Bin";
                    (long bytes, long items) = RecycleBinService.Query();
                    // A bin with zero items yields an empty group, which the final filter removes.
                    if (items == 0)
                    {
                        CleanFileGroup empty = CreateGroup("回收站", "系统清理", groupPath, CleanRiskLevel.Safe, SuggestClean, Enumerable.Empty<CleanFileItem>(), true);
                        empty.ScanStatus = ScanStatus.Empty;
                        empty.ScanDisplayText = "无可清理";
                        return empty;
                    }

                    // The item has no real timestamp (default). Its key "RecycleBin" identifies it
                    // as the whole-bin entry.
                    CleanFileItem item = CreateItem("回收站内容", groupPath, "系统缓存", bytes, default, CleanRiskLevel.Safe, "清空当前账户在 C 盘的回收站，回收站内的文件将无法再从此处恢复。", SuggestClean, true, false, false, false, "Windows");
                    item.CleanItemKey = "RecycleBin";
                    return CreateGroup("回收站", "系统清理", groupPath, CleanRiskLevel.Safe, SuggestClean, [item], true);
                }
                catch (Exception ex)
                {
                    warnings.Add($"回收站: {ex.Message}");
                    // Returns a placeholder whose text "需系统评估" keeps it through the final filter
                    // in ExecuteScanAsync.
                    return CreateSystemEstimateGroup("回收站", @"C:\$Recycle.Bin", CleanRiskLevel.Safe, SuggestCheck, "需系统评估");
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        private static IEnumerable<string> GetShaderCachePaths(string localAppData) => [Path.Combine(localAppData, "D3DSCache"), Path.Combine(localAppData, "NVIDIA", "DXCache"), Path.Combine(localAppData, "NVIDIA", "GLCache"), Path.Combine(localAppData, "AMD", "DxCache"), Path.Combine(localAppData, "AMD", "GLCache")];

        private static IEnumerable<string> GetMicrosoftStoreCachePaths(string localAppData) => [
            Path.Combine(localAppData, "Packages", @"Microsoft.WindowsStore_8wekyb3d8bbwe\LocalCache"),
            Path.Combine(localAppData, "Packages", @"Microsoft.WindowsStore_8wekyb3d8bbwe\TempState"),
            Path.Combine(localAppData, "Packages", @"Microsoft.StorePurchaseApp_8wekyb3d8bbwe\LocalCache"),
            Path.Combine(localAppData, "Packages", @"Microsoft.StorePurchaseApp_8wekyb3d8bbwe\TempState")
        ];

        private static IEnumerable<string> GetWerPaths(string localAppData, string programData) => [
            Path.Combine(localAppData, "Microsoft", "Windows", "WER"),
            Path.Combine(programData, "Microsoft", "Windows", "WER")
        ];

        /// <summary>
        /// Builds a group holding one zero-size placeholder item. The group is marked Failed with
        /// HasScannedSize false, so its size is not presented as measured. The display text is set
        /// on both the item and the group.
        /// </summary>
        private CleanFileGroup CreateSystemEstimateGroup(string name, string displayPath, CleanRiskLevel riskLevel, CleanSuggestAction suggestAction, string displayText)
        {
            CleanFileItem item = CreateItem(name, displayPath, "系统清理", 0, default, riskLevel, "需要系统进一步评估。", suggestAction, false, true, false, true, "Windows");
            item.ScanDisplayText = displayText;
            CleanFileGroup group = CreateGroup(name, "系统清理", displayPath, riskLevel, suggestAction, [item], true);
            group.ScanDisplayText = displayText;
            group.ScanStatus = ScanStatus.Failed;
            group.HasScannedSize = false;
            return group;
        }

        /// <summary>
        /// True for paths inside System32, WinSxS or Installer under the current Windows folder.
        /// ScanDirectoryGroupAsync rejects those files whatever root they were reached from.
        /// </summary>
        private static bool IsProtectedWindowsPath(string path)
        {
            string normalized = FileSafetyHelper.NormalizePath(path);
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return FileSafetyHelper.IsWithin(normalized, Path.Combine(windows, "System32")) ||
                   FileSafetyHelper.IsWithin(normalized, Path.Combine(windows, "WinSxS")) ||
                   FileSafetyHelper.IsWithin(normalized, Path.Combine(windows, "Installer"));
        }

        /// <summary>
        /// One parsed line of the rule table. Root must be Local, Roaming or LocalLow. Masks are
        /// file-name wildcards, and Recursive controls whether subdirectories are scanned.
        /// </summary>
        private sealed record CommunityRule(string Name, string Root, string RelativePath, string[] Masks, bool Recursive);

    }
}
