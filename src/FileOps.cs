using System.IO;

namespace PhotoManage;

public static class FileOps
{
    public record Result(List<(PhotoItem Item, string NewPath)> Moved, List<string> Errors);

    public enum Structure { Flat, Year, YearMonth, YearMonthDay }

    /// <summary>
    /// Example: 2023-07-04 under YearMonthDay becomes 2023\2023-07\2023-07-04. Flat gives "", so
    /// the item goes directly in dest.
    /// </summary>
    public static string SubFolder(DateTime d, Structure s) => s switch
    {
        Structure.Year => d.ToString("yyyy"),
        Structure.YearMonth => Path.Combine(d.ToString("yyyy"), d.ToString("yyyy-MM")),
        Structure.YearMonthDay => Path.Combine(d.ToString("yyyy"), d.ToString("yyyy-MM"), d.ToString("yyyy-MM-dd")),
        _ => "",
    };

    /// <summary>The OneDrive folder (up to the first path segment starting with "OneDrive")
    /// containing the given path, or null.</summary>
    public static string? SyncRoot(string path)
    {
        // Only backslash separators are split. Example: C:\Users\x\OneDrive - Home\Pics\a.jpg
        // gives C:\Users\x\OneDrive - Home.
        var seg = path.Split('\\');
        for (int i = 0; i < seg.Length; i++)
            if (seg[i].StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase))
                return string.Join('\\', seg.Take(i + 1));
        return null;
    }

    /// <summary>Whether moving this item will pull it down from the cloud: true for a cloud item
    /// unless the destination lies under the same sync root. It errs toward "yes" when the sync
    /// root cannot be determined.</summary>
    public static bool MoveNeedsDownload(PhotoItem it, string dest) =>
        it.Cloud && (SyncRoot(it.Path) is not { } a || !Util.Under(dest, a));

    /// <summary>Moves items into dest, into dated subfolders as chosen; items already in place are skipped.</summary>
    public static Result Move(IReadOnlyList<PhotoItem> items, string dest, Structure structure,
                              Action<int>? progress)
    {
        var done = new List<(PhotoItem, string)>();
        var errors = new List<string>();
        int n = 0;
        foreach (var it in items)
        {
            // Progress is reported before the item is processed, so the count includes items that
            // are skipped or fail.
            progress?.Invoke(++n);
            try
            {
                string dir = Path.Combine(dest, SubFolder(it.Date, structure));
                // Comparing with trailing slashes removed and case ignored stops an item already
                // in its target folder from being renamed to "name (2)".
                if (string.Equals(dir.TrimEnd('\\'), it.Folder?.TrimEnd('\\'),
                                  StringComparison.OrdinalIgnoreCase))
                    continue;

                Directory.CreateDirectory(dir);
                // Existing names are never overwritten. Example: a.jpg becomes "a (2).jpg", then
                // "a (3).jpg".
                string t = UniqueName(dir, it.Name);
                File.Move(it.Path, t);          // same volume is a rename; cross-volume copies
                done.Add((it, t));
            }
            catch (Exception ex) { errors.Add(it.Name + ": " + ex.Message); }
        }
        return new Result(done, errors);
    }

    static string UniqueName(string dir, string name)
    {
        string t = Path.Combine(dir, name);
        if (!File.Exists(t)) return t;
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        for (int i = 2; ; i++)
        {
            t = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(t)) return t;
        }
    }
}
