using System.Runtime.InteropServices;

namespace CPanCleaner.Services;

/// <summary>
/// The current user's recycle bin on drive C:, through the Windows shell.
/// </summary>
public static class RecycleBinService
{
    private const string DriveRoot = @"C:\";
    private const uint SherbNoConfirmation = 0x1;
    private const uint SherbNoProgressUi = 0x2;
    private const uint SherbNoSound = 0x4;

    /// <summary>
    /// The bytes and item count in the bin. Throws when Windows cannot answer.
    /// </summary>
    public static (long Bytes, long Items) Query()
    {
        var info = new ShQueryRbInfo { cbSize = Marshal.SizeOf<ShQueryRbInfo>() };
        Marshal.ThrowExceptionForHR(SHQueryRecycleBin(DriveRoot, ref info));
        return (info.i64Size, info.i64NumItems);
    }

    /// <summary>
    /// Empties the bin without asking, and returns the bytes and items that were in it. An already
    /// empty bin is not an error.
    /// </summary>
    public static (long Bytes, long Items) Empty()
    {
        var content = Query();
        if (content.Items > 0)
        {
            Marshal.ThrowExceptionForHR(SHEmptyRecycleBin(IntPtr.Zero, DriveRoot, SherbNoConfirmation | SherbNoProgressUi | SherbNoSound));
        }

        return content;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ShQueryRbInfo
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string pszRootPath, ref ShQueryRbInfo pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);
}
