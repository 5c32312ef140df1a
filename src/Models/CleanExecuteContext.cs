namespace CPanCleaner.Models;

/// <summary>
/// Options for one cleanup run. The defaults require confirmation and send user files to the
/// recycle bin.
/// </summary>
public sealed class CleanExecuteContext
{
    public string ModuleName { get; set; } = string.Empty;

    public bool RequireConfirmation { get; set; } = true;

    /// <summary>
    /// Files changed within this many hours are left alone; the default is 24.
    /// </summary>
    public int SkipRecentModifiedHours { get; set; } = 24;

    public bool MoveToRecycleBinForUserFiles { get; set; } = true;

    public bool MoveToTransferFolderForUserFiles { get; set; }

    public string TransferRootPath { get; set; } = @"D:\清理转移区";

    public string LogPath { get; set; } = string.Empty;
}
