/*
 * Path helpers shared by scanning and deleting: normalizing paths, testing whether one path lies
 * inside another, detecting reparse points, and walking folders without following reparse points
 * or stopping on access errors. IsDeletionProtected combines file names and roots that are always
 * blocked with user folders that are blocked unless the caller passes an enclosing allowed root.
 * The protected lists are built once, when the class is first used, from the current user's
 * special folders.
 */
using System.IO;

namespace CPanCleaner.Services;

internal static class FileSafetyHelper
{
    /// <summary>
    /// Paths under these roots are protected even when an allowed root covers them. A special
    /// folder that resolves to an empty string becomes empty here and is skipped by the blank check
    /// in IsDeletionProtected.
    /// </summary>
    private static readonly string[] HardProtectedRoots =
    [
        NormalizePath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32")),
        NormalizePath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS")),
        NormalizePath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Installer")),
        NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)),
        NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))
    ];

    /// <summary>
    /// Unlike the roots above, these can be overridden by the allowedRoots argument of
    /// IsDeletionProtected.
    /// </summary>
    private static readonly string[] SoftProtectedRoots =
    [
        NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
        NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
        NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
        NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos))
    ];

    /// <summary>
    /// Matched on the bare file name without regard to case, so such a file is protected in every
    /// folder.
    /// </summary>
    private static readonly HashSet<string> HardProtectedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "pagefile.sys",
        "hiberfil.sys",
        "swapfile.sys"
    };

    /// <summary>
    /// Also matched on the name alone, so a file called Preferences is protected wherever it sits,
    /// not only inside a browser profile.
    /// </summary>
    private static readonly HashSet<string> BrowserProtectedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Bookmarks",
        "Login Data",
        "Preferences"
    };

    /// <summary>
    /// The path is resolved against the current directory, and a trailing separator is dropped
    /// except on a drive root. For example, "C:\Temp\" becomes "C:\Temp". A blank input gives an
    /// empty string, which callers treat as no path.
    /// </summary>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    /// <summary>
    /// Appending a separator to the root means "C:\Temp2" is not counted as inside "C:\Temp". A
    /// drive root such as "C:\" already ends in a separator, so it is not doubled. The test
    /// compares text only and does not resolve links.
    /// </summary>
    public static bool IsWithin(string path, string root)
    {
        var normalizedPath = NormalizePath(path);
        var normalizedRoot = NormalizePath(root);
        if (normalizedPath.Length == 0 || normalizedRoot.Length == 0) return false;
        var rootWithSeparator = Path.EndsInDirectorySeparator(normalizedRoot)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;

        return normalizedPath.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any failure to read attributes, such as a missing path or denied access, returns false, so
    /// that entry is treated as an ordinary one.
    /// </summary>
    public static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the path and every ancestor up to the drive root, where GetDirectoryName returns null
    /// and ends the loop. Parts that do not exist yet are skipped. Denied access or any other IO
    /// error answers true, so a path that cannot be checked is treated as containing a link. The
    /// not-found catches must stay ahead of the IOException catch they derive from.
    /// </summary>
    public static bool HasReparsePointInPath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var current = fullPath;
        while (current is not null)
        {
            try
            {
                var attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    return true;
            }
            catch (FileNotFoundException)
            {
                // 路径尚不存在 — 无法验证，留给调用方路径存在时再检查。
            }
            catch (DirectoryNotFoundException)
            {
                // 路径尚不存在 — 无法验证，留给调用方路径存在时再检查。
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch (IOException)
            {
                return true;
            }

            current = Path.GetDirectoryName(current);
        }

        return false;
    }

    /// <summary>
    /// Checks run in this order: a blank path, protected file names, hard roots, then allowed
    /// roots, which win over soft roots only. For example, a file on the Desktop is protected
    /// unless the Desktop or one of its parents is passed as an allowed root. A path matching none
    /// of the lists is not protected.
    /// </summary>
    public static bool IsDeletionProtected(string path, IEnumerable<string>? allowedRoots = null)
    {
        var normalizedPath = NormalizePath(path);
        if (string.IsNullOrWhiteSpace(normalizedPath)) return true;

        var fileName = Path.GetFileName(normalizedPath);
        if (HardProtectedFileNames.Contains(fileName) || BrowserProtectedFileNames.Contains(fileName)) return true;
        if (HardProtectedRoots.Any(root => !string.IsNullOrWhiteSpace(root) && IsWithin(normalizedPath, root))) return true;

        // A null allowedRoots counts as an empty list. Entries that are blank before or after
        // normalizing are dropped.
        var normalizedAllowedRoots = allowedRoots?
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(NormalizePath)
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .ToList() ?? [];

        if (normalizedAllowedRoots.Any(root => IsWithin(normalizedPath, root))) return false;
        return SoftProtectedRoots.Any(root => !string.IsNullOrWhiteSpace(root) && IsWithin(normalizedPath, root));
    }

    /// <summary>
    /// Walks depth-first with an explicit stack and yields lazily, so callers can stop or cancel
    /// between files. A root that is blank, missing, a file or a reparse point yields nothing.
    /// Unreadable folders are skipped without a message. Each folder's files are yielded before its
    /// subfolders are visited. With recursive false, only the files directly in the root are
    /// listed.
    /// </summary>
    public static IEnumerable<string> EnumerateFilesSafe(string root, bool recursive = true)
    {
        var normalizedRoot = NormalizePath(root);
        if (string.IsNullOrWhiteSpace(normalizedRoot) || !Directory.Exists(normalizedRoot) || IsReparsePoint(normalizedRoot))
            yield break;

        var pending = new Stack<string>();
        pending.Push(normalizedRoot);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            IEnumerable<string> files;
            try
            {
                // C# does not allow yield return inside a try that has a catch, so the listing is
                // read into an array here and yielded outside the try.
                files = Directory.GetFiles(current);
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
            {
                if (IsReparsePoint(file)) continue;
                yield return file;
            }

            if (!recursive) continue;

            IEnumerable<string> directories;
            try
            {
                directories = Directory.GetDirectories(current);
            }
            catch
            {
                continue;
            }

            foreach (var directory in directories)
            {
                // Reparse-point folders are never pushed, so junctions and symbolic links are not
                // followed into other trees.
                if (IsReparsePoint(directory)) continue;
                pending.Push(directory);
            }
        }
    }

    /// <summary>
    /// Every subfolder below the root is gathered before anything is yielded, and the root itself
    /// is never included. Reparse-point folders are neither returned nor walked into.
    /// </summary>
    public static IEnumerable<string> EnumerateDirectoriesSafe(string root)
    {
        var normalizedRoot = NormalizePath(root);
        if (string.IsNullOrWhiteSpace(normalizedRoot) || !Directory.Exists(normalizedRoot) || IsReparsePoint(normalizedRoot))
            yield break;

        var directories = new List<string>();
        var pending = new Stack<string>();
        pending.Push(normalizedRoot);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            IEnumerable<string> children;
            try
            {
                children = Directory.EnumerateDirectories(current, "*", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                continue;
            }

            foreach (var child in children)
            {
                if (IsReparsePoint(child)) continue;
                directories.Add(child);
                pending.Push(child);
            }
        }

        // Deepest first, so empty parent folders can usually be removed after their children.
        foreach (var directory in directories.OrderByDescending(path => path.Length))
            yield return directory;
    }
}
