using System.Runtime.InteropServices;
using System.Security.Cryptography;
using CPanCleaner.Models;
using Microsoft.Win32.SafeHandles;

namespace CPanCleaner.Services;

/// <summary>
/// Finds content-identical files under one folder (same size, then same SHA-256) and re-checks a
/// selection of copies before they are removed. Hard links of one file count as one file.
/// </summary>
internal sealed class DuplicateFileScanService
{
    private const string KeepOneCopyReason = "每组至少需要保留一个副本";

    /// <summary>
    /// Returns the normalised root, or throws with a message for the user when the folder is
    /// missing, a link, excluded or protected.
    /// </summary>
    public static string ValidateRoot(string folder, IReadOnlyList<string> excludedPaths)
    {
        var root = FileSafetyHelper.NormalizePath(folder);
        if (root.Length == 0 || !Directory.Exists(root))
            throw new DirectoryNotFoundException("所选目录不存在，请重新选择。");
        if (FileSafetyHelper.HasReparsePointInPath(root))
            throw new IOException("所选目录是链接或位于链接之内，无法扫描。");
        if (excludedPaths.Any(path => FileSafetyHelper.IsWithin(root, path)))
            throw new ArgumentException("所选目录已在清理排除列表中。");
        if (FileSafetyHelper.IsDeletionProtected(root, [root]))
            throw new UnauthorizedAccessException("所选目录受系统保护，无法扫描。");
        return root;
    }

