/*
 * Builds one scanned library from six files in a temp folder, then checks that the category tree,
 * node loading, row layout, filtering, moving, root removal and duplicate sets all agree with the
 * counts those files give.
 */
using System.IO;
using Xunit;

namespace PhotoManage.Tests;

public class LibraryTests
{
    /// <summary>A library that Scanner builds: six files under one root, one with a camera.</summary>
    static (Db Db, string Root) Build()
    {
        var db = Setup.EmptyDb();
        var root = Directory.CreateTempSubdirectory("pm-lib").FullName;
        Setup.Make(root, "IMG_20230704_101530.jpg", 300);
        Setup.Make(root, "VID_20230705_120000.mp4", 500);
        Setup.Make(root, "Screenshot_20240101_080000.png", 100);
        // This name holds no date stamp, so its modified time gives its date, 2022-03-03; pic.png
        // below gets 2022-03-04 the same way, and these two are the pair the nodate count of 2
        // matches.
        Setup.Make(root, "DSC0001.nef", 400, new DateTime(2022, 3, 3, 12, 0, 0));
        Setup.Make(root, "sub/IMG_20240102_090000.jpg", 200);
        // The "Ekrano kopijos" folder makes pic.png count as a screenshot, so screenshots totals 2
        // with Screenshot_20240101_080000.png.
        Setup.Make(root, "Ekrano kopijos/pic.png", 600, new DateTime(2022, 3, 4, 12, 0, 0));
        // The first add returns true; the Tree test checks that adding the same root again returns
        // false.
        Assert.True(Library.AddRoot(db, root));
        new Scanner(db).ScanRoot(root);
        using var c = db.Open();
        // The files hold only zero bytes, so the camera is written straight into the row to give
        // the cameras node one entry.
        c.Exec("UPDATE photos SET camera='X100' WHERE name='DSC0001.nef'");
        return (db, root);
    }

    static List<string> Names(IEnumerable<PhotoItem> items) => items.Select(p => p.Name).ToList();

    [Fact]
    public void Tree_HoldsTheCategoriesDatesFoldersAndCamerasWithCounts()
    {
        var (db, root) = Build();

        var tree = Library.Tree(db);

        Assert.Equal(["h:library", "h:tidy", "h:dates", "h:folders", "h:cameras"], tree.Select(h => h.Key));
        // photos is 5 because the .mp4 is the one video; raw picks up only the .nef; online is 0
        // since nothing is marked as in the cloud.
        Assert.Equal([("all", 6), ("photos", 5), ("videos", 1), ("raw", 1), ("screenshots", 2), ("online", 0), ("nodate", 2)],
                     tree[0].Children.Select(n => (n.Key, n.Count)));
        Assert.Equal([Library.Exact, Library.Similar], tree[1].Children.Select(n => n.Key));
        // Years are listed newest first, each holding two items.
        Assert.Equal([("y:2024", 2), ("y:2023", 2), ("y:2022", 2)], tree[2].Children.Select(n => (n.Key, n.Count)));
        Assert.Equal([("m:202203", 2)], tree[2].Children[2].Children.Select(n => (n.Key, n.Count)));
        var rootNode = Assert.Single(tree[3].Children);
        Assert.Equal(("root:" + root, 6, true), (rootNode.Key, rootNode.Count, rootNode.IsRoot));
        // Only subfolders appear under the root node, one item each, while the root's own files
        // count toward its total of 6.
        Assert.Equal([("Ekrano kopijos", 1), ("sub", 1)], rootNode.Children.Select(n => (n.Title, n.Count)));
        Assert.Equal([("cam:X100", 1)], tree[4].Children.Select(n => (n.Key, n.Count)));
        Assert.False(Library.AddRoot(db, root));
    }

    [Fact]
    public void Load_GivesEachNodeItsPhotos()
    {
        var (db, root) = Build();

        Assert.Equal(["VID_20230705_120000.mp4"], Names(Library.Load(db, "videos")));
        Assert.Equal(["DSC0001.nef"], Names(Library.Load(db, "cam:X100")));
        // A dir: key loads only that folder's files, while the root: key below takes the whole
        // tree.
        Assert.Equal(["IMG_20240102_090000.jpg"], Names(Library.Load(db, "dir:" + Path.Combine(root, "sub"))));
        Assert.Equal(["Screenshot_20240101_080000.png", "pic.png"], Names(Library.Load(db, "screenshots")).Order(StringComparer.Ordinal));
        Assert.Equal(6, Library.Load(db, "root:" + root).Count);
        // m:202307 picks up the 07-04 photo and the 07-05 video.
        Assert.Equal(2, Library.Load(db, "m:202307").Count);
        var video = Library.Load(db, "videos")[0];
        // Kind 1 marks a video, and TakenSrc 2 means the date came from the file name stamp.
        Assert.Equal((500L, 1, 2, new DateTime(2023, 7, 5, 12, 0, 0)), (video.Size, video.Kind, video.TakenSrc, video.Date));
    }

