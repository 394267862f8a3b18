using System.IO;
using Microsoft.Data.Sqlite;

namespace PhotoManage;

/// <summary>
/// The library as the main window shows it: the navigation tree and its counts, a node's photos,
/// the name, folder and date filter, the grouping and sorting into rows, the rules of the
/// duplicate sets, and the SQL that a move, a delete and a root's removal run. It holds no
/// control, so the window calls it and the tests run it.
/// </summary>
public static class Library
{
    public enum Group { Month, Day, Year, Folder, None }
    public enum Sort { Newest, Oldest, Name, Largest }

    /// <summary>Keys of the two duplicates views under "TVARKYMAS".</summary>
    public const string Exact = "exact", Similar = "similar";

    // The last segment of folder: rtrim strips every character but the separators from the right.
    const string FolderName = "substr(folder, length(rtrim(folder, replace(replace(folder, '\\', ''), '/', ''))) + 1)";

    /// <summary>The "BIBLIOTEKA" nodes: key, title and the photos they hold.</summary>
    static readonly (string Key, string Title, string Where)[] Categories =
    [
        ("all", "Visos nuotraukos", "1"),
        ("photos", "Nuotraukos", "kind=0"),
        ("videos", "Vaizdo įrašai", "kind=1"),
        ("raw", "RAW nuotraukos", "ext IN " + Util.RawExtSql),
        ("screenshots", "Ekrano kopijos",
            $"(name LIKE 'Screenshot%' OR name LIKE 'Ekrano kopij%' OR {FolderName} LIKE 'Screenshot%' OR {FolderName} LIKE 'Ekrano kopij%')"),
        ("online", "Tik internete", "cloud=1"),
        ("nodate", "Be fotografavimo datos", "taken_src=3"),
    ];

    /// <summary>A root with a separator at its end, so that "C:\PhotosX" does not start with it.</summary>
    static string Prefix(string root) => Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;

    /// <summary>The SQL condition and its values for a node's key (the README lists the keys).</summary>
    public static (string Sql, object?[] Args) Where(string key)
    {
        foreach (var c in Categories)
            if (c.Key == key) return (c.Where, []);
        int i = key.IndexOf(':');
        var arg = key[(i + 1)..];
        return (i < 0 ? "" : key[..i]) switch
        {
            "y" => ("ym/100=@p0", [int.Parse(arg)]),
            "m" => ("ym=@p0", [int.Parse(arg)]),
            "root" => ("substr(path, 1, length(@p0))=@p0 COLLATE NOCASE", [Prefix(arg)]),
            "dir" => ("folder=@p0", [arg]),
            "cam" => ("camera=@p0", [arg]),
            _ => ("0", []),
        };
    }

    /// <summary>The navigation tree with its counts, one header a section.</summary>
    public static List<NavNode> Tree(Db db)
    {
        var roots = db.Roots();
        using var c = db.Open();
        var lib = Header("library", "BIBLIOTEKA");
        using (var q = c.Cmd("SELECT " + string.Join(",", Categories.Select(x => $"count(CASE WHEN {x.Where} THEN 1 END)")) + " FROM photos"))
        using (var r = q.ExecuteReader())
        {
            r.Read();
            for (int i = 0; i < Categories.Length; i++)
                lib.Children.Add(new NavNode { Key = Categories[i].Key, Title = L.T(Categories[i].Title), Count = r.GetInt32(i) });
        }
        var tidy = Header("tidy", "TVARKYMAS");
        tidy.Children.Add(new NavNode { Key = Exact, Title = L.T("Tikslūs dublikatai") });
        tidy.Children.Add(new NavNode { Key = Similar, Title = L.T("Panašios nuotraukos") });

        var dates = Header("dates", "PAGAL DATĄ");
        foreach (var (ym, n) in Counts(c, "SELECT ym, count(*) FROM photos GROUP BY ym ORDER BY ym DESC"))
        {
            int y = int.Parse(ym) / 100;
            if (dates.Children.LastOrDefault() is not { } year || year.Key != $"y:{y}")
                dates.Children.Add(year = new NavNode { Key = $"y:{y}", Title = Util.YearTitle(y) });
            year.Count += n;
            year.Children.Add(new NavNode { Key = $"m:{ym}", Title = Util.MonthName(int.Parse(ym) % 100), Count = n });
        }

        var folders = Header("folders", "APLANKAI");
        var byFolder = Counts(c, "SELECT folder, count(*) FROM photos GROUP BY folder ORDER BY folder");
        foreach (var root in roots)
        {
            var node = new NavNode { Key = "root:" + root, Title = root, IsRoot = true, FolderPath = root };
            foreach (var (folder, n) in byFolder.Where(f => Prefix(f.Name).StartsWith(Prefix(root), StringComparison.OrdinalIgnoreCase)))
            {
                node.Count += n;
                if (!string.Equals(Prefix(folder), Prefix(root), StringComparison.OrdinalIgnoreCase))
                    node.Children.Add(new NavNode { Key = "dir:" + folder, Title = Path.GetRelativePath(root, folder), FolderPath = folder, Count = n });
            }
            folders.Children.Add(node);
        }

        var cameras = Header("cameras", "FOTOAPARATAI");
        foreach (var (cam, n) in Counts(c, "SELECT camera, count(*) FROM photos WHERE camera IS NOT NULL GROUP BY camera ORDER BY camera"))
            cameras.Children.Add(new NavNode { Key = "cam:" + cam, Title = cam, Count = n });

        return new[] { lib, tidy, dates, folders, cameras }.Where(h => h.Children.Count > 0).ToList();
    }