    /// <summary>
    /// Groups of two or more distinct files with the same content, largest reclaimable first.
    /// Empty files and files that cannot be read are left out.
    /// </summary>
    public async Task<IReadOnlyList<DuplicateFileGroup>> ScanAsync(string root, IReadOnlyList<string> excludedPaths,
        IProgress<string> progress, CancellationToken cancellationToken)
    {
        root = ValidateRoot(root, excludedPaths);
        return await Task.Run(async () =>
        {
            var bySize = new Dictionary<long, List<string>>();
            var count = 0;
            foreach (var path in FileSafetyHelper.EnumerateFilesSafe(root))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (++count % 500 == 0)
                    progress.Report($"已检查 {count:N0} 个文件…");
                if (!IsAllowed(path, root, excludedPaths))
                    continue;
                long size;
                try { size = new FileInfo(path).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                if (size == 0)
                    continue;
                if (!bySize.TryGetValue(size, out var sameSize))
                    bySize[size] = sameSize = [];
                sameSize.Add(path);
            }

            // Only files sharing a size with another are read, in a fixed order so that the first
            // path of a hard-linked file is the one shown.
            var candidates = bySize.Values.Where(paths => paths.Count >= 2).SelectMany(paths => paths)
                .Order(StringComparer.OrdinalIgnoreCase).ToArray();
            var seenFiles = new HashSet<(uint, ulong)>();
            var byHash = new Dictionary<string, List<DuplicateFileMatch>>();
            for (var index = 0; index < candidates.Length; index++)
            {
                progress.Report($"正在比对文件内容 {index + 1:N0}/{candidates.Length:N0}");
                var opened = await TryOpenAsync(candidates[index], FileShare.Read, cancellationToken);
                if (opened == null)
                    continue;
                opened.Value.Stream.Dispose();
                var (file, hash) = (opened.Value.File, opened.Value.Hash);
                // A second path to a file already seen is a hard link, not a copy.
                if (!seenFiles.Add((file.VolumeSerial, file.FileId)))
                    continue;
                if (!byHash.TryGetValue(hash, out var sameContent))
                    byHash[hash] = sameContent = [];
                sameContent.Add(file);
            }

            return byHash.Values.Where(files => files.Count >= 2)
                .Select(files => new DuplicateFileGroup(files))
                .OrderByDescending(group => group.ReclaimableBytes)
                .ToArray();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens every file of each group holding a selected path and approves a selected copy only
    /// when it is still the file the scan found and an unselected copy with the same content stays.
    /// The files are held open until the result is disposed: kept copies cannot be deleted or
    /// written, selected copies cannot be written.
    /// </summary>
    public async Task<DuplicateFileVerification> VerifySelectionAsync(string root, IReadOnlyList<string> excludedPaths,
        IReadOnlyList<DuplicateFileGroup> groups, IReadOnlySet<string> selectedPaths, CancellationToken cancellationToken)
    {
        root = ValidateRoot(root, excludedPaths);
        var result = new DuplicateFileVerification();
        try
        {
            await Task.Run(async () =>
            {
                foreach (var group in groups.Where(group => group.Files.Any(file => selectedPaths.Contains(file.Path))))
                {
                    var held = new List<(DuplicateFileMatch File, string Hash, bool Selected)>();
                    foreach (var file in group.Files)
                    {
                        var selected = selectedPaths.Contains(file.Path);
                        var opened = await TryOpenAsync(file.Path, selected ? FileShare.Read | FileShare.Delete : FileShare.Read,
                            cancellationToken);
                        if (opened is { } open && open.File == file && IsAllowed(file.Path, root, excludedPaths))
                        {
                            result.Hold(open.Stream);
                            held.Add((file, open.Hash, selected));
                            continue;
                        }
                        opened?.Stream.Dispose();
                        if (selected)
                            result.Refuse(file.Path, "文件在扫描后已变化、已被移走或已被排除");
                    }

                    var keptHashes = held.Where(entry => !entry.Selected).Select(entry => entry.Hash).ToHashSet();
                    foreach (var (file, hash, _) in held.Where(entry => entry.Selected))
                    {
                        if (keptHashes.Contains(hash))
                            result.Approve(file);
                        else
                            result.Refuse(file.Path, KeepOneCopyReason);
                    }
                }

                foreach (var path in selectedPaths.Where(path => !groups.Any(group => group.Files.Any(file =>
                             string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase)))))
                    result.Refuse(path, "文件不在本次扫描结果中");
            }, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            result.Dispose();
            throw;
        }
        return result;
    }

    private static bool IsAllowed(string path, string root, IReadOnlyList<string> excludedPaths) =>
        FileSafetyHelper.IsWithin(path, root)
        && !excludedPaths.Any(excluded => FileSafetyHelper.IsWithin(path, excluded))
        && !FileSafetyHelper.IsDeletionProtected(path, [root]);

    /// <summary>
    /// Opens the file with the given sharing, reads its identity, size and write time, and hashes
    /// it. Null when the file cannot be opened or read; the caller owns the returned stream.
    /// </summary>
    private static async Task<(FileStream Stream, DuplicateFileMatch File, string Hash)?> TryOpenAsync(string path,
        FileShare share, CancellationToken cancellationToken)
    {
        FileStream stream;
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, share); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        try
        {
            var (volumeSerial, fileId) = ReadFileIdentity(stream.SafeFileHandle);
            var file = new DuplicateFileMatch(path, stream.Length, File.GetLastWriteTimeUtc(path), volumeSerial, fileId);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            return (stream, file, hash);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            stream.Dispose();
            return null;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The volume serial and file index of an open file, which hard links of one file share. On
    /// Windows from GetFileInformationByHandle; elsewhere (Linux, where the tests run) the device
    /// and inode from statx.
    /// </summary>
    internal static (uint VolumeSerial, ulong FileId) ReadFileIdentity(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows())
        {
            if (!GetFileInformationByHandle(handle, out var info))
                throw new IOException("无法读取文件标识。", Marshal.GetHRForLastWin32Error());
            return (info.VolumeSerialNumber, ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow);
        }

        var statx = new byte[256];
        if (StatX((int)handle.DangerousGetHandle(), string.Empty, AtEmptyPath, StatxIno, statx) != 0)
            throw new IOException("无法读取文件标识。");
        // struct statx: stx_ino at 32, stx_dev_major at 136, stx_dev_minor at 140.
        return ((BitConverter.ToUInt32(statx, 136) << 20) | BitConverter.ToUInt32(statx, 140),
            BitConverter.ToUInt64(statx, 32));
    }

    private const int AtEmptyPath = 0x1000;
    private const uint StatxIno = 0x100;

    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern int StatX(int dirFd, string path, int flags, uint mask, byte[] buffer);
}

/// <summary>
/// The outcome of re-checking a duplicate selection. It holds the checked files open until
/// disposed; the cleaner calls IsStillVerified just before it moves each approved path.
/// </summary>
internal sealed class DuplicateFileVerification : IDisposable
{
    private readonly List<FileStream> _heldFiles = [];
    private readonly Dictionary<string, DuplicateFileMatch> _approvedFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _approvedPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<CleanIssueDetail> _issues = [];
    private bool _disposed;

    public IReadOnlySet<string> ApprovedPaths => _approvedPaths;
    public IReadOnlyList<CleanIssueDetail> Issues => _issues;

    /// <summary>
    /// True while this result is undisposed and the path still opens as the approved file.
    /// </summary>
    public bool IsStillVerified(string path)
    {
        if (_disposed || !_approvedFiles.TryGetValue(path, out var file))
            return false;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return DuplicateFileScanService.ReadFileIdentity(stream.SafeFileHandle) == (file.VolumeSerial, file.FileId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal void Hold(FileStream stream) => _heldFiles.Add(stream);

    internal void Approve(DuplicateFileMatch file)
    {
        _approvedFiles[file.Path] = file;
        _approvedPaths.Add(file.Path);
    }

    internal void Refuse(string path, string reason) => _issues.Add(new CleanIssueDetail
    {
        Kind = CleanIssueKind.Skipped,
        Name = Path.GetFileName(path),
        FullPath = path,
        Reason = reason
    });

    public void Dispose()
    {
        _disposed = true;
        foreach (var stream in _heldFiles)
            stream.Dispose();
        _heldFiles.Clear();
    }
}
