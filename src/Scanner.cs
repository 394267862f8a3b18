/*
 * Brings the photos table in line with the media files currently under one root folder. It loads
 * the rows already stored under that root and walks the disk recursively, sorting each file as
 * unchanged, changed, changed only in its cloud flag, or new. Rows whose files were not found are
 * paired with new files of the same lower-cased name, size and mtime and treated as moves; the
 * remaining rows are deleted. Database writes run in a fixed order (deletes, moves, changes, cloud
 * flags, inserts) and end with Flush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace PhotoManage;

public sealed class Scanner
{
    private readonly Db _db;
    public event Action<string>? Status;
    public Scanner(Db db) { _db = db; }

    /// <summary>
    /// Display name for progress messages: the last folder segment of the root, or the whole root
    /// when that segment comes out empty.
    /// </summary>
    private static string Shown(string root)
    {
        var name = Path.GetFileName(root.TrimEnd('\\'));
        return string.IsNullOrEmpty(name) ? root : name;
    }

    // Debesies atributai: offline + RECALL_ON_OPEN (0x40000) + RECALL_ON_DATA_ACCESS (0x400000)
    private const FileAttributes CloudMask = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;

    /// <summary>
    /// Mtime holds Unix seconds taken from the UTC write time; Cloud is true when any CloudMask bit
    /// is set.
    /// </summary>
    private record struct Rec(string Path, long Size, long Mtime, bool Cloud);

    /// <summary>
    /// A file whose attributes cannot be read counts as not in the cloud.
    /// </summary>
    public static bool IsCloud(string path)
    {
        try { return (File.GetAttributes(path) & CloudMask) != 0; }
        catch { return false; }
    }

    public void ScanRoot(string root)
    {
        // An unreachable root returns before any database work, so its rows are not deleted as if
        // their files were gone.
        if (!Directory.Exists(root)) { Status?.Invoke(L.F("Aplankas nepasiekiamas, praleistas: {0}", root)); return; }

        // Esami įrašai šiame aplanke
        var existing = new Dictionary<string, (long id, long size, long mtime, bool cloud)>(StringComparer.OrdinalIgnoreCase);
        // Reads every row and keeps only those under the root. The key ignores case, so a path
        // that differs only in letter case still matches its enumerated file.
        using (var con = _db.Open())
        using (var cmd = con.Cmd("SELECT id,path,size,mtime,cloud FROM photos"))
        using (var rd = cmd.ExecuteReader())
            while (rd.Read())
            {
                var p = rd.GetString(1);
                if (Util.Under(p, root)) existing[p] = (rd.GetInt64(0), rd.GetInt64(2), rd.GetInt64(3), rd.GetInt32(4) != 0);
            }

        // Hidden and system entries are skipped, inaccessible folders are ignored, and recursion
        // stops at depth 40.
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MaxRecursionDepth = 40,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
        };

        var e = new FileSystemEnumerable<Rec>(
            root,
            (ref FileSystemEntry ent) => new Rec(
                ent.ToFullPath(),
                ent.Length,
                ent.LastWriteTimeUtc.ToUnixTimeSeconds(),
                (ent.Attributes & CloudMask) != 0),
            opts);

        // Only files whose extension Util.IsMedia accepts become records.
        e.ShouldIncludePredicate = (ref FileSystemEntry ent) =>
            !ent.IsDirectory && Util.IsMedia(Path.GetExtension(ent.FileName));
        // Folders whose names start with '.' or '$' are not entered.
        e.ShouldRecursePredicate = (ref FileSystemEntry ent) =>
            ent.FileName.Length > 0 && ent.FileName[0] != '.' && ent.FileName[0] != '$';

        var found = 0;
        var newRecs = new List<Rec>();
        var changed = new List<(long id, Rec rec)>();
        var cloudChanged = new List<(long id, bool cloud)>();
        foreach (var rec in e)
        {
            // Progress is reported on every 2000th file.
            if (++found % 2000 == 0) Status?.Invoke(L.F("Skenuojama {0}: failai {1:N0}", Shown(root), found));

            // Removing the match from existing leaves only rows with no file on disk once the loop
            // ends. A size or mtime difference queues a full reindex; a cloud-flag-only difference
            // queues just a flag update.
            if (existing.Remove(rec.Path, out var ex))
            {
                // Jei dydis ir data tie patys – nieko netrinam, tik atnaujinam debesies žymę
                if (ex.size != rec.Size || ex.mtime != rec.Mtime)
                    changed.Add((ex.id, rec));
                else if (ex.cloud != rec.Cloud)
                    cloudChanged.Add((ex.id, rec.Cloud));
            }
            else newRecs.Add(rec);
        }

        // Perkelti failai: jei dingęs failas rastas kitur su tokiu pačiu vardu, dydžiu
        // ir data, sena eilutė perkeliama į naują vietą.
        var moved = new List<(long id, Rec rec)>();
        // Move detection needs both unmatched old rows and new files.
        if (existing.Count > 0 && newRecs.Count > 0)
        {
            // Each key gets a queue, so duplicates pair one to one. For example, two old rows
            // keyed (img.jpg, 100, t) and one matching new file: the first id is taken, and the
            // second row stays in existing and is deleted.
            var gone = new Dictionary<(string name, long size, long mtime), Queue<long>>();
            foreach (var (path, ex) in existing)
            {
                var key = (Path.GetFileName(path).ToLowerInvariant(), ex.size, ex.mtime);
                if (!gone.TryGetValue(key, out var q)) gone[key] = q = new();
                q.Enqueue(ex.id);
            }
            var movedIds = new HashSet<long>();
            // Matched files leave newRecs, so they are not inserted as new rows.
            newRecs.RemoveAll(r =>
            {
                var key = (Path.GetFileName(r.Path).ToLowerInvariant(), r.Size, r.Mtime);
                if (!gone.TryGetValue(key, out var q) || q.Count == 0) return false;
                var id = q.Dequeue();
                movedIds.Add(id);
                moved.Add((id, r));
                return true;
            });
            // Sutapę seni įrašai nebelaikomi dingusiais – jų ID išlieka
            var matchedOld = existing.Where(kv => movedIds.Contains(kv.Value.id)).Select(kv => kv.Key).ToList();
            foreach (var path in matchedOld) existing.Remove(path);
        }

        // Dingę failai trinami kartu su miniatūromis ir vektoriais
        var deleted = existing.Values.Select(v => v.id).ToList();
        // Each deleted id also loses its thumbnail and embedding rows. Each Write call handles
        // 1000 ids.
        foreach (var chunk in deleted.Chunk(1000))
            _db.Write(c =>
            {
                foreach (var id in chunk)
                {
                    c.Exec("DELETE FROM photos WHERE id=@p0", id);
                    c.Exec("DELETE FROM thumbs WHERE id=@p0", id);
                    c.Exec("DELETE FROM embeddings WHERE id=@p0", id);
                }
            });
        // A moved row keeps its id, so its thumbnails, embeddings and indexing states stay
        // attached. Size and mtime are not rewritten because they already matched.
        foreach (var chunk in moved.Chunk(1000))
            _db.Write(c =>
            {
                foreach (var (id, r) in chunk)
                    c.Exec(
                        "UPDATE OR REPLACE photos SET path=@p0, folder=@p1, name=@p2, cloud=@p3 WHERE id=@p4",
                        r.Path, Path.GetDirectoryName(r.Path), Path.GetFileName(r.Path), r.Cloud ? 1 : 0, id);
            });
        // Pasikeitę failai: indeksavimo būsenos nuimamos, kad failas būtų apdorotas iš naujo
        foreach (var chunk in changed.Chunk(1000))
            _db.Write(c =>
            {
                foreach (var (id, r) in chunk)
                {
                    // Resetting the states and hashes makes later stages process the file again.
                    // Its old thumbnail and embedding are removed.
                    c.Exec("UPDATE photos SET size=@p0, mtime=@p1, cloud=@p2, meta_state=0, thumb_state=0, dhash=NULL, chash=NULL WHERE id=@p3",
                        r.Size, r.Mtime, r.Cloud ? 1 : 0, id);
                    c.Exec("DELETE FROM thumbs WHERE id=@p0", id);
                    c.Exec("DELETE FROM embeddings WHERE id=@p0", id);
                }
            });
        foreach (var chunk in cloudChanged.Chunk(1000))
            _db.Write(c =>
            {
                // When a file becomes local (cloud 0) and taken_src is not 1, meta_state is reset
                // to 0 so its metadata is read again. Otherwise the state is kept.
                foreach (var (id, cloud) in chunk)
                    c.Exec("UPDATE photos SET cloud=@p0, meta_state=CASE WHEN @p0=0 AND taken_src<>1 THEN 0 ELSE meta_state END WHERE id=@p1", cloud ? 1 : 0, id);
            });

        foreach (var chunk in newRecs.Chunk(2000))
            _db.Write(c => Insert(c, chunk));
        _db.Flush();
        // The new count excludes files that were recognised as moves.
        Status?.Invoke(L.F("Nuskenuota {0}: failai {1:N0}, nauji {2:N0}, pašalinti {3:N0}", Shown(root), found, newRecs.Count, deleted.Count));
    }

    /// <summary>
    /// One command is built once and its parameter objects are refilled for each record.
    /// </summary>
    private static void Insert(SqliteConnection c, Rec[] recs)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            INSERT OR IGNORE INTO photos(path,folder,name,ext,size,mtime,taken,taken_src,ym,kind,cloud)
            VALUES(@path,@folder,@name,@ext,@size,@mtime,@taken,@src,@ym,@kind,@cloud)
            """;
        var pPath = cmd.Parameters.Add("@path", SqliteType.Text);
        var pFolder = cmd.Parameters.Add("@folder", SqliteType.Text);
        var pName = cmd.Parameters.Add("@name", SqliteType.Text);
        var pExt = cmd.Parameters.Add("@ext", SqliteType.Text);
        var pSize = cmd.Parameters.Add("@size", SqliteType.Integer);
        var pMtime = cmd.Parameters.Add("@mtime", SqliteType.Integer);
        var pTaken = cmd.Parameters.Add("@taken", SqliteType.Integer);
        var pSrc = cmd.Parameters.Add("@src", SqliteType.Integer);
        var pYm = cmd.Parameters.Add("@ym", SqliteType.Integer);
        var pKind = cmd.Parameters.Add("@kind", SqliteType.Integer);
        var pCloud = cmd.Parameters.Add("@cloud", SqliteType.Integer);

        foreach (var r in recs)
        {
            var name = Path.GetFileName(r.Path);
            var ext = Path.GetExtension(name).ToLowerInvariant();
            // The taken date comes from the file name when Util.DateFromName finds one (taken_src
            // 2). Otherwise it comes from mtime as local time (taken_src 3).
            var fromName = Util.DateFromName(name);
            var date = fromName ?? DateTimeOffset.FromUnixTimeSeconds(r.Mtime).LocalDateTime;

            pPath.Value = r.Path;
            pFolder.Value = Path.GetDirectoryName(r.Path) ?? "";
            pName.Value = name;
            pExt.Value = ext;
            pSize.Value = r.Size;
            pMtime.Value = r.Mtime;
            pTaken.Value = Util.ToSec(date);
            pSrc.Value = fromName != null ? 2 : 3;
            pYm.Value = Util.Ym(date);
            pKind.Value = Util.KindOf(ext);
            pCloud.Value = r.Cloud ? 1 : 0;
            // Because of OR IGNORE, a record that conflicts with an existing row is skipped rather
            // than raising an error.
            cmd.ExecuteNonQuery();
        }
    }
}
