/*
 * Describes duplicate files, identified by volume serial and file ID, and how much space removing
 * the copies would free.
 */
using System.IO;
using CPanCleaner.Models;

namespace CPanCleaner.Services;

internal sealed record DuplicateFileMatch(
    string Path,
    long SizeBytes,
    DateTime LastWriteTimeUtc,
    uint VolumeSerial,
    ulong FileId);

internal sealed record DuplicateFileGroup(IReadOnlyList<DuplicateFileMatch> Files)
{
    /// <summary>
    /// Keeps one copy: three 10-byte files give 20. Needs at least one file for Files[0].
    /// </summary>
    public long ReclaimableBytes => (Files.Count - 1) * Files[0].SizeBytes;
}
