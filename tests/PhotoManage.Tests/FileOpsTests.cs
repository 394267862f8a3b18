/*
 * Exercises FileOps and the Util path and date helpers. Move runs against real files in fresh temp
 * folders and reports through its result and a progress callback; the other helpers are checked as
 * plain functions on path strings and dates.
 */
using System.IO;
using Xunit;

namespace PhotoManage.Tests;

public class FileOpsTests
{
    /// <summary>
    /// Converts the DateTime with ToSec, as the Taken field holds it; cloud defaults to false.
    /// </summary>
    static PhotoItem Item(string path, DateTime taken, bool cloud = false) =>
        new() { Path = path, Taken = taken.ToSec(), Cloud = cloud };

    [Fact]
    public void Move_IntoDatedFolders_RenamesATakenNameAndLeavesPlacedItems()
    {
        var src = Directory.CreateTempSubdirectory("pm-src").FullName;
        var dest = Directory.CreateTempSubdirectory("pm-dest").FullName;
        var day = new DateTime(2023, 7, 4, 10, 0, 0);
        var target = Path.Combine(dest, "2023", "2023-07", "2023-07-04");
        // A 1-byte a.jpg already in the target makes the moved 2-byte a.jpg collide, so it must
        // arrive as "a (2).jpg"; the length check below proves the moved file landed there and the
        // original was not overwritten.
        Setup.Make(target, "a.jpg", 1);
        var taken = Item(Setup.Make(src, "a.jpg", 2), day);
        // This item already sits in its dated folder, so Move must leave it in place and keep it
        // out of Moved.
        var placed = Item(Setup.Make(target, "b.jpg", 3), day);
        // No file is ever written here, so the move fails and the error text starts with the file
        // name.
        var missing = Item(Path.Combine(src, "gone.jpg"), day);
        var steps = new List<int>();

        var res = FileOps.Move([taken, placed, missing], dest, FileOps.Structure.YearMonthDay, steps.Add);

        Assert.Equal([(taken, Path.Combine(target, "a (2).jpg"))], res.Moved);
        Assert.Equal(2, new FileInfo(Path.Combine(target, "a (2).jpg")).Length);
        Assert.True(File.Exists(placed.Path));
        Assert.StartsWith("gone.jpg: ", Assert.Single(res.Errors));
        // The callback fires once per item, counting 1, 2, 3, even for the item left in place and
        // the one that failed.
        Assert.Equal([1, 2, 3], steps);
    }

    [Fact]
    public void SubFolder_FollowsTheStructure()
    {
        var d = new DateTime(2019, 5, 4);
        // Flat gives an empty subfolder, so items go straight into the destination.
        Assert.Equal("", FileOps.SubFolder(d, FileOps.Structure.Flat));
        Assert.Equal("2019", FileOps.SubFolder(d, FileOps.Structure.Year));
        Assert.Equal(Path.Combine("2019", "2019-05"), FileOps.SubFolder(d, FileOps.Structure.YearMonth));
    }

    [Fact]
    public void SyncRootAndMoveNeedsDownload_OnWindowsPaths()
    {
        var path = @"C:\Users\x\OneDrive - Home\Pics\a.jpg";
        // The sync root is the path up to the "OneDrive - Home" folder; a path without such a
        // folder has none.
        Assert.Equal(@"C:\Users\x\OneDrive - Home", FileOps.SyncRoot(path));
        Assert.Null(FileOps.SyncRoot(@"C:\Photos\a.jpg"));

        var cloud = Item(path, DateTime.Today, cloud: true);
        Assert.False(FileOps.MoveNeedsDownload(cloud, @"C:\Users\x\OneDrive - Home\Archive"));
        // "OneDrive - HomeX" only shares the text prefix and is a different folder, so leaving the
        // sync root needs a download; a non-cloud item never does.
        Assert.True(FileOps.MoveNeedsDownload(cloud, @"C:\Users\x\OneDrive - HomeX"));
        Assert.True(FileOps.MoveNeedsDownload(Item(@"C:\Photos\a.jpg", DateTime.Today, cloud: true), @"C:\Photos\2019"));
        Assert.False(FileOps.MoveNeedsDownload(Item(path, DateTime.Today), @"D:\Elsewhere"));
    }

    [Fact]
    public void Under_KeepsToFolderBoundaries()
    {
        // Comparison ignores case, accepts a drive root with a trailing separator and counts the
        // folder itself, but "PhotosX" is not under "Photos".
        Assert.True(Util.Under(@"C:\Photos\a.jpg", @"C:\Photos"));
        Assert.True(Util.Under(@"c:\photos\2019\A.JPG", @"C:\Photos"));
        Assert.True(Util.Under(@"D:\a.jpg", @"D:\"));
        Assert.True(Util.Under(@"C:\Photos", @"C:\Photos"));
        Assert.False(Util.Under(@"C:\PhotosX\a.jpg", @"C:\Photos"));
    }

    [Fact]
    public void DateFromName_ReadsStampsAndRefusesImpossibleOrOutOfRangeDates()
    {
        Assert.Equal(new DateTime(2023, 7, 4, 10, 15, 30), Util.DateFromName("IMG_20230704_101530.jpg"));
        Assert.Equal(new DateTime(2019, 5, 4), Util.DateFromName("Scan 2019-05-04.png"));
        // February 30 has no such day, so the stamp is refused rather than rolled over.
        Assert.Null(Util.DateFromName("IMG_20230230.jpg"));
        Assert.Null(Util.DateFromName("1985-01-01.jpg"));
        Assert.Null(Util.DateFromName($"{DateTime.Now.Year + 2}-01-01.jpg"));
        // A nine-digit run is not read as an eight-digit date stamp.
        Assert.Null(Util.DateFromName("120230704.jpg"));
        Assert.Null(Util.DateFromName("holiday.jpg"));
    }
}
