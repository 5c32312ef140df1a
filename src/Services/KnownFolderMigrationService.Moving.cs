using System.IO;
using System.Runtime.InteropServices;

namespace CPanCleaner.Services;

/// <summary>
/// One checked move of a known folder from Source to Target; Restore means Target is the default
/// location.
/// </summary>
public sealed record PersonalFolderMove(bool Restore, string Source, string Target);

public static partial class KnownFolderMigrationService
{
    private const uint KfRedirectWithUi = 0x20;
    private const uint KfRedirectCopyContents = 0x200;
    private const uint KfRedirectDelSourceContents = 0x400;
    private const uint ShopFilePath = 0x2;

    /// <summary>
    /// A null destinationParent restores the default location; otherwise the target is the
    /// parent's Key folder. Bad input throws an IOException with a message for the user.
    /// </summary>
    public static PersonalFolderMove Prepare(PersonalFolder folder, string? destinationParent)
    {
        string target;
        if (destinationParent is null)
            target = GetDefaultPath(folder);
        else if (!Path.IsPathFullyQualified(destinationParent) || !Directory.Exists(destinationParent))
            throw new IOException("请选择已存在的完整目标目录。");
        else
            target = Path.Combine(Path.GetFullPath(destinationParent), folder.Key);
        string source = GetCurrentPath(folder.Key);
        if (source.Length == 0 || target.Length == 0)
            throw new IOException("Windows 未提供“" + folder.Name + "”的当前位置或默认位置。");
        // Nesting either way would make Windows copy the folder into itself or move its parent.
        if (FileSafetyHelper.IsWithin(target, source) || FileSafetyHelper.IsWithin(source, target))
            throw new IOException("目标位置不能是当前位置本身，也不能与它互相包含。");
        return new PersonalFolderMove(destinationParent is null, source, target);
    }

    /// <summary>
    /// Lets Windows copy the files, delete the copied originals and record the new location,
    /// under the folder-move lock so no app-data move overlaps it. Returns the status text. The
    /// shell's copy UI runs on its own STA thread, so the window stays responsive.
    /// </summary>
    public static Task<string> RedirectAsync(PersonalFolderMove move, IntPtr owner)
    {
        var done = new TaskCompletionSource<string>();
        var thread = new Thread(() =>
        {
            try { done.SetResult(Redirect(move, owner)); }
            catch (Exception ex) { done.SetException(ex); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static string Redirect(PersonalFolderMove move, IntPtr owner)
    {
        // The move carries paths only; the folder is the one still found at its source.
        var folder = Folders.FirstOrDefault(item => string.Equals(GetCurrentPath(item.Key), move.Source,
            StringComparison.OrdinalIgnoreCase)) ?? throw new IOException("文件夹位置已变化，请点击“刷新位置”后重试。");
        using var moveLock = new AppDataMigrationService().LockForPersonalFolderMove(move.Source, move.Target);
        Directory.CreateDirectory(move.Target);
        var manager = (IKnownFolderManager)new KnownFolderManager();
        try
        {
            Guid id = folder.Id;
            int result = manager.Redirect(ref id, owner,
                KfRedirectWithUi | KfRedirectCopyContents | KfRedirectDelSourceContents,
                move.Target, 0, IntPtr.Zero, out IntPtr error);
            string detail = error == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(error) ?? string.Empty;
            Marshal.FreeCoTaskMem(error);
            if (result != 0)
                throw new IOException($"Windows 未能完成“{folder.Name}”的位置更改（0x{result:X8}）。{detail}");
        }
        finally { Marshal.ReleaseComObject(manager); }
        return move.Restore
            ? $"“{folder.Name}”已恢复到默认位置：{move.Target}"
            : $"“{folder.Name}”已由 Windows 搬到：{move.Target}";
    }

    /// <summary>
    /// Opens the Windows properties of the folder, whose Location page moves or restores it.
    /// Path must still be the folder's current location.
    /// </summary>
    public static void OpenLocationProperties(PersonalFolder folder, string path, IntPtr owner)
    {
        if (!string.Equals(GetCurrentPath(folder.Key), path, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(path))
            throw new IOException("文件夹位置已变化，请点击“刷新位置”后重试。");
        if (!SHObjectProperties(owner, ShopFilePath, path, null))
            throw new IOException("无法打开 Windows 文件夹属性。");
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHObjectProperties(IntPtr hwnd, uint type, string name, string? page);

    [ComImport, Guid("4df0c730-df9d-4ae3-9153-aa6b82e9795a")]
    private class KnownFolderManager { }

    /// <summary>
    /// The shell's IKnownFolderManager; only Redirect is called, the earlier slots keep the
    /// vtable order.
    /// </summary>
    [ComImport, Guid("8BE2D872-86AA-4d47-B776-32CCA40C7018"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IKnownFolderManager
    {
        [PreserveSig] int FolderIdFromCsidl(int csidl, out Guid id);
        [PreserveSig] int FolderIdToCsidl(ref Guid id, out int csidl);
        [PreserveSig] int GetFolderIds(out IntPtr ids, out uint count);
        [PreserveSig] int GetFolder(ref Guid id, out IntPtr folder);
        [PreserveSig] int GetFolderByName([MarshalAs(UnmanagedType.LPWStr)] string name, out IntPtr folder);
        [PreserveSig] int RegisterFolder(ref Guid id, IntPtr definition);
        [PreserveSig] int UnregisterFolder(ref Guid id);
        [PreserveSig] int FindFolderFromPath([MarshalAs(UnmanagedType.LPWStr)] string path, int mode, out IntPtr folder);
        [PreserveSig] int FindFolderFromIDList(IntPtr idList, out IntPtr folder);
        [PreserveSig] int Redirect(ref Guid id, IntPtr hwnd, uint flags,
            [MarshalAs(UnmanagedType.LPWStr)] string target, uint exclusionCount, IntPtr exclusions, out IntPtr error);
    }
}