    static NavNode Header(string key, string title) => new() { Key = "h:" + key, Title = L.T(title), IsHeader = true, IsExpanded = true };

    static List<(string Name, int Count)> Counts(SqliteConnection c, string sql)
    {
        var list = new List<(string, int)>();
        using var q = c.Cmd(sql);
        using var r = q.ExecuteReader();
        while (r.Read()) list.Add((Convert.ToString(r.GetValue(0))!, r.GetInt32(1)));
        return list;
    }

    /// <summary>The photos of the node with this key, in no particular order.</summary>
    public static List<PhotoItem> Load(Db db, string key)
    {
        var (where, args) = Where(key);
        var list = new List<PhotoItem>();
        using var c = db.Open();
        using var q = c.Cmd("SELECT id,path,size,taken,taken_src,kind,cloud,width,height FROM photos WHERE " + where, args);
        using var r = q.ExecuteReader();
        while (r.Read())
            list.Add(new PhotoItem
            {
                Id = r.GetInt64(0), Path = r.GetString(1), Size = r.GetInt64(2), Taken = r.GetInt64(3),
                TakenSrc = r.GetInt32(4), Kind = r.GetInt32(5), Cloud = r.GetInt32(6) != 0,
                W = r.IsDBNull(7) ? 0 : r.GetInt32(7), H = r.IsDBNull(8) ? 0 : r.GetInt32(8),
            });
        return list;
    }

    /// <summary>The photos of a duplicates map (id to set number), each with its GroupNo.</summary>
    public static List<PhotoItem> LoadSets(Db db, Dictionary<long, int> map)
    {
        var list = Load(db, "all").Where(p => map.ContainsKey(p.Id)).ToList();
        foreach (var p in list) p.GroupNo = map[p.Id];
        return list;
    }

    public static string? Camera(Db db, long id)
    {
        using var c = db.Open();
        using var q = c.Cmd("SELECT camera FROM photos WHERE id=@p0", id);
        return q.ExecuteScalar() as string;
    }

    /// <summary>The photos whose name, folder or date (day or month, as the headers write it)
    /// holds the text.</summary>
    public static List<PhotoItem> Filter(IEnumerable<PhotoItem> items, string text)
    {
        text = text.Trim();
        bool Has(string s) => s.Contains(text, StringComparison.CurrentCultureIgnoreCase);
        return items.Where(p => Has(p.Name) || Has(p.Folder) || Has(Util.DayTitle(p.Date)) || Has(Util.MonthTitle(p.Date))).ToList();
    }

    /// <summary>The grid's rows: the items sorted, grouped under headers (dates newest first
    /// unless the oldest come first, folders by name), perRow tiles to a row.</summary>
    public static List<object> Rows(IEnumerable<PhotoItem> items, Group group, Sort sort, int perRow)
    {
        var sorted = sort switch
        {
            Sort.Oldest => items.OrderBy(p => p.Taken),
            Sort.Name => items.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
            Sort.Largest => items.OrderByDescending(p => p.Size),
            _ => items.OrderByDescending(p => p.Taken),
        };
        if (group == Group.None) return Layout([(null, sorted.ToList())], perRow);
        if (group == Group.Folder)
            return Layout(sorted.GroupBy(p => p.Folder, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).Select(g => ((string?)g.Key, g.ToList())), perRow);
        var dated = sorted.GroupBy(p => group switch
        {
            Group.Day => p.Date.Date,
            Group.Year => new DateTime(p.Date.Year, 1, 1),
            _ => new DateTime(p.Date.Year, p.Date.Month, 1),
        });
        dated = sort == Sort.Oldest ? dated.OrderBy(g => g.Key) : dated.OrderByDescending(g => g.Key);
        return Layout(dated.Select(g => ((string?)(group switch
        {
            Group.Day => Util.DayTitle(g.Key),
            Group.Year => Util.YearTitle(g.Key.Year),
            _ => Util.MonthTitle(g.Key),
        }), g.ToList())), perRow);
    }