    [Fact]
    public void Rows_GroupUnderHeadersInDateOrFolderOrder()
    {
        var (db, root) = Build();
        var all = Library.Load(db, "all");

        // Month groups run newest first with at most two items per row, and each header's Sub
        // reads "2 vnt.".
        var rows = Library.Rows(all, Library.Group.Month, Library.Sort.Newest, 2);
        Assert.Equal([
            $"H {Util.MonthTitle(new DateTime(2024, 1, 1))} 2 vnt.", "IMG_20240102_090000.jpg Screenshot_20240101_080000.png",
            $"H {Util.MonthTitle(new DateTime(2023, 7, 1))} 2 vnt.", "VID_20230705_120000.mp4 IMG_20230704_101530.jpg",
            $"H {Util.MonthTitle(new DateTime(2022, 3, 1))} 2 vnt.", "pic.png DSC0001.nef"], Show(rows));
        var shown = rows.OfType<PhotoRow>().SelectMany(r => r.Items).ToList();
        // Index numbers the items 0 to 5 in the order they are displayed across all rows.
        Assert.Equal(Enumerable.Range(0, 6), shown.Select(p => p.Index));

        Assert.Equal([Util.YearTitle(2022), Util.YearTitle(2023), Util.YearTitle(2024)],
                     Library.Rows(all, Library.Group.Year, Library.Sort.Oldest, 9).OfType<HeaderRow>().Select(h => h.Title));
        Assert.Equal(Util.DayTitle(new DateTime(2024, 1, 2)),
                     Library.Rows(all, Library.Group.Day, Library.Sort.Newest, 9).OfType<HeaderRow>().First().Title);
        // Folder headers carry the full folder path, with the root first.
        Assert.Equal([root, Path.Combine(root, "Ekrano kopijos"), Path.Combine(root, "sub")],
                     Library.Rows(all, Library.Group.Folder, Library.Sort.Newest, 9).OfType<HeaderRow>().Select(h => h.Title));
        // With no grouping there are no headers: six items at two per row make three rows.
        Assert.Equal(3, Library.Rows(all, Library.Group.None, Library.Sort.Newest, 2).Count);
    }

    [Fact]
    public void Rows_SortEachWay()
    {
        var (db, _) = Build();
        var all = Library.Load(db, "all");
        // A width of 9 puts all six items into one PhotoRow, so the order inside it is the whole
        // sort.
        List<string> Sorted(Library.Sort s) => Names(Library.Rows(all, Library.Group.None, s, 9).OfType<PhotoRow>().Single().Items);

        // Newest runs 2024-01-02, 2024-01-01, 2023-07-05, 2023-07-04, 2022-03-04, 2022-03-03.
        Assert.Equal(["IMG_20240102_090000.jpg", "Screenshot_20240101_080000.png", "VID_20230705_120000.mp4",
                      "IMG_20230704_101530.jpg", "pic.png", "DSC0001.nef"], Sorted(Library.Sort.Newest));
        Assert.Equal(Sorted(Library.Sort.Newest).AsEnumerable().Reverse(), Sorted(Library.Sort.Oldest));
        // The name order ignores case, which is why pic.png comes before Screenshot_ even though
        // "S" sorts before "p" in ordinal order.
        Assert.Equal(["DSC0001.nef", "IMG_20230704_101530.jpg", "IMG_20240102_090000.jpg", "pic.png",
                      "Screenshot_20240101_080000.png", "VID_20230705_120000.mp4"], Sorted(Library.Sort.Name));
        // Sizes 600, 500, 400, 300, 200, 100 in bytes give this order.
        Assert.Equal(["pic.png", "VID_20230705_120000.mp4", "DSC0001.nef", "IMG_20230704_101530.jpg",
                      "IMG_20240102_090000.jpg", "Screenshot_20240101_080000.png"], Sorted(Library.Sort.Largest));
    }

    /// <summary>
    /// A header renders as "H", its title and its sub text; a photo row renders as its names
    /// separated by spaces.
    /// </summary>
    static List<string> Show(List<object> rows) => rows.Select(r => r is HeaderRow h
        ? $"H {h.Title} {h.Sub}" : string.Join(" ", Names(((PhotoRow)r).Items))).ToList();

