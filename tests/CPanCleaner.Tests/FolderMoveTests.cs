/*
 * Covers the folder move helpers on a temp tree. AppDataMigrationFileSystem copies a folder and
 * returns a manifest of entries, which VerifyTree checks a tree against and which
 * RemoveVerifiedBackup needs to match before it deletes. AppDataMigrationService keeps a journal
 * folder with one JSON record per key, reports status from it and locks it while a move runs.
 * KnownFolderMigrationService.Prepare checks a personal folder and a destination parent before a
 * move. Every refusal tested here is an IOException.
 */
using System.Text.Json;
using CPanCleaner.Services;

namespace CPanCleaner.Tests;

public class FolderMoveTests
{
    [Fact]
    public void CopyAndVerifyCopiesEveryFileAndListsItInTheManifest()
    {
        using var temp = new TempDirectory();
        temp.File("source/a.txt", 10);
        temp.File("source/sub/b.bin", 2048);
        string source = Path.Combine(temp.Path, "source"), copy = Path.Combine(temp.Path, "copy");

        // The drive of the temp folder is passed as the destination drive; the manifest gets one
        // entry per file and per folder, with paths relative to the source.
        var entries = AppDataMigrationFileSystem.CopyAndVerify(source, copy, Drive(temp), false);

        // Ordinal order makes the check independent of the copy's walk order; the sub folder has
        // an entry of its own.
        Assert.Equal(["a.txt", "sub", Path.Combine("sub", "b.bin")],
            entries.Select(entry => entry.RelativePath).Order(StringComparer.Ordinal));
        // Length holds the file's byte count, here 2048.
        Assert.Equal(2048, entries.Single(entry => entry.RelativePath.EndsWith("b.bin")).Length);
        // The fresh copy matches the manifest, so this returns without throwing.
        AppDataMigrationFileSystem.VerifyTree(copy, entries);
        // An existing destination is never merged into, and a link in the source stops the copy.
        Assert.Throws<IOException>(() => AppDataMigrationFileSystem.CopyAndVerify(source, copy, Drive(temp), false));
        // A symbolic link inside the source makes even a copy to a new, unused destination fail.
        File.CreateSymbolicLink(Path.Combine(source, "link"), Path.Combine(source, "a.txt"));
        Assert.Throws<IOException>(() => AppDataMigrationFileSystem.CopyAndVerify(
            source, Path.Combine(temp.Path, "copy2"), Drive(temp), false));
    }

    [Fact]
    public void AFileChangedAfterTheCopyFailsVerification()
    {
        using var temp = new TempDirectory();
        string file = temp.File("source/a.txt", 10);
        string source = Path.Combine(temp.Path, "source"), copy = Path.Combine(temp.Path, "copy");
        var entries = AppDataMigrationFileSystem.CopyAndVerify(source, copy, Drive(temp), false);

        // Same length, other content.
        File.WriteAllBytes(file, Enumerable.Repeat((byte)1, 10).ToArray());

        // The 10 bytes keep their length, yet the source fails both against the manifest and
        // against the copy.
        Assert.Throws<IOException>(() => AppDataMigrationFileSystem.VerifyTree(source, entries));
        Assert.Throws<IOException>(() => AppDataMigrationFileSystem.VerifySameData(source, copy));
        // The copy still matches the manifest taken when it was made.
        AppDataMigrationFileSystem.VerifyTree(copy, entries);
    }

    [Fact]
    public void RemovingTheBackupDeletesOnlyATreeThatStillMatchesItsManifest()
    {
        using var temp = new TempDirectory();
        temp.File("backup/sub/a.txt");
        string backup = Path.Combine(temp.Path, "backup");
        var entries = AppDataMigrationFileSystem.CopyAndVerify(backup, Path.Combine(temp.Path, "copy"), Drive(temp), false);
        // A file added after the manifest was made means the tree no longer matches it.
        string added = temp.File("backup/sub/new.txt");

        // The removal refuses as a whole instead of deleting the files the manifest does list.
        Assert.Throws<IOException>(() => AppDataMigrationFileSystem.RemoveVerifiedBackup(backup, entries));
        Assert.True(File.Exists(Path.Combine(backup, "sub", "a.txt")));

        File.Delete(added);
        // Once the tree matches again, the backup folder is deleted with everything in it.
        AppDataMigrationFileSystem.RemoveVerifiedBackup(backup, entries);
        Assert.False(Directory.Exists(backup));
    }

