/*
 * Checks the duplicate scan and the later verification of a selection on a temp folder. The scan
 * test makes hard links through libc, which must not count as extra copies. The verification test
 * changes a file after the scan and selects a whole group, showing which selected paths
 * VerifySelectionAsync still approves and which it refuses with a reason. Its result is
 * disposable, and once disposed it approves no path.
 */
using System.Runtime.InteropServices;
using CPanCleaner.Services;

namespace CPanCleaner.Tests;

public class DuplicateFileTests
{
    /// <summary>
    /// POSIX link makes a hard link and returns 0 on success.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int link(string existingPath, string newPath);

    private static string Write(TempDirectory temp, string name, string content)
    {
        // Missing parent folders are made first, so names such as sub/a-copy.txt work.
        var path = Path.Combine(temp.Path, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task ScanGroupsCopiesButNotHardLinksOrUniqueFiles()
    {
        using var temp = new TempDirectory();
        var original = Write(temp, "a.txt", "same content");
        var copy = Write(temp, "sub/a-copy.txt", "same content");
        // Twelve characters like "same content" but other bytes, so an equal size alone must not
        // group it.
        Write(temp, "unique.txt", "other conten");
        // lonely.txt only gets a hard link, which must not make it a duplicate group.
        Write(temp, "lonely.txt", "linked only");
        Assert.Equal(0, link(original, Path.Combine(temp.Path, "sub/a-link.txt")));
        Assert.Equal(0, link(Path.Combine(temp.Path, "lonely.txt"), Path.Combine(temp.Path, "lonely-link.txt")));

        var groups = await new DuplicateFileScanService().ScanAsync(temp.Path, [], new Progress<string>(), CancellationToken.None);

        var group = Assert.Single(groups);
        // Only the original and its real copy form the group, in this order; the hard link to
        // a.txt is left out.
        Assert.Equal(new[] { original, copy }, group.Files.Select(file => file.Path));
        // 12 bytes is one copy of "same content", the space freed by keeping a single file.
        Assert.Equal(12, group.ReclaimableBytes);
    }

    [Fact]
    public async Task VerificationRefusesChangedFilesAndGroupsLeftWithoutACopy()
    {
        using var temp = new TempDirectory();
        var keep = Write(temp, "a1.txt", "aaaa");
        var changed = Write(temp, "a2.txt", "aaaa");
        var approved = Write(temp, "a3.txt", "aaaa");
        var b1 = Write(temp, "b1.txt", "bbbbbb");
        var b2 = Write(temp, "b2.txt", "bbbbbb");
        var scanner = new DuplicateFileScanService();
        var groups = await scanner.ScanAsync(temp.Path, [], new Progress<string>(), CancellationToken.None);
        // Same length but new content and a newer write time, so verification must notice the
        // change.
        File.WriteAllText(changed, "AAAA");
        File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddMinutes(1));

        // Two of the three a files are selected, and both b files, which is all of group b.
        var selected = new HashSet<string>([changed, approved, b1, b2], StringComparer.OrdinalIgnoreCase);
        using var verified = await scanner.VerifySelectionAsync(temp.Path, [], groups, selected, CancellationToken.None);

        // Only a3 is approved: a2 changed since the scan, and b1 and b2 would leave group b with
        // no copy.
        Assert.Equal(new[] { approved }, verified.ApprovedPaths);
        Assert.True(verified.IsStillVerified(approved));
        // a1 was never selected, so it is not vouched for.
        Assert.False(verified.IsStillVerified(keep));
        Assert.Equal(new[] { changed, b1, b2 }, verified.Issues.Select(issue => issue.FullPath).Order());
        // Both b files are refused with the same reason about keeping a copy.
        Assert.Equal(2, verified.Issues.Count(issue => issue.Reason == "每组至少需要保留一个副本"));
        verified.Dispose();
        // After disposal the approved path is no longer vouched for.
        Assert.False(verified.IsStillVerified(approved));
    }
}
