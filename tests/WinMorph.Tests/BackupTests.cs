using WinMorph.Core;
using Xunit;

namespace WinMorph.Tests;

/// <summary>
/// Tests in the "data" collection run one at a time, since they share DataDir.Root.
/// </summary>
[Collection("data")]
public class BackupTests
{
    /// <summary>
    /// DataDir.Root is touched so the data folder is set up before any test uses it.
    /// </summary>
    public BackupTests() { _ = DataDir.Root; }

    /// <summary>
    /// A fresh name per call keeps tests from reading each other's files.
    /// </summary>
    static string Temp() => Path.Combine(DataDir.Root, Guid.NewGuid().ToString("N") + ".txt");

    [Fact]
    public void SavedBackupReadsBackWithEntriesOrderAndCreation()
    {
        string file = Temp();
        var b = new Backup(file);
        b.Value("WALL", @"C:\old.jpg");
        // An empty value is still kept as an entry.
        b.Value("LOCKIMG", "");
        b.Value("SPI:0x49", "1");
        b.Save();

        var again = new Backup(file);
        Assert.Equal(b.Entries, again.Entries);
        // Entry keys are "VAL\t" plus the name, in insertion order.
        Assert.Equal(new[] { "VAL\tWALL", "VAL\tLOCKIMG", "VAL\tSPI:0x49" }, again.Entries.Select(e => e.Key));
        Assert.Equal(b.Created, again.Created);
        Assert.Equal(@"C:\old.jpg", again.GetValue("WALL"));
    }

    [Fact]
    public void FirstValueOfANameWins()
    {
        string file = Temp();
        var b = new Backup(file);
        b.Value("WALL", "original");
        b.Value("WALL", "later");
        Assert.Equal("original", b.GetValue("WALL"));
        Assert.Equal(1, b.Count);

        // a file holding the name twice keeps its first line too
        File.WriteAllText(file, "VAL\tX\u001Ffirst\nVAL\tX\u001Fsecond\nbroken line\n");
        Assert.Equal("first", new Backup(file).GetValue("X"));
        Assert.Equal(1, new Backup(file).Count);
    }

    [Fact]
    public void ValueReachesTheMirrorValueOnlyDoesNot()
    {
        var main = new Backup(Temp());
        var step = new Backup(Temp());
        main.Mirror = step;
        main.Value("WALL", "a");
        main.ValueOnly("LOCKIMG", "b");
        Assert.True(step.Has("VAL\tWALL"));
        Assert.False(step.Has("VAL\tLOCKIMG"));
        Assert.True(main.Has("VAL\tLOCKIMG"));

        main.Save();   // saving the backup saves its mirror along
        Assert.Equal("a", new Backup(step.File).GetValue("WALL"));
    }

    [Fact]
    public void StepFilesAreCountedFoundAndCleared()
    {
        // Step files live in the shared data folder, so any left over are cleared first.
        Backup.ClearSteps();
        Assert.Equal(0, Backup.StepCount);
        var first = Backup.NewStep();
        first.Value("WALL", "1");
        first.Save();
        // The short pause makes the second step the later one for LatestStep.
        Thread.Sleep(5);
        var second = Backup.NewStep();
        second.Value("WALL", "2");
        second.Save();

        Assert.Equal(2, Backup.StepCount);
        Assert.Equal(second.File, Backup.LatestStep());
        Backup.ClearSteps();
        Assert.Equal(0, Backup.StepCount);
        Assert.Null(Backup.LatestStep());
    }

    [Fact]
    public void RetireMovesTheBackupAside()
    {
        string dir = Path.Combine(DataDir.Root, "retire");
        Directory.CreateDirectory(dir);
        var b = new Backup(Path.Combine(dir, "backup.txt"));
        b.Value("WALL", "x");
        b.Save();
        b.Retire();
        Assert.False(File.Exists(b.File));
        string kept = Assert.Single(Directory.GetFiles(dir, "backup-restored-*.txt"));
        Assert.Equal("x", new Backup(kept).GetValue("WALL"));
        // Retiring when no file exists must not throw.
        new Backup(b.File).Retire();   // nothing to retire: no error
    }
}
