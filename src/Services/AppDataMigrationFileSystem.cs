using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace CPanCleaner.Services;

/// <summary>
/// File-system steps of a folder move: checks, copy with a manifest, verification, the directory
/// junction and backup removal. Nothing here follows a link or cloud-file placeholder; meeting one
/// stops the step.
/// </summary>
internal static class AppDataMigrationFileSystem
{
    private const uint GenericWrite = 0x40000000;
    private const uint OpenReparsePointAndBackupSemantics = 0x00200000 | 0x02000000;
    private const uint FsctlSetReparsePoint = 0x000900A4;
    private const uint ReparseTagMountPoint = 0xA0000003;

    /// <summary>
    /// One directory or file of a copied tree, by path relative to its root. Hash is the SHA-256
    /// of a file's content and empty for a directory.
    /// </summary>
    internal sealed record Entry(string RelativePath, bool IsDirectory, long Length, string Hash);

    /// <summary>
    /// Throws unless path is an existing directory reached through no link, junction or cloud
    /// placeholder, itself included.
    /// </summary>
    internal static void RequirePhysicalDirectory(string path)
    {
        if (!Directory.Exists(path))
            throw new IOException("目录不存在。" + path);
        if (FileSafetyHelper.HasReparsePointInPath(path))
            throw new IOException("路径含链接或云文件，已停止处理。" + path);
    }

    /// <summary>
    /// The drive holding path, which must be a ready, fixed NTFS volume.
    /// </summary>
    internal static DriveInfo RequireFixedNtfsDrive(string path)
    {
        DriveInfo drive;
        try { drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!); }
        catch (ArgumentException) { throw new IOException("请选择本机固定磁盘上的 NTFS 分区。" + path); }
        if (!drive.IsReady || drive.DriveType != DriveType.Fixed
            || !string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
            throw new IOException("请选择本机固定磁盘上的 NTFS 分区。" + path);
        return drive;
    }

    /// <summary>
    /// The volume GUID path ("\\?\Volume{...}\"), which stays the same if drive letters change.
    /// </summary>
    internal static string VolumeId(DriveInfo drive)
    {
        var name = new char[64];
        if (!GetVolumeNameForVolumeMountPointW(drive.RootDirectory.FullName, name, name.Length))
            throw new IOException("无法读取磁盘卷标识。" + drive.Name, Marshal.GetHRForLastWin32Error());
        return new string(name).TrimEnd('\0');
    }