    [Fact]
    public void Filter_FindsByNameFolderOrDate()
    {
        var (db, _) = Build();
        var all = Library.Load(db, "all");

        // Matching ignores case and looks at the name, the folder path, an ISO date after trimming
        // spaces, and the month title text.
        Assert.Equal(["VID_20230705_120000.mp4"], Names(Library.Filter(all, "vid_")));
        Assert.Equal(["pic.png"], Names(Library.Filter(all, "ekrano")));
        Assert.Equal(["IMG_20230704_101530.jpg"], Names(Library.Filter(all, " 2023-07-04 ")));
        Assert.Equal(["DSC0001.nef", "pic.png"], Names(Library.Filter(all, Util.MonthTitle(new DateTime(2022, 3, 1)))).Order(StringComparer.Ordinal));
        Assert.Empty(Library.Filter(all, "nieko tokio"));
    }

    [Fact]
    public void Moved_RowsTakeTheirNewPathFolderAndName()
    {
        var (db, root) = Build();
        var item = Library.Load(db, "videos")[0];
        var dest = Directory.CreateTempSubdirectory("pm-move").FullName;

        // The Year structure sends the 2023 video into dest/2023, with no progress callback; Moved
        // then updates both the database row and the item object itself.
        var res = FileOps.Move([item], dest, FileOps.Structure.Year, null);
        Library.Moved(db, res.Moved);

        var moved = Path.Combine(dest, "2023", "VID_20230705_120000.mp4");
        Assert.Equal(moved, item.Path);
        using var c = db.Open();
        using var q = c.Cmd("SELECT path, folder, name FROM photos WHERE id=@p0", item.Id);
        using var r = q.ExecuteReader();
        Assert.True(r.Read());
        Assert.Equal((moved, Path.Combine(dest, "2023"), "VID_20230705_120000.mp4"), (r.GetString(0), r.GetString(1), r.GetString(2)));
    }

    [Fact]
    public void RemoveRoot_DropsItsRowsAndNoOtherRoots()
    {
        var (db, root) = Build();
        // Appending "X" makes a sibling whose path starts with the same text, so removing the
        // first root must stop at the folder boundary and keep this one.
        var other = root + "X";
        Setup.Make(other, "IMG_20200101_000000.jpg", 10);
        Library.AddRoot(db, other);
        new Scanner(db).ScanRoot(other);
        using var c = db.Open();
        // Gives each of the seven photos a thumb and an embedding, so the counts below show that
        // removal also clears those tables.
        c.Exec("INSERT INTO thumbs(id, jpeg) SELECT id, x'00' FROM photos; INSERT INTO embeddings(id, vec) SELECT id, x'00' FROM photos");

        var removed = Library.RemoveRoot(db, root);

        // The six files of the first root go and a single row of each table is left: the sibling
        // root's photo.
        Assert.Equal(6, removed.Count);
        Assert.Equal([other], db.Roots());
        foreach (var table in new[] { "photos", "thumbs", "embeddings" })
            using (var q = c.Cmd($"SELECT count(*) FROM {table}"))
                Assert.Equal(1L, q.ExecuteScalar());
    }

    [Fact]
    public void Sets_KeepTheLargestThenShortestPathAndCountWholeSets()
    {
        var (db, _) = Build();
        var ids = Library.Load(db, "all").ToDictionary(p => p.Name, p => p.Id);
        using (var c = db.Open())
            c.Exec("UPDATE photos SET size=300 WHERE name IN ('pic.png', 'IMG_20240102_090000.jpg')");
        // Set 1: three copies of 300 bytes, where pic.png has the shortest path; set 2: 100 against 400 bytes.
        var map = new Dictionary<long, int>
        {
            [ids["IMG_20230704_101530.jpg"]] = 1, [ids["pic.png"]] = 1, [ids["IMG_20240102_090000.jpg"]] = 1,
            [ids["Screenshot_20240101_080000.png"]] = 2, [ids["DSC0001.nef"]] = 2,
        };
        // LoadSets loads only the mapped ids, each carrying its set number as GroupNo.
        var items = Library.LoadSets(db, map);

        // The extras are every copy except each set's keeper: two 300-byte copies in set 1 and the
        // 100-byte screenshot in set 2.
        Assert.Equal(["IMG_20230704_101530.jpg", "IMG_20240102_090000.jpg", "Screenshot_20240101_080000.png"],
                     Names(Library.Extras(items)).Order(StringComparer.Ordinal));
        // 300 + 300 + 100 = 700 bytes can be freed.
        Assert.Equal(700, Library.Freeable(items));
        Assert.Equal(["H Rinkinys 1 3 vnt.", "pic.png IMG_20230704_101530.jpg IMG_20240102_090000.jpg",
                      "H Rinkinys 2 2 vnt.", "DSC0001.nef Screenshot_20240101_080000.png"], Show(Library.Sets(items, 9)));

        // Every member of set 2 is selected but only pic.png in set 1, so just one set counts as
        // wholly selected.
        foreach (var p in items) p.IsSelected = p.GroupNo == 2 || p.Name == "pic.png";
        Assert.Equal(1, Library.WholeSets(items));
    }
}