    [Fact]
    public void MeasuringRefusesAFolderWhoseMoveRecordNoLongerMatchesItsLink()
    {
        using var temp = new TempDirectory();
        string journal = Path.Combine(temp.Path, "journal");
        // The record for npm points at a destination folder that was never created.
        WriteMovedRecord(journal, "npm", temp.Path);
        var service = new AppDataMigrationService(journal);

        // MeasureDirectory checks the record before measuring and refuses.
        var ex = Assert.Throws<IOException>(() => service.MeasureDirectory("npm"));

        // The exception carries the same text that GetStatus gives for the key.
        Assert.Equal(service.GetStatus("npm").Text, ex.Message);
        Assert.Contains("不一致", ex.Message);
    }

    [Fact]
    public void TheJournalLockRefusesOverlappingAndConcurrentMoves()
    {
        using var temp = new TempDirectory();
        string journal = Path.Combine(temp.Path, "journal");
        string destination = WriteMovedRecord(journal, "npm", temp.Path);
        var service = new AppDataMigrationService(journal);

        // The new destination lies inside the recorded npm destination, so the move is refused as
        // overlapping.
        var overlap = Assert.Throws<IOException>(() => service.LockForPersonalFolderMove(
            Path.Combine(temp.Path, "Downloads"), Path.Combine(destination, "Downloads")));
        Assert.Contains("重叠", overlap.Message);
        // While one lock is held, a second move on unrelated paths is refused.
        using (service.LockForPersonalFolderMove(Path.Combine(temp.Path, "a"), Path.Combine(temp.Path, "b")))
            Assert.Throws<IOException>(() => service.LockForPersonalFolderMove(
                Path.Combine(temp.Path, "c"), Path.Combine(temp.Path, "d")));
        // After the first lock is disposed, the same paths can be locked again.
        using (service.LockForPersonalFolderMove(Path.Combine(temp.Path, "c"), Path.Combine(temp.Path, "d"))) { }
    }

    [Fact]
    public void TheCatalogueRefusesPathsThatAreNotFullFoldersOnCAndDiscoversEachCacheOnce()
    {
        using var temp = new TempDirectory();
        var service = new AppDataMigrationService(temp.Path);

        // Empty, relative, other-drive, a bare drive root and a path with a ".." part are all
        // refused with the same message.
        foreach (string bad in new[] { "", "Data\\Cache", "D:\\Data\\Cache", "C:\\", "C:\\Data\\..\\Cache" })
            Assert.Equal("请选择 C 盘上的完整实体目录。",
                Assert.Throws<IOException>(() => service.SelectDirectory(bad)).Message);
        // The journal key of a custom folder ignores case, as Windows paths do.
        Assert.Equal(AppDataMigrationCatalog.CustomKey("C:\\Data\\Cache"), AppDataMigrationCatalog.CustomKey("c:\\data\\CACHE"));
        // Whatever discovery finds is added to Apps, so a second call finds nothing new.
        var found = service.DiscoverCaches();
        Assert.All(found, app => Assert.Contains(app, service.Apps));
        Assert.Empty(service.DiscoverCaches());
    }

    [Fact]
    public void PrepareRefusesABadParentAndAFolderWindowsGivesNoLocationFor()
    {
        using var temp = new TempDirectory();
        var downloads = KnownFolderMigrationService.Folders.Single(folder => folder.Key == "Downloads");
        // A fresh GUID names no known folder, so Windows gives no location for it.
        var unknown = new PersonalFolder("Nowhere", "无", Guid.NewGuid());

        // A relative parent and a missing parent are both refused for a real folder.
        Assert.Throws<IOException>(() => KnownFolderMigrationService.Prepare(downloads, "relative"));
        Assert.Throws<IOException>(() => KnownFolderMigrationService.Prepare(downloads, Path.Combine(temp.Path, "missing")));
        // The unknown folder is refused with a valid parent and with none.
        Assert.Throws<IOException>(() => KnownFolderMigrationService.Prepare(unknown, temp.Path));
        Assert.Throws<IOException>(() => KnownFolderMigrationService.Prepare(unknown, null));
    }

    /// <summary>
    /// The root of the temp path, used as the destination drive for CopyAndVerify.
    /// </summary>
    private static DriveInfo Drive(TempDirectory temp) => new(Path.GetPathRoot(temp.Path)!);

    /// <summary>
    /// A Moved record as Move leaves it, for a preset key; returns its destination.
    /// </summary>
    private static string WriteMovedRecord(string journal, string key, string parent)
    {
        var id = Guid.NewGuid();
        // The "N" format writes the GUID as 32 hex digits without hyphens.
        string destination = Path.Combine(parent, "Magua-AppData-" + key + "-" + id.ToString("N"));
        Directory.CreateDirectory(journal);
        // The record is written as the key's JSON file in the journal folder, with the field names
        // of the anonymous object.
        File.WriteAllText(Path.Combine(journal, key + ".json"), JsonSerializer.Serialize(
            new { Id = id, Destination = destination, DestinationVolume = "volume", Phase = 1 }));
        return destination;
    }
}
