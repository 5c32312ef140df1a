/*
 * Immutable pair of a file count and a total byte size.
 */
namespace CPanCleaner.Models;

public sealed record AppDataDirectorySize(
    long FileCount,
    long Bytes);