    /// <summary>
    /// The access rules of the folder itself, in SDDL form, so a restore can put them back.
    /// </summary>
    internal static string ReadRootAcl(string path) =>
        new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access)
            .GetSecurityDescriptorSddlForm(AccessControlSections.Access);

    /// <summary>
    /// Free bytes available to the user on path's volume, or null when it cannot be read.
    /// </summary>
    internal static long? MeasureFreeSpace(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Copies source into destination, which must not exist yet, checking each file's content
    /// against its source after the copy, and returns the manifest of what was copied. The total
    /// size must fit in the free space of drive. Custom folders, or a restore given rootAcl, keep
    /// the source's root access rules on the copy; a preset inherits those of its new parent. A
    /// partial copy is left in place for the caller to report.
    /// </summary>
    internal static IReadOnlyList<Entry> CopyAndVerify(string source, string destination,
        DriveInfo drive, bool keepRootAcl, string? rootAcl = null)
    {
        var items = Walk(source).ToList();
        long bytes = 0;
        foreach (var (_, info) in items)
            if (info is FileInfo file) checked { bytes += file.Length; }
        if (bytes >= drive.AvailableFreeSpace)
            throw new IOException("目标磁盘可用空间不足。");
        if (!IsMissing(destination))
            throw new IOException("目标名称已被占用。" + destination);
        Directory.CreateDirectory(destination);
        if (keepRootAcl || rootAcl is not null)
        {
            var security = new DirectorySecurity();
            security.SetSecurityDescriptorSddlForm(rootAcl ?? ReadRootAcl(source), AccessControlSections.Access);
            new DirectoryInfo(destination).SetAccessControl(security);
        }
        var entries = new List<Entry>(items.Count);
        foreach (var (relative, info) in items)
        {
            string target = Path.Combine(destination, relative);
            if (info is not FileInfo file)
            {
                Directory.CreateDirectory(target);
                entries.Add(new Entry(relative, true, 0, string.Empty));
                continue;
            }
            File.Copy(file.FullName, target);
            string hash = Hash(file.FullName);
            if (new FileInfo(target).Length != file.Length || Hash(target) != hash)
                throw new IOException("复制校验未通过，文件在复制时有变化。" + file.FullName);
            entries.Add(new Entry(relative, false, file.Length, hash));
        }
        return entries;
    }

    /// <summary>
    /// Throws unless root holds exactly the manifest's directories and files, with the same
    /// content: a changed, added or missing item fails.
    /// </summary>
    internal static void VerifyTree(string root, IReadOnlyList<Entry> entries)
    {
        var expected = entries.ToDictionary(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase);
        int seen = 0;
        foreach (var actual in ReadTree(root))
        {
            if (!expected.TryGetValue(actual.RelativePath, out var entry) || entry != actual)
                throw new IOException("校验未通过，文件在复制后有变化。" + Path.Combine(root, actual.RelativePath));
            seen++;
        }
        if (seen != expected.Count)
            throw new IOException("校验未通过，部分文件已不在。" + root);
    }

    /// <summary>
    /// Throws unless both trees hold the same directories and files with the same content.
    /// </summary>
    internal static void VerifySameData(string first, string second) => VerifyTree(second, ReadTree(first));

    /// <summary>
    /// Deletes the backup only while it still matches the manifest. Anything else found there
    /// stops the removal before a file is deleted.
    /// </summary>
    internal static void RemoveVerifiedBackup(string backup, IReadOnlyList<Entry> entries)
    {
        VerifyTree(backup, entries);
        foreach (var entry in entries.Where(entry => !entry.IsDirectory))
        {
            string path = Path.Combine(backup, entry.RelativePath);
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        // Deepest first and non-recursive, so a folder that is not empty stops the removal.
        foreach (var entry in entries.Where(entry => entry.IsDirectory)
            .OrderByDescending(entry => entry.RelativePath.Length))
            Directory.Delete(Path.Combine(backup, entry.RelativePath));
        Directory.Delete(backup);
    }

    /// <summary>
    /// Creates link as a directory junction to target. Link must not exist; a half-made link is
    /// removed again.
    /// </summary>
    internal static void CreateDirectoryRedirect(string link, string target)
    {
        if (!IsMissing(link)) throw new IOException("目标名称已被占用。" + link);
        Directory.CreateDirectory(link);
        try
        {
            byte[] substitute = System.Text.Encoding.Unicode.GetBytes(@"\??\" + target);
            byte[] print = System.Text.Encoding.Unicode.GetBytes(target);
            using var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer, System.Text.Encoding.Unicode, true))
            {
                // REPARSE_DATA_BUFFER with a MountPointReparseBuffer: four name offsets and
                // lengths, then both names, each ending in a null character.
                writer.Write(ReparseTagMountPoint);
                writer.Write((ushort)(8 + substitute.Length + 2 + print.Length + 2));
                writer.Write((ushort)0);
                writer.Write((ushort)0);
                writer.Write((ushort)substitute.Length);
                writer.Write((ushort)(substitute.Length + 2));
                writer.Write((ushort)print.Length);
                writer.Write(substitute);
                writer.Write((ushort)0);
                writer.Write(print);
                writer.Write((ushort)0);
            }
            byte[] data = buffer.ToArray();
            using SafeFileHandle handle = CreateFileW(link, GenericWrite, FileShare.None, IntPtr.Zero,
                FileMode.Open, OpenReparsePointAndBackupSemantics, IntPtr.Zero);
            if (handle.IsInvalid || !DeviceIoControl(handle, FsctlSetReparsePoint, data, data.Length,
                IntPtr.Zero, 0, out _, IntPtr.Zero))
                throw new IOException("无法在原位置创建目录链接。" + link, Marshal.GetHRForLastWin32Error());
        }
        catch
        {
            Directory.Delete(link);
            throw;
        }
    }

    /// <summary>
    /// True only when path is a directory link whose target is exactly target.
    /// </summary>
    internal static bool IsExpectedLink(string path, string target)
    {
        if (IsMissing(path)) return false;
        var info = new DirectoryInfo(path);
        return info.Attributes.HasFlag(FileAttributes.Directory | FileAttributes.ReparsePoint)
            && string.Equals(info.LinkTarget, target, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when nothing, not even a broken link, is at path. An unreadable path throws.
    /// </summary>
    internal static bool IsMissing(string path)
    {
        try
        {
            File.GetAttributes(path);
            return false;
        }
        catch (FileNotFoundException) { return true; }
        catch (DirectoryNotFoundException) { return true; }
    }

    private static List<Entry> ReadTree(string root) => Walk(root)
        .Select(item => item.Info is FileInfo file
            ? new Entry(item.RelativePath, false, file.Length, Hash(file.FullName))
            : new Entry(item.RelativePath, true, 0, string.Empty))
        .ToList();

    /// <summary>
    /// Every directory and file below root, a directory before its contents. Any reparse point
    /// throws instead of being followed or skipped.
    /// </summary>
    private static IEnumerable<(string RelativePath, FileSystemInfo Info)> Walk(string root)
    {
        RequirePhysicalDirectory(root);
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.TryPop(out string? path))
        {
            foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("目录含链接或云文件，搬迁前需要处理。" + info.FullName);
                if (info is DirectoryInfo) stack.Push(info.FullName);
                yield return (Path.GetRelativePath(root, info.FullName), info);
            }
        }
    }

    private static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, [Out] char[] volumeName, int length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share,
        IntPtr security, FileMode mode, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputLength,
        IntPtr output, int outputLength, out int returned, IntPtr overlapped);
}
