/*
 * Moves an application data directory off the system volume to a fixed NTFS volume elsewhere,
 * leaves a directory link at the original path, and can move the data back. Each app has a small
 * JSON journal that advances through the Moving, Moved, Restoring and Restored phases. Move and
 * Restore copy and verify the tree, then swap names in two renames. GetStatus, Recover,
 * TryUndoMove and TryRecover choose their next step from the phase and from what exists on disk.
 * Move, Restore and Recover hold an exclusive lock file and need administrator rights. The app
 * list merges catalog presets, custom directories reloaded from journals, selected directories and
 * discovered caches.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using CPanCleaner.Models;
using CPanCleaner.Services.Scanning;

namespace CPanCleaner.Services;

public sealed class AppDataMigrationService
{
    /// <summary>
    /// Holds one &lt;key&gt;.json journal per app, the operation.lock file, and short-lived .tmp
    /// files written by SaveJournal.
    /// </summary>
    private readonly string _journalDirectory;
    private readonly LogService? _log;
    /// <summary>
    /// Puts journals under LocalApplicationData\CPanCleaner\AppDataMigration. The internal overload
    /// accepts any journal directory.
    /// </summary>
    public AppDataMigrationService(LogService? log = null)
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CPanCleaner", "AppDataMigration"), log) { }
    /// <summary>
    /// A field initializer runs before the constructor body, so the presets are already in the list
    /// when custom entries are appended.
    /// </summary>
    private readonly List<AppDataMigrationApp> _apps = AppDataMigrationCatalog.BuildPresets();
    /// <summary>
    /// Re-registers custom directories from custom-*.json journals. A missing journal directory, or
    /// one reached through a reparse point, loads nothing. Any unreadable or invalid file is
    /// skipped without a message.
    /// </summary>
    internal AppDataMigrationService(string journalDirectory, LogService? log = null)
    {
        _journalDirectory = journalDirectory;
        _log = log;
        try
        {
            if (!Directory.Exists(_journalDirectory)
                || FileSafetyHelper.HasReparsePointInPath(_journalDirectory)) return;

            foreach (string file in Directory.EnumerateFiles(_journalDirectory, "custom-*.json"))
            {
                try
                {
                    // Files over 32 KiB or behind a reparse point are skipped before they are
                    // read. ReadJournal enforces the same size limit.
                    if (FileSafetyHelper.HasReparsePointInPath(file)
                        || new FileInfo(file).Length > 32 * 1024) continue;
                    var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(file));
                    if (journal?.SourcePath is null) continue;
                    var app = AppDataMigrationCatalog.Custom(journal.SourcePath);
                    // The file name must equal the key derived from the recorded SourcePath, so a
                    // renamed file or an edited path never attaches to another directory.
                    if (!string.Equals(Path.GetFileNameWithoutExtension(file), app.Key,
                        StringComparison.OrdinalIgnoreCase)) continue;
                    // ReadJournal runs the full validation and throws IOException on a bad record,
                    // which the catch below swallows. An app is added only when its journal
                    // validates.
                    if (ReadJournal(app) is not null)
                    {
                        // The stored display name replaces the generated one only if it is 1 to
                        // 179 characters long and has no control characters.
                        if (journal.DisplayName is { Length: > 0 and < 180 }
                            && !journal.DisplayName.Any(char.IsControl))
                            app = app with { Name = journal.DisplayName };
                        _apps.Add(app);
                    }
                }
                catch (Exception ex)
                    when (ex is IOException or UnauthorizedAccessException
                        or JsonException or ArgumentException) { }
            }
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Entries whose source exists or that have a journal come first, then entries sorted by name.
    /// Each access builds a new array and touches the file system once or twice per entry.
    /// </summary>
    public IReadOnlyList<AppDataMigrationApp> Apps => _apps
        .OrderByDescending(app => Directory.Exists(app.SourcePath)
            || File.Exists(JournalPath(app)))
        .ThenBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToArray();
    /// <summary>
    /// Returns the already listed entry whose source path matches the normalized path, ignoring
    /// case, without further checks. A new custom entry must be a physical directory on the system
    /// volume; if either check throws, nothing is added.
    /// </summary>
    public AppDataMigrationApp SelectDirectory(string source)
    {
        string selected = AppDataMigrationCatalog.ValidatePathSyntax(source);
        var catalogEntry = _apps.FirstOrDefault(app =>
            string.Equals(app.SourcePath, selected, StringComparison.OrdinalIgnoreCase));
        if (catalogEntry is not null) return catalogEntry;
        var app = AppDataMigrationCatalog.Custom(selected);
        AppDataMigrationFileSystem.RequirePhysicalDirectory(selected);
        RequireSystemSourceVolume(app);
        _apps.Add(app);
        return app;
    }
    /// <summary>
    /// Resolves every third-party cache rule against the local and roaming profile folders and the
    /// C:\ root. Only leaf cache directories not yet listed are kept. Returns just the entries
    /// added by this call.
    /// </summary>
    public IReadOnlyList<AppDataMigrationApp> DiscoverCaches()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var discovered = new List<AppDataMigrationApp>();
        var existing = _apps.Select(app => app.SourcePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in ThirdPartyCacheCatalog.Rules)
        {
            foreach (string candidate in ThirdPartyCacheCatalog.ResolvePaths(
                rule, local, roaming, "C:\\", CancellationToken.None))
            {
                // HashSet.Add returns false for a path seen before, so the same set also removes
                // duplicates between rules.
                if (!AppDataMigrationCatalog.IsCacheLeaf(candidate) || !existing.Add(candidate)) continue;
                try
                {
                    var app = AppDataMigrationCatalog.Custom(candidate);
                    AppDataMigrationFileSystem.RequirePhysicalDirectory(candidate);
                    // Builds names such as "Rule · Parent / Cache" for a candidate …\Parent\Cache.
                    // Candidates that are not physical directories throw and are skipped.
                    string parent = Path.GetFileName(Path.GetDirectoryName(candidate))!;
                    app = app with { Name = $"{rule.Name} · {parent} / {Path.GetFileName(candidate)}" };
                    _apps.Add(app);
                    discovered.Add(app);
                }
                catch (Exception ex)
                    when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
            }
        }
        return discovered;
    }
    /// <summary>
    /// The status record carries the text, the destination, whether moving is allowed, whether
    /// restoring is allowed, and a last flag that is set only for interrupted operations. Errors
    /// raised inside the try become a status with every flag false.
    /// </summary>
    public AppDataMigrationStatus GetStatus(string key)
    {
        var app = FindApp(key);
        try
        {
            var journal = ReadJournal(app);
            // Interrupted phases are reported before any other check, so neither move nor restore
            // is offered until Recover runs.
            if (journal?.Phase is Phase.Moving or Phase.Restoring)
                return new AppDataMigrationStatus("上次操作中断。请先检查并恢复目录状态。",
                    journal.Destination, false, false, true);
            if (journal?.Phase == Phase.Moved)
            {
                // A Moved journal whose source is no longer the recorded link offers nothing, and
                // both the data and the journal are left alone.
                if (!AppDataMigrationFileSystem.IsExpectedLink(app.SourcePath, journal.Destination))
                    return new AppDataMigrationStatus("原路径与搬迁记录不一致。已保留数据和记录。",
                        journal.Destination, false, false, false);
                string copies = ExistingCopies(BackupPath(app, journal), RestoreStagePath(app, journal));
                return new AppDataMigrationStatus("已搬迁。" + copies,
                    journal.Destination, false, true, false);
            }
            if (!Directory.Exists(app.SourcePath))
                return new AppDataMigrationStatus("此目录当前不存在。可选择其他预设或自选目录。",
                    "", false, false, false);
            AppDataMigrationFileSystem.RequirePhysicalDirectory(app.SourcePath);
            RequireSystemSourceVolume(app);
            // With a Restored journal, lists any leftovers of earlier runs that are still on disk.
            string history = journal is null ? string.Empty
                : ExistingCopies(journal.Destination, BackupPath(app, journal),
                RestoreStagePath(app, journal), ParkedLinkPath(app, journal), StagedLinkPath(app, journal));
            return new AppDataMigrationStatus("可搬迁。请先退出所有使用此目录的程序。" + history,
                "", true, false, false);
        }
        catch (Exception ex)
        {
            return new AppDataMigrationStatus(DescribeError(ex), "", false, false, false);
        }
    }
    public AppDataMigrationResult Move(string key, string destinationFolder)
    {
        var app = FindApp(key);
        // The lock stays held until the method returns, cleanup stages included.
        using var journalLock = LockJournal();
        var existing = ReadJournal(app);
        // A new move starts only with no journal or a Restored one, and a Restored journal is
        // overwritten.
        if (existing is not null && existing.Phase != Phase.Restored)
            throw new IOException("此应用已有搬迁记录，请先恢复或检查中断的操作。");
        EnsureAppClosed(app);
        AppDataMigrationFileSystem.RequirePhysicalDirectory(app.SourcePath);
        // Calls Custom again only to re-validate a custom source path. The result is discarded and
        // only a thrown exception matters.
        if (IsCustom(app)) AppDataMigrationCatalog.Custom(app.SourcePath);
        if (!Path.IsPathFullyQualified(destinationFolder))
            throw new IOException("请选择带盘符的完整目标目录。");
        string parent = Path.GetFullPath(destinationFolder);
        // The destination parent must be a physical directory on a fixed NTFS volume other than
        // the source volume. The source must be on the system volume.
        var destinationDrive = CheckVolumes(app, parent);
        var id = Guid.NewGuid();
        // The destination folder name embeds the key and a new id, which ReadJournal checks later.
        // The volume id lets later steps notice a different drive behind the same letter. The root
        // ACL is stored for Restore.
        var journal = new Journal(id, Path.Combine(parent, DestinationName(app, id)),
            AppDataMigrationFileSystem.VolumeId(destinationDrive), Phase.Moving,
            default, app.SourcePath, AppDataMigrationFileSystem.ReadRootAcl(app.SourcePath), app.Name);
        // Runs before any write, so an overlap leaves no journal behind.
        EnsureNoOverlap(app.SourcePath, journal.Destination);
        string backup = BackupPath(app, journal), staged = StagedLinkPath(app, journal);
        long? before = AppDataMigrationFileSystem.MeasureFreeSpace(app.SourcePath);
        // The Moving journal is saved before the file system changes, so an interruption from here
        // on leaves Recover a record to work from.
        SaveJournal(app, journal);
        IReadOnlyList<AppDataMigrationFileSystem.Entry> entries;
        try
        {
            // The returned entry list is the reference that both the backup and the destination
            // are verified against.
            entries = AppDataMigrationFileSystem.CopyAndVerify(app.SourcePath, journal.Destination,
                destinationDrive, IsCustom(app));
            // The copy can take a long time, so the app, the directories and the volume are
            // checked again before the swap.
            EnsureAppClosed(app);
            AppDataMigrationFileSystem.RequirePhysicalDirectory(app.SourcePath);
            AppDataMigrationFileSystem.RequirePhysicalDirectory(journal.Destination);
            RequireRecordedVolume(journal, destinationDrive);
            RequireMissing(backup);
            RequireMissing(staged);
            // The link is built and checked under a side name first. The source path is then
            // absent only between the two renames below, and TryRecover handles that gap by
            // renaming the backup back.
            AppDataMigrationFileSystem.CreateDirectoryRedirect(staged, journal.Destination);
            RequireExpectedLink(staged, journal.Destination);
            Directory.Move(app.SourcePath, backup);
            Directory.Move(staged, app.SourcePath);
            RequireExpectedLink(app.SourcePath, journal.Destination);
            // Both trees must still match the entries before the journal moves to Moved.
            AppDataMigrationFileSystem.VerifyTree(backup, entries);
            AppDataMigrationFileSystem.VerifyTree(journal.Destination, entries);
            SaveJournal(app, journal with { Phase = Phase.Moved });
        }
        catch (Exception ex)
        {
            // Any failure before Moved is saved is undone by TryUndoMove, and its outcome is
            // appended to the message.
            return Complete(app, before, "搬家未完成。" + DescribeError(ex)
                + " " + TryUndoMove(app, journal));
        }
        // After Moved is saved, failures no longer undo the move. The journal stays Moved and the
        // message lists the remaining backup.
        try
        {
            EnsureAppClosed(app);
            RequireExpectedLink(app.SourcePath, journal.Destination);
            RequireRecordedVolume(journal, destinationDrive);
            AppDataMigrationFileSystem.VerifyTree(journal.Destination, entries);
            // The backup is removed only after the link, the volume and the destination tree have
            // been re-checked.
            AppDataMigrationFileSystem.RemoveVerifiedBackup(backup, entries);
        }
        catch (Exception ex)
        {
            return Complete(app, before, "已搬家，软件仍可从原位置访问。内部备份未完全清除。"
                + DescribeError(ex) + ExistingCopies(backup));
        }
        return Complete(app, before, $"已搬迁并验证原路径链接。{journal.Destination}");
    }
    /// <summary>
    /// Counts files and bytes in the destination when the status allows restoring, or in the source
    /// when it allows moving. Uses an explicit stack instead of recursion. Any reparse point,
    /// including link or cloud entries, throws. Checked addition throws OverflowException if the
    /// byte total overflows a long. Directories are not counted.
    /// </summary>
    public AppDataDirectorySize MeasureDirectory(string key)
    {
        var app = FindApp(key);
        var status = GetStatus(key);
        if (!status.CanMove && !status.CanRestore)
            throw new IOException(status.Text);
        string source = status.CanRestore ? status.Destination : app.SourcePath;
        AppDataMigrationFileSystem.RequirePhysicalDirectory(source);
        // For a moved directory, the destination volume must still be the one in the journal.
        if (status.CanRestore) RequireRecordedVolume(
            ReadJournal(app) ?? throw new IOException("无法读取搬迁记录。"),
            CheckVolumes(app, Path.GetDirectoryName(source)!));
        long bytes = 0, files = 0;
        var stack = new Stack<string>();
        stack.Push(source);
        while (stack.TryPop(out string? path))
        {
            AppDataMigrationFileSystem.RequirePhysicalDirectory(path);
            foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("目录含链接或云文件，搬迁前需要处理。" + entry.FullName);
                if (entry is DirectoryInfo) stack.Push(entry.FullName);
                if (entry is FileInfo file) { checked { bytes += file.Length; } files++; }
            }
        }
        return new AppDataDirectorySize(files, bytes);
    }
    /// <summary>
    /// Requires a Moved journal. Copies the destination back into a restore stage on the source
    /// volume with the saved root ACL, parks the link under another name, renames the copy into
    /// place, verifies both trees, marks the journal Restored, and then deletes the parked link.
    /// The destination data is kept and reported as a remaining copy.
    /// </summary>
    public AppDataMigrationResult Restore(string key)
    {
        var app = FindApp(key);
        using var journalLock = LockJournal();
        var read = ReadJournal(app);
        if (read?.Phase != Phase.Moved)
            throw new IOException("没有可以恢复的搬迁记录。若上次操作中断，请先检查目录状态。");
        EnsureAppClosed(app);
        RequireExpectedLink(app.SourcePath, read.Destination);
        AppDataMigrationFileSystem.RequirePhysicalDirectory(read.Destination);
        var volume = CheckVolumes(app, Path.GetDirectoryName(read.Destination)!);
        RequireRecordedVolume(read, volume);
        // A new RestoreId names the restore stage and the parked link. It is saved in the journal
        // so that TryRecover can find both after an interruption.
        var journal = read with
        {
            Phase = Phase.Restoring,
            RestoreId = Guid.NewGuid()
        };
        string copy = RestoreStagePath(app, journal), parked = ParkedLinkPath(app, journal);
        long? before = AppDataMigrationFileSystem.MeasureFreeSpace(app.SourcePath);
        SaveJournal(app, journal);
        try
        {
            // The copy is checked against the source volume's drive, which RequireFixedNtfsDrive
            // also requires to be fixed NTFS.
            var entries = AppDataMigrationFileSystem.CopyAndVerify(
                journal.Destination, copy,
                 AppDataMigrationFileSystem.RequireFixedNtfsDrive(app.SourcePath),
                false, journal.SourceRootAcl);
            EnsureAppClosed(app);
            RequireExpectedLink(app.SourcePath, journal.Destination);
            RequireRecordedVolume(journal, volume);
            RequireMissing(parked);
            // The mirror of the Move swap. The source path is absent only between these two
            // renames, and TryRecover then renames the parked link back.
            Directory.Move(app.SourcePath, parked);
            Directory.Move(copy, app.SourcePath);
            AppDataMigrationFileSystem.VerifyTree(app.SourcePath, entries);
            AppDataMigrationFileSystem.VerifyTree(journal.Destination, entries);
            SaveJournal(app, journal with { Phase = Phase.Restored });
        }
        catch (Exception ex)
        {
            // Failures before Restored is saved go to TryRecover, which reads the disk state to
            // decide between Moved and Restored.
            return Complete(app, before, "恢复未完成。" + DescribeError(ex) + " " + TryRecover(app, journal));
        }
        try
        {
            // Deletes the parked path only while it is still the link to the recorded destination.
            RequireExpectedLink(parked, journal.Destination);
            Directory.Delete(parked);
        }
        catch (Exception ex)
        {
            return Complete(app, before, "已恢复到原目录。临时链接仍需检查。"
                + DescribeError(ex) + ExistingCopies(parked, journal.Destination, BackupPath(app, journal)));
        }
        return Complete(app, before, "已恢复到原目录。" + ExistingCopies(journal.Destination, BackupPath(app, journal)));
    }
    /// <summary>
    /// Runs only for a journal left in Moving or Restoring. Other phases throw.
    /// </summary>
    public AppDataMigrationResult Recover(string key)
    {
        var app = FindApp(key);
        using var journalLock = LockJournal();
        var journal = ReadJournal(app);
        if (journal?.Phase is not (Phase.Moving or Phase.Restoring))
            throw new IOException("没有需要恢复的中断操作。");
        long? before = AppDataMigrationFileSystem.MeasureFreeSpace(app.SourcePath);
        return Complete(app, before, TryRecover(app, journal));
    }
    /// <summary>
    /// Undoes a failed first stage of Move. If the backup exists, a matching link at the source is
    /// removed and the backup is renamed back. Otherwise the source was never renamed and must
    /// still be a physical directory. If any step throws, the journal keeps its last saved phase,
    /// so Recover can try again.
    /// </summary>
    private string TryUndoMove(AppDataMigrationApp app, Journal journal)
    {
        try
        {
            EnsureAppClosed(app);
            string backup = BackupPath(app, journal);
            if (!AppDataMigrationFileSystem.IsMissing(backup))
            {
                AppDataMigrationFileSystem.RequirePhysicalDirectory(backup);
                if (AppDataMigrationFileSystem.IsExpectedLink(app.SourcePath, journal.Destination))
                    Directory.Delete(app.SourcePath);
                RequireMissing(app.SourcePath);
                Directory.Move(backup, app.SourcePath);
            }
            AppDataMigrationFileSystem.RequirePhysicalDirectory(app.SourcePath);
            RemoveStagedLinkIfMatched(app, journal);
            SaveJournal(app, journal with { Phase = Phase.Restored });
            // The copied destination and any staged link that did not match are reported rather
            // than deleted.
            return "原目录已保留或恢复。" + ExistingCopies(journal.Destination, StagedLinkPath(app, journal));
        }
        catch (Exception ex)
        {
            return "已保留恢复记录。" + DescribeError(ex)
                + ExistingCopies(journal.Destination, BackupPath(app, journal), StagedLinkPath(app, journal));
        }
    }
    /// <summary>
    /// Settles an interrupted Move or Restore. A missing source is first refilled from the name it
    /// was parked under. If the source is the expected link, the journal becomes Moved. Otherwise
    /// the source must be a physical directory and the journal becomes Restored, except in the
    /// ambiguous cases below.
    /// </summary>
    private string TryRecover(AppDataMigrationApp app, Journal journal)
    {
        try
        {
            EnsureAppClosed(app);
            AppDataMigrationFileSystem.RequirePhysicalDirectory(Path.GetDirectoryName(app.SourcePath)!);
            RequireSystemSourceVolume(app);
            string backup = BackupPath(app, journal);
            string parked = ParkedLinkPath(app, journal);
            if (AppDataMigrationFileSystem.IsMissing(app.SourcePath))
            {
                // In Moving, the source was renamed to the backup before the link took its place.
                // In Restoring, the link was parked before the copy took its place.
                if (journal.Phase == Phase.Moving)
                {
                    AppDataMigrationFileSystem.RequirePhysicalDirectory(backup);
                    Directory.Move(backup, app.SourcePath);
                }
                else
                {
                    RequireExpectedLink(parked, journal.Destination);
                    Directory.Move(parked, app.SourcePath);
                }
            }
            if (AppDataMigrationFileSystem.IsExpectedLink(app.SourcePath, journal.Destination))
            {
                AppDataMigrationFileSystem.RequirePhysicalDirectory(journal.Destination);
                RequireRecordedVolume(journal,
                    CheckVolumes(app, Path.GetDirectoryName(journal.Destination)!));
                RemoveStagedLinkIfMatched(app, journal);
                SaveJournal(app, journal with { Phase = Phase.Moved });
                return "原路径已指向搬迁目录。"
                    + ExistingCopies(backup, RestoreStagePath(app, journal), parked);
            }
            AppDataMigrationFileSystem.RequirePhysicalDirectory(app.SourcePath);
            // In Moving, a physical source next to an existing backup cannot be resolved
            // automatically, so the journal is left unchanged.
            if (journal.Phase == Phase.Moving && !AppDataMigrationFileSystem.IsMissing(backup))
                return "原路径和搬迁备份同时存在。请核对两个目录，恢复记录已保留。" + ExistingCopies(
                    backup, journal.Destination, StagedLinkPath(app, journal));
            // In Restoring, a physical source means the restore copy was already renamed in. The
            // stage must be gone, the parked link intact, and the data equal to the destination
            // before the journal is marked Restored.
            if (journal.Phase == Phase.Restoring)
            {
                RequireMissing(RestoreStagePath(app, journal));
                RequireExpectedLink(parked, journal.Destination);
                RequireRecordedVolume(journal,
                    CheckVolumes(app, Path.GetDirectoryName(journal.Destination)!));
                AppDataMigrationFileSystem.VerifySameData(app.SourcePath, journal.Destination);
            }
            RemoveStagedLinkIfMatched(app, journal);
            SaveJournal(app, journal with { Phase = Phase.Restored });
            return "原路径已是实体目录。" + ExistingCopies(journal.Destination, backup,
                RestoreStagePath(app, journal), parked, StagedLinkPath(app, journal));
        }
        catch (Exception ex)
        {
            return "恢复仍待处理。" + DescribeError(ex) + ExistingCopies(
                journal.Destination, BackupPath(app, journal),
                RestoreStagePath(app, journal), ParkedLinkPath(app, journal));
        }
    }
    /// <summary>
    /// ProcessName holds names separated by '|'. An empty value checks nothing. The Process objects
    /// are disposed before the first running name causes a throw.
    /// </summary>
    private static void EnsureAppClosed(AppDataMigrationApp app)
    {
        foreach (string item in app.ProcessName.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var running = Process.GetProcessesByName(item);
            foreach (var process in running) process.Dispose();
            if (running.Length > 0) throw new IOException("请完全退出 " + item + " 后重试。");
        }
    }
    /// <summary>
    /// Compares volume ids rather than drive letters and returns the destination drive for later
    /// checks.
    /// </summary>
    private static DriveInfo CheckVolumes(AppDataMigrationApp app, string destinationParent)
    {
        AppDataMigrationFileSystem.RequirePhysicalDirectory(destinationParent);
        string sourceVolume = RequireSystemSourceVolume(app);
        var destinationDrive = AppDataMigrationFileSystem.RequireFixedNtfsDrive(destinationParent);
        if (AppDataMigrationFileSystem.VolumeId(destinationDrive).Equals(
            sourceVolume, StringComparison.OrdinalIgnoreCase))
            throw new IOException("请选择与源目录位于不同卷的目标文件夹。");
        return destinationDrive;
    }
    /// <summary>
    /// The source must be on the same volume as Environment.SystemDirectory. Returns the source
    /// volume id.
    /// </summary>
    private static string RequireSystemSourceVolume(AppDataMigrationApp app)
    {
        string sourceVolume = AppDataMigrationFileSystem.VolumeId(
            AppDataMigrationFileSystem.RequireFixedNtfsDrive(app.SourcePath));
        if (!AppDataMigrationFileSystem.VolumeId(
            AppDataMigrationFileSystem.RequireFixedNtfsDrive(
            Environment.SystemDirectory)).Equals(sourceVolume, StringComparison.OrdinalIgnoreCase))
            throw new IOException("选定应用的缓存当前位于其他系统卷。");
        return sourceVolume;
    }
    /// <summary>
    /// Stops if the drive now found at the destination is not the volume recorded when the move
    /// started.
    /// </summary>
    private static void RequireRecordedVolume(Journal journal, DriveInfo drive)
    {
        if (!AppDataMigrationFileSystem.VolumeId(drive).Equals(
            journal.DestinationVolume, StringComparison.OrdinalIgnoreCase))
            throw new IOException("目标卷与搬迁时记录的卷不一致，已保留现有文件。");
    }
    /// <summary>
    /// Key comparison is ordinal and case-sensitive. An unknown key makes First throw
    /// InvalidOperationException.
    /// </summary>
    private AppDataMigrationApp FindApp(string key) => _apps.First(app => app.Key == key);
    private static bool IsCustom(AppDataMigrationApp app)
        => app.Key.StartsWith("custom-", StringComparison.Ordinal);
    /// <summary>
    /// Takes the operation lock without the administrator requirement and checks for overlap. On
    /// success the caller owns the lock and must dispose it. On failure the lock is released before
    /// the exception is rethrown.
    /// </summary>
    internal IDisposable LockForPersonalFolderMove(string source, string target)
    {
        var journalLock = LockJournal(false);
        try { EnsureNoOverlap(source, target); return journalLock; }
        catch { journalLock.Dispose(); throw; }
    }
    /// <summary>
    /// Checks every journal file, including those of apps not in the list. Throws if the source or
    /// target contains, or lies within, the source or destination of any journal not yet Restored.
    /// In Move, the app's own journal is absent or Restored by this point, so it never blocks
    /// itself.
    /// </summary>
    private void EnsureNoOverlap(string source, string target)
    {
        var knownByKey = _apps.ToDictionary(app => app.Key, StringComparer.OrdinalIgnoreCase);
        foreach (string file in Directory.EnumerateFiles(_journalDirectory, "*.json"))
        {
            string key = Path.GetFileNameWithoutExtension(file);
            if (!knownByKey.TryGetValue(key, out var application))
            {
                // A journal for an unlisted key is accepted only if it is small, not behind a
                // reparse point, and its file name equals the custom key of its recorded source.
                if (FileSafetyHelper.HasReparsePointInPath(file) || new FileInfo(file).Length > 32 * 1024)
                    throw new IOException("请先检查搬家记录。" + file);
                var unknown = JsonSerializer.Deserialize<Journal>(File.ReadAllText(file));
                if (unknown?.Phase == Phase.Restored) continue;
                string? recordedSource = unknown?.SourcePath;
                if (recordedSource is null || !key.Equals(AppDataMigrationCatalog.CustomKey(
                    AppDataMigrationCatalog.ValidatePathSyntax(recordedSource)), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("存在无法识别的目录搬家记录，请先检查记录。" + file);
                // A placeholder entry with an empty process name, used only so ReadJournal can
                // validate the record.
                application = new AppDataMigrationApp(key, key, recordedSource, string.Empty);
            }
            var journal = ReadJournal(application);
            if (journal is null || journal.Phase == Phase.Restored) continue;
            foreach (string recorded in new[] { application.SourcePath, journal.Destination })
                if (FileSafetyHelper.IsWithin(source, recorded)
                    || FileSafetyHelper.IsWithin(recorded, source)
                    || FileSafetyHelper.IsWithin(target, recorded)
                    || FileSafetyHelper.IsWithin(recorded, target))
                    throw new IOException("目录与已有搬家记录重叠。请先恢复 " + application.SourcePath + "。");
        }
    }
    /// <summary>
    /// FileShare.None makes any other open of the file fail while the stream is alive, which
    /// serializes operations. The file is never deleted. The lock is only the open handle.
    /// </summary>
    private FileStream LockJournal(bool requireAdmin = true)
    {
        if (requireAdmin && !AdminService.IsAdministrator())
            throw new UnauthorizedAccessException("请以管理员身份运行后再操作。");
        if (FileSafetyHelper.HasReparsePointInPath(_journalDirectory))
            throw new IOException("搬迁记录目录异常，已停止搬迁处理。");
        Directory.CreateDirectory(_journalDirectory);
        AppDataMigrationFileSystem.RequirePhysicalDirectory(_journalDirectory);
        string lockPath = Path.Combine(_journalDirectory, "operation.lock");
        if (FileSafetyHelper.HasReparsePointInPath(lockPath))
            throw new IOException("操作锁路径异常，已停止搬迁处理。");
        return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None);
    }
    /// <summary>
    /// Returns null when no journal exists. Otherwise throws unless the id is non-empty, the phase
    /// is defined, a volume is recorded, the source path matches (always for custom apps, and for
    /// others when one is recorded), Restoring has a RestoreId, and the destination is a normalized
    /// full path. The destination's last segment must also equal Magua-AppData-&lt;key&gt;-&lt;id
    /// as 32 hex digits&gt;.
    /// </summary>
    private Journal? ReadJournal(AppDataMigrationApp app)
    {
        string path = JournalPath(app);
        if (FileSafetyHelper.HasReparsePointInPath(path))
            throw new IOException("搬迁记录路径异常，已停止搬迁处理。");
        if (AppDataMigrationFileSystem.IsMissing(path)) return null;
        if (new FileInfo(path).Length > 32 * 1024) throw new IOException("搬迁记录长度异常。");
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(path));
        if (journal is null || journal.Id == Guid.Empty
            || !Enum.IsDefined<Phase>(journal.Phase)
            || string.IsNullOrWhiteSpace(journal.DestinationVolume)
            || ((IsCustom(app) || journal.SourcePath is not null)
                && !string.Equals(app.SourcePath, journal.SourcePath, StringComparison.OrdinalIgnoreCase))
            || (journal.Phase == Phase.Restoring && journal.RestoreId == Guid.Empty)
            || !Path.IsPathFullyQualified(journal.Destination)
            || !string.Equals(journal.Destination, Path.GetFullPath(journal.Destination), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(journal.Destination), DestinationName(app, journal.Id), StringComparison.OrdinalIgnoreCase))
            throw new IOException("搬迁记录无法验证，已保留当前目录。");
        return journal;
    }
    /// <summary>
    /// Serializes to a new uniquely named .tmp file, flushes it to disk, then renames it over the
    /// journal. A partial write therefore never sits under the journal name; if serialization
    /// fails, the .tmp file is left behind.
    /// </summary>
    private void SaveJournal(AppDataMigrationApp app, Journal journal)
    {
        AppDataMigrationFileSystem.RequirePhysicalDirectory(_journalDirectory);
        string path = JournalPath(app);
        if (FileSafetyHelper.HasReparsePointInPath(path))
            throw new IOException("搬迁记录路径异常，已停止搬迁处理。");
        string temp = Path.Combine(_journalDirectory, Guid.NewGuid().ToString("N") + ".tmp");
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
            FileShare.None))
        {
            JsonSerializer.Serialize(stream, journal);
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }
    private string JournalPath(AppDataMigrationApp app)
        => Path.Combine(_journalDirectory, app.Key + ".json");
    private static string DestinationName(AppDataMigrationApp app, Guid id)
        => "Magua-AppData-" + app.Key + "-" + id.ToString("N");
    /// <summary>
    /// Backup and staged-link names are siblings of the source named with the journal id, for
    /// example C:\Data\Cache becomes C:\Data\Cache.Magua-&lt;id&gt;-backup.
    /// </summary>
    private static string BackupPath(AppDataMigrationApp app, Journal journal)
        => app.SourcePath + ".Magua-" + journal.Id.ToString("N") + "-backup";
    private static string StagedLinkPath(AppDataMigrationApp app, Journal journal)
        => app.SourcePath + ".Magua-" + journal.Id.ToString("N") + "-newlink";
    private static void RemoveStagedLinkIfMatched(AppDataMigrationApp app, Journal journal)
    {
        string staged = StagedLinkPath(app, journal);
        if (AppDataMigrationFileSystem.IsExpectedLink(staged, journal.Destination))
            Directory.Delete(staged);
    }
    /// <summary>
    /// These two names depend on RestoreId and are empty when it is unset. ExistingCopies skips
    /// empty paths.
    /// </summary>
    private static string RestoreStagePath(AppDataMigrationApp app, Journal journal)
        => journal.RestoreId == Guid.Empty ? string.Empty
        : app.SourcePath + ".Magua-" + journal.RestoreId.ToString("N") + "-restore";
    private static string ParkedLinkPath(AppDataMigrationApp app, Journal journal)
        => journal.RestoreId == Guid.Empty ? string.Empty
        : app.SourcePath + ".Magua-" + journal.RestoreId.ToString("N") + "-link";
    private static void RequireExpectedLink(string path, string target)
    {
        if (!AppDataMigrationFileSystem.IsExpectedLink(path, target))
            throw new IOException("链接与搬迁记录不一致。" + path);
    }
    private static void RequireMissing(string path)
    {
        if (!AppDataMigrationFileSystem.IsMissing(path))
            throw new IOException("目标名称已被占用。" + path);
    }
    /// <summary>
    /// Lists paths that may still exist after an operation, separated by full-width semicolons.
    /// Returns an empty string when none remain.
    /// </summary>
    private static string ExistingCopies(params string[] paths)
    {
        var existing = paths.Where(path => path.Length > 0 && PathMayExist(path)).ToList();
        return existing.Count == 0 ? string.Empty
            : " 保留副本或临时路径：" + string.Join("；", existing);
    }
    /// <summary>
    /// Paths that cannot be checked are reported as possibly present rather than hidden.
    /// </summary>
    private static bool PathMayExist(string path)
    {
        try { return !AppDataMigrationFileSystem.IsMissing(path); }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
    /// <summary>
    /// Writes the full exception to the diagnostic log and returns a shorter message for the user.
    /// </summary>
    private string DescribeError(Exception ex)
    {
        _log?.Warn($"目录搬家详情: {ex}");
        return UserFacingMessage.FromException(ex, "详细信息已记录到诊断日志。");
    }
    /// <summary>
    /// Reports the change in free space on the source volume, after minus before. A positive value
    /// means space was freed. The result is null if either measurement is unavailable.
    /// </summary>
    private static AppDataMigrationResult Complete(AppDataMigrationApp app, long? before, string message)
    {
        long? after = AppDataMigrationFileSystem.MeasureFreeSpace(app.SourcePath);
        return new AppDataMigrationResult(message, before is null || after is null ? null
            : after.Value - before.Value);
    }
    /// <summary>
    /// The optional parameters take their defaults when the JSON lacks those properties.
    /// </summary>
    private sealed record Journal(Guid Id, string Destination, string DestinationVolume,
        Phase Phase, Guid RestoreId = default, string? SourcePath = null,
        string? SourceRootAcl = null, string? DisplayName = null);
    /// <summary>
    /// System.Text.Json writes enums as numbers by default, so reordering these members would
    /// change the meaning of existing journals.
    /// </summary>
    private enum Phase
    {
        Moving,
        Moved,
        Restoring,
        Restored
    }
}
