/*
 * Keeps the library in a SQLite file under a data folder taken from PHOTOMANAGE_DATA, or else from
 * the local application data folder. The constructor turns on WAL, creates the schema, applies
 * upgrades and starts one background writer thread. All writes go through a queue that this thread
 * drains in batches of up to 2000, each batch in one transaction, while reads open their own
 * short-lived connections through Open. WriteAsync and Flush let callers wait until their queued
 * work has run, and SqlExt binds positional @p0, @p1 parameters for the queries here.
 */
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Data.Sqlite;

namespace PhotoManage;

// Single-writer SQLite on WAL. One writer thread drains a queue in transactions; readers open their own connections.
public sealed class Db
{
    public static readonly string Dir;
    static Db()
    {
        var portable = Environment.GetEnvironmentVariable("PHOTOMANAGE_DATA");
        // An empty variable counts as unset.
        Dir = !string.IsNullOrEmpty(portable) ? portable : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoManage");
    }

    private readonly string _cs;
    /// <summary>
    /// Queued writes. Done is null for fire-and-forget calls and set for calls that are awaited.
    /// </summary>
    private readonly BlockingCollection<(Action<SqliteConnection> Work, TaskCompletionSource? Done)> _q = new();

    public Db()
    {
        Directory.CreateDirectory(Dir);
        _cs = new SqliteConnectionStringBuilder { DataSource = Path.Combine(Dir, "library.db") }.ToString();
        using var c = Open();
        // WAL lets reader connections proceed while the writer thread holds a transaction open.
        c.Exec("PRAGMA journal_mode=WAL");
        c.Exec(Schema);
        // Upgrades: add the fp column if missing; re-queue failed thumbnails (2) of online-only files.
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var q = c.Cmd("SELECT name FROM pragma_table_info('photos')")) using (var r = q.ExecuteReader())
            while (r.Read()) cols.Add(r.GetString(0));
        // Older files lack fp, so the ALTER runs once and later starts find the column in the
        // list.
        if (!cols.Contains("fp")) c.Exec("ALTER TABLE photos ADD COLUMN fp BLOB");
        c.Exec("UPDATE photos SET thumb_state=0 WHERE thumb_state=2 AND cloud=1");
        // The writer starts only after schema and upgrades finish, so queued work sees the current
        // tables. As a background thread, it does not keep the process alive.
        new Thread(WriterLoop) { IsBackground = true, Name = "db-writer" }.Start();
    }

    // Reader/short-lived connection; caller owns it. Pragmas per connection.
    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(_cs);
        conn.Open();
        conn.Exec("PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=10000");
        return conn;
    }

    // Fire-and-forget write (queued, batched, atomic per batch).
    public void Write(Action<SqliteConnection> work) => _q.Add((work, null));
    public Task WriteAsync(Action<SqliteConnection> work)
    {
        // Continuations run asynchronously, so awaiting code does not run on the writer thread.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _q.Add((work, tcs));
        return tcs.Task;
    }
    /// <summary>
    /// Queues a no-op and blocks until it completes. Because the queue is first-in first-out, all
    /// work queued earlier has run by then.
    /// </summary>
    public void Flush() => WriteAsync(_ => { }).Wait();

    private void WriterLoop()
    {
        using var conn = Open();
        var batch = new List<(Action<SqliteConnection> Work, TaskCompletionSource? Done)>();
        // Blocks until work arrives, then also takes up to 1999 more items that are already
        // waiting.
        foreach (var item in _q.GetConsumingEnumerable())
        {
            batch.Clear();
            batch.Add(item);
            while (batch.Count < 2000 && _q.TryTake(out var next)) batch.Add(next);
            try
            {
                conn.Exec("BEGIN");
                foreach (var (work, _) in batch)
                {
                    // A failing item is logged and skipped, and the rest of the batch still
                    // commits.
                    try { work(conn); }
                    catch (Exception ex) { Log("write failed: " + ex); }
                }
                conn.Exec("COMMIT");
            }
            catch (Exception ex)
            {
                Log("commit failed: " + ex);
                // If BEGIN or COMMIT throws, the batch is rolled back, and any rollback error is
                // ignored.
                try { conn.Exec("ROLLBACK"); } catch { }
            }
            // Waiters are released after commit and after rollback alike, so a completed task does
            // not show that the write persisted.
            foreach (var (_, done) in batch) done?.TrySetResult();
        }
    }

    public string? GetSetting(string key, string? def = null)
    {
        using var conn = Open();
        using var q = conn.Cmd("SELECT value FROM settings WHERE key=@p0", key);
        // A missing row and a NULL value both return def.
        return q.ExecuteScalar() as string ?? def;
    }
    /// <summary>
    /// Upserts through the queue and returns before the value is stored, so an immediate GetSetting
    /// may read the old value until Flush.
    /// </summary>
    public void SetSetting(string key, string value) => Write(c => c.Exec(
        "INSERT INTO settings(key,value) VALUES(@p0,@p1) ON CONFLICT(key) DO UPDATE SET value=excluded.value", key, value));

    public List<string> Roots()
    {
        var list = new List<string>();
        using var conn = Open();
        using var q = conn.Cmd("SELECT path FROM roots ORDER BY path");
        using var r = q.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    private static readonly object LogLock = new();
    public static void Log(string msg)
    {
        // Logging errors are swallowed. The lock keeps lines from concurrent threads in this
        // process from interleaving.
        try { lock (LogLock) File.AppendAllText(Path.Combine(Dir, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}"); } catch { }
    }

    // ---- schema ----
    const string Schema = """

CREATE TABLE IF NOT EXISTS roots(id INTEGER PRIMARY KEY, path TEXT NOT NULL UNIQUE COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS photos(
  id INTEGER PRIMARY KEY,
  path TEXT NOT NULL UNIQUE COLLATE NOCASE,
  folder TEXT NOT NULL COLLATE NOCASE,
  name TEXT NOT NULL COLLATE NOCASE,
  ext TEXT NOT NULL,
  size INTEGER NOT NULL,
  mtime INTEGER NOT NULL,
  taken INTEGER NOT NULL,          -- local seconds since 1970
  taken_src INTEGER NOT NULL,      -- 1 photo metadata, 2 file name, 3 file modified time
  ym INTEGER NOT NULL,             -- yyyymm of taken
  kind INTEGER NOT NULL,           -- 0 photo, 1 video
  cloud INTEGER NOT NULL,          -- 1 online-only (OneDrive placeholder)
  width INTEGER, height INTEGER, camera TEXT,
  meta_state INTEGER NOT NULL DEFAULT 0,   -- 0 to do, 1 done, 2 failed
  thumb_state INTEGER NOT NULL DEFAULT 0,
  dhash INTEGER, aspect REAL, chash TEXT);
CREATE INDEX IF NOT EXISTS ix_photos_folder ON photos(folder);
CREATE INDEX IF NOT EXISTS ix_photos_ym ON photos(ym);
CREATE INDEX IF NOT EXISTS ix_photos_size ON photos(size);
CREATE INDEX IF NOT EXISTS ix_photos_meta ON photos(meta_state) WHERE meta_state=0;
CREATE INDEX IF NOT EXISTS ix_photos_thumb ON photos(thumb_state) WHERE thumb_state=0;
CREATE TABLE IF NOT EXISTS thumbs(id INTEGER PRIMARY KEY, jpeg BLOB NOT NULL);
CREATE TABLE IF NOT EXISTS embeddings(id INTEGER PRIMARY KEY, vec BLOB NOT NULL);   -- content-search vectors, 512 half floats
CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT);
""";
}

public static class SqlExt
{
    public static SqliteCommand Cmd(this SqliteConnection c, string sql, params object?[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // Arguments bind to @p0, @p1 and so on by position, and null becomes DBNull so it binds as
        // SQL NULL.
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        return cmd;
    }
    /// <summary>
    /// Returns the number of rows affected and disposes the command.
    /// </summary>
    public static int Exec(this SqliteConnection c, string sql, params object?[] args) { using var cmd = c.Cmd(sql, args); return cmd.ExecuteNonQuery(); }
}
