using System.Runtime.InteropServices;

namespace CPanCleaner.Services;

/// <summary>
/// A Windows known folder that the user may move to another drive; Key is also the name of its
/// folder at the destination.
/// </summary>
public sealed record PersonalFolder(string Key, string Name, Guid Id);

/// <summary>
/// Reads and moves the user's known folders (Desktop, Documents, Downloads, ...) through the
/// Windows shell, so Windows itself keeps track of where each one lives.
/// </summary>
public static partial class KnownFolderMigrationService
{
    private const uint KfFlagDontVerify = 0x00004000;
    private const uint KfFlagDefaultPath = 0x00000400;

    public static IReadOnlyList<PersonalFolder> Folders { get; } =
    [
        new("Desktop", "桌面", new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641")),
        new("Documents", "文档", new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7")),
        new("Downloads", "下载", new Guid("374DE290-123F-4565-9164-39C4925E467B")),
        new("Pictures", "图片", new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB")),
        new("Music", "音乐", new Guid("4BD8D571-6D19-48D3-BE97-422220080E43")),
        new("Videos", "视频", new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC"))
    ];

    /// <summary>
    /// The folder's current location, or "" when the key is unknown or Windows gives no path.
    /// </summary>
    public static string GetCurrentPath(string key)
    {
        var folder = Folders.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
        return folder is null ? string.Empty : GetKnownFolderPath(folder.Id, KfFlagDontVerify);
    }

    /// <summary>
    /// Where Windows puts the folder by default, or "" when Windows gives no path.
    /// </summary>
    public static string GetDefaultPath(PersonalFolder folder) =>
        GetKnownFolderPath(folder.Id, KfFlagDefaultPath | KfFlagDontVerify);

    private static string GetKnownFolderPath(Guid id, uint flags)
    {
        if (!OperatingSystem.IsWindows())
        {
            return string.Empty;
        }

        var result = SHGetKnownFolderPath(id, flags, IntPtr.Zero, out var pathPointer);
        try
        {
            return result == 0 ? Marshal.PtrToStringUni(pathPointer) ?? string.Empty : string.Empty;
        }
        finally
        {
            Marshal.FreeCoTaskMem(pathPointer);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
        uint dwFlags,
        IntPtr hToken,
        out IntPtr ppszPath);
}
