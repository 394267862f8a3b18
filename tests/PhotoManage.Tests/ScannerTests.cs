/*
 * Runs Scanner.ScanRoot over temp folders and reads the photos table directly to check which files
 * get indexed, where each date comes from and which kind is stored. The Status event is collected
 * into a list so the final message can be compared, including the single message for a root that
 * does not exist.
 */
using System.IO;
using Xunit;

namespace PhotoManage.Tests;

public class ScannerTests
{
    [Fact]
    public void ScanRoot_IndexesMediaWithKindAndDate()
    {
        var db = Setup.EmptyDb();
        var root = Directory.CreateTempSubdirectory("pm-scan").FullName;
        var fileTime = new DateTime(2021, 5, 6, 12, 0, 0);
        Setup.Make(root, "IMG_20230704_101530.jpg", 10);
        // Neither holiday.png nor clip.MP4 carries a stamp in its name, so both take the given
        // modified time; notes.txt is not media.
        Setup.Make(root, "sub/holiday.png", 20, fileTime);
        Setup.Make(root, "clip.MP4", 30, fileTime);
        Setup.Make(root, "notes.txt", 40);
        var status = new List<string>();
        var scanner = new Scanner(db);
        scanner.Status += status.Add;

        scanner.ScanRoot(root);

        var rows = new Dictionary<string, (long Taken, int Src, int Ym, int Kind, string Folder)>();
        using (var c = db.Open())
        using (var q = c.Cmd("SELECT name, taken, taken_src, ym, kind, folder FROM photos"))
        using (var r = q.ExecuteReader())
            while (r.Read()) rows[r.GetString(0)] = (r.GetInt64(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), r.GetString(5));
        // notes.txt is left out, while the upper-case .MP4 extension is still indexed.
        Assert.Equal(["IMG_20230704_101530.jpg", "clip.MP4", "holiday.png"], rows.Keys.Order(StringComparer.Ordinal));
        // A name stamp gives taken_src 2, and ym is year times 100 plus month, 2023 × 100 + 7 =
        // 202307.
        Assert.Equal((new DateTime(2023, 7, 4, 10, 15, 30).ToSec(), 2, 202307, 0, root), rows["IMG_20230704_101530.jpg"]);
        // The modified time gives taken_src 3 and ym 202105, and the folder is the subfolder
        // rather than the root.
        Assert.Equal((fileTime.ToSec(), 3, 202105, 0, Path.Combine(root, "sub")), rows["holiday.png"]);
        Assert.Equal(1, rows["clip.MP4"].Kind);
        // The text is Lithuanian because Setup starts L with "lt"; three media files were found,
        // all new, none removed.
        Assert.Equal($"Nuskenuota {Path.GetFileName(root)}: failai 3, nauji 3, pašalinti 0", status[^1]);
    }

    [Fact]
    public void ScanRoot_SkipsAMissingRootWithItsStatus()
    {
        var db = Setup.EmptyDb();
        var missing = Path.Combine(Path.GetTempPath(), "pm-no-such-folder");
        var status = new List<string>();
        var scanner = new Scanner(db);
        scanner.Status += status.Add;

        scanner.ScanRoot(missing);

        // A missing root produces exactly this one status message and writes no rows.
        Assert.Equal(["Aplankas nepasiekiamas, praleistas: " + missing], status);
        using var c = db.Open();
        using var q = c.Cmd("SELECT count(*) FROM photos");
        Assert.Equal(0L, q.ExecuteScalar());
    }
}