    /// <summary>The rows of a duplicates view: one header a set, the best copy first.</summary>
    public static List<object> Sets(IEnumerable<PhotoItem> items, int perRow) =>
        Layout(items.GroupBy(p => p.GroupNo).OrderBy(g => g.Key)
            .Select(g => ((string?)(L.T("Rinkinys ") + g.Key), Ranked(g).ToList())), perRow);

    /// <summary>A header row (when titled) and photo rows for each group, in order; every item's
    /// Index is its place in that order.</summary>
    public static List<object> Layout(IEnumerable<(string? Title, List<PhotoItem> Items)> groups, int perRow)
    {
        var rows = new List<object>();
        int index = 0;
        foreach (var (title, list) in groups)
        {
            if (title != null) rows.Add(new HeaderRow { Title = title, Sub = L.F("{0:N0} vnt.", list.Count), Items = list });
            foreach (var p in list) p.Index = index++;
            foreach (var chunk in list.Chunk(Math.Max(1, perRow))) rows.Add(new PhotoRow { Items = [.. chunk] });
        }
        return rows;
    }

    // ---- duplicate sets ----

    /// <summary>A set's copies, best first: the largest, then the shortest path.</summary>
    static IEnumerable<PhotoItem> Ranked(IEnumerable<PhotoItem> set) =>
        set.OrderByDescending(p => p.Size).ThenBy(p => p.Path.Length);

    /// <summary>Every copy but the best one of each set.</summary>
    public static List<PhotoItem> Extras(IEnumerable<PhotoItem> items) =>
        items.Where(p => p.GroupNo > 0).GroupBy(p => p.GroupNo).SelectMany(g => Ranked(g).Skip(1)).ToList();

    /// <summary>The bytes that deleting every extra copy frees.</summary>
    public static long Freeable(IEnumerable<PhotoItem> items) => Extras(items).Sum(p => p.Size);

    /// <summary>How many sets have every copy selected.</summary>
    public static int WholeSets(IEnumerable<PhotoItem> items) =>
        items.Where(p => p.GroupNo > 0).GroupBy(p => p.GroupNo).Count(g => g.All(p => p.IsSelected));

    // ---- changes ----

    /// <summary>Adds a root; false when the library has it already.</summary>
    public static bool AddRoot(Db db, string path)
    {
        if (db.Roots().Contains(path, StringComparer.OrdinalIgnoreCase)) return false;
        db.WriteAsync(c => c.Exec("INSERT OR IGNORE INTO roots(path) VALUES(@p0)", path)).Wait();
        return true;
    }

    /// <summary>Moved files: each row and item takes its new path, folder and name.</summary>
    public static void Moved(Db db, IReadOnlyList<(PhotoItem Item, string NewPath)> moved)
    {
        db.WriteAsync(c =>
        {
            foreach (var (it, p) in moved)
                c.Exec("UPDATE OR REPLACE photos SET path=@p0, folder=@p1, name=@p2 WHERE id=@p3",
                       p, Path.GetDirectoryName(p) ?? "", Path.GetFileName(p), it.Id);
        }).Wait();
        foreach (var (it, p) in moved) it.Path = p;
    }

    /// <summary>Drops the photos, thumbs and embeddings rows of these ids.</summary>
    public static void Forget(Db db, IReadOnlyList<long> ids) => db.WriteAsync(c =>
    {
        foreach (var id in ids)
        {
            c.Exec("DELETE FROM photos WHERE id=@p0", id);
            c.Exec("DELETE FROM thumbs WHERE id=@p0", id);
            c.Exec("DELETE FROM embeddings WHERE id=@p0", id);
        }
    }).Wait();

    /// <summary>Removes a root and the rows of the photos under it; the files stay. Returns their
    /// ids.</summary>
    public static List<long> RemoveRoot(Db db, string root)
    {
        var ids = Load(db, "root:" + root).Select(p => p.Id).ToList();
        db.WriteAsync(c => c.Exec("DELETE FROM roots WHERE path=@p0", root)).Wait();
        Forget(db, ids);
        return ids;
    }
}
