/*
 * Loads stored thumbnails for visible tiles and, on background threads, generates missing
 * thumbnails and reads photo metadata into the database. Request puts an item on a bounded display
 * list, and loader threads take the newest item first. Each loader either decodes the stored JPEG
 * and posts it to the UI dispatcher, or passes a not-yet-generated item to the urgent list.
 * Generator threads always serve the urgent list before the backlog. A single feeder thread fills
 * the backlog in batches from rows whose meta_state or thumb_state is 0, then waits on _pending
 * until the whole batch has been processed before it counts what is left and reports progress. In
 * the state columns, 1 means done and 2 means failed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace PhotoManage;

/// <summary>
/// Background indexing service.
///
/// A tile shows its stored thumbnail as soon as it is requested. When nothing is stored yet, the
/// item is queued for generation and posted to the tile once done.
///
/// Request() pushes onto a bounded list that holds only recent requests, and the loaders always
/// take the newest item first. Whatever scrolled away is simply dropped. Generators run at
/// below-normal priority so the UI keeps the CPU while the library is being indexed.
/// </summary>
public sealed class Indexer
{
    /// <summary>
    /// Edge length requested from Shell.Thumbnail, and so the size of stored thumbnails.
    /// </summary>
    public const int ThumbPx = 256;
    const int Generators = 4;
    const int Loaders = 2;
    /// <summary>
    /// Caps both _display and _urgent. On the 601st entry the oldest item is dropped and its
    /// Requested flag is cleared.
    /// </summary>
    const int MaxDisplayQueue = 600;

    readonly Db _db;
    readonly System.Windows.Threading.Dispatcher _ui;

    /// <summary>
    /// Guarded by _dl. Request appends to the end and loaders take from the end, so the most
    /// recently requested tile is served first.
    /// </summary>
    readonly LinkedList<PhotoItem> _display = new();
    readonly object _dl = new();

    /// <summary>
    /// _urgent and _backlog are both guarded by _gl, which is also the monitor that generators wait
    /// on and that the feeder waits on until _pending reaches zero.
    /// </summary>
    readonly LinkedList<PhotoItem> _urgent = new();
    readonly Queue<Job> _backlog = new();
    readonly object _gl = new();
    readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Number of jobs from the feeder's current batch that have not yet finished.
    /// </summary>
    int _pending;

    public event Action<string>? Progress;   // empty = indexing finished
    /// <summary>
    /// Raised on the UI thread when a metadata pass ends, and every 20 seconds or so while it runs.
    /// </summary>
    public event Action? MetaPassDone;
    /// <summary>A tile has just received its thumbnail — fires on the UI thread.</summary>
    public event Action<PhotoItem>? ThumbSet;

    public Indexer(Db db, System.Windows.Threading.Dispatcher ui)
    {
        _db = db;
        _ui = ui;

        // All threads are background threads that loop forever, so they end only with the process.
        for (int i = 0; i < Loaders; i++)
            new Thread(LoaderLoop) { IsBackground = true, Name = "thumb-load" }.Start();
        for (int i = 0; i < Generators; i++)
            new Thread(GeneratorLoop) { IsBackground = true, Name = "thumb-gen", Priority = ThreadPriority.BelowNormal }.Start();
        new Thread(FeederLoop) { IsBackground = true, Name = "index-feed" }.Start();
    }

    /// <summary>Queue more enrichment work after rows are inserted.</summary>
    public void Wake() => _wake.Set();

    // ============================ foreground path ============================

    public void Request(PhotoItem it)
    {
        // Cleared again on eviction or on a load error, so the tile can request the item once
        // more.
        it.Requested = true;
        lock (_dl)
        {
            _display.AddLast(it);
            if (_display.Count > MaxDisplayQueue)
            {
                _display.First!.Value.Requested = false;   // let it be asked for again if it scrolls back
                _display.RemoveFirst();
            }
            // One item was added, so waking a single loader is enough.
            Monitor.Pulse(_dl);
        }
    }

    void LoaderLoop()
    {
        using SqliteConnection c = _db.Open();
        // Each loader opens its own connection and prepares this command once, then rebinds @p0
        // for each item. The subquery yields null when no thumbs row exists.
        using var cmd = c.Cmd("SELECT p.thumb_state, (SELECT jpeg FROM thumbs t WHERE t.id=p.id) FROM photos p WHERE p.id=@p0", 0L);
        while (true)
        {
            PhotoItem it;
            lock (_dl)
            {
                while (_display.Count == 0) Monitor.Wait(_dl);
                it = _display.Last!.Value;
                _display.RemoveLast();
            }
            try
            {
                cmd.Parameters[0].Value = it.Id;
                int state = -1;
                byte[]? blob = null;
                using (var r = cmd.ExecuteReader())
                {
                    // A missing photos row leaves state at -1 and blob null, which ends in the
                    // ThumbFailed branch.
                    if (r.Read()) { state = r.GetInt32(0); if (!r.IsDBNull(1)) blob = (byte[])r[1]; }
                }

                // A stored JPEG is shown whatever thumb_state says.
                if (blob != null) Post(it, Decode(blob));
                else if (state == 0)
                {
                    // State 0 means not yet generated. Any other state without a blob (failed, or
                    // a missing row) marks the tile as failed.
                    lock (_gl)
                    {
                        _urgent.AddLast(it);
                        if (_urgent.Count > MaxDisplayQueue)
                        {
                            _urgent.First!.Value.Requested = false;
                            _urgent.RemoveFirst();
                        }
                        Monitor.Pulse(_gl);
                    }
                }
                else it.ThumbFailed = true;
            }
            catch (Exception ex) { Db.Log("thumb load failed: " + ex.Message); it.Requested = false; }
        }
    }

    // ============================ generation ============================

    void GeneratorLoop()
    {
        while (true)
        {
            Job job;
            bool fromFeeder;
            lock (_gl)
            {
                while (true)
                {
                    // Urgent items are checked first on every pass, so tiles the user is looking
                    // at come before the feeder's FIFO backlog.
                    if (_urgent.Count > 0)
                    {
                        PhotoItem it = _urgent.Last!.Value;
                        _urgent.RemoveLast();
                        // Urgent jobs generate only the thumbnail and carry the item, so the
                        // result is posted to its tile.
                        job = new Job(it.Id, it.Path, it.Kind, false, true, it);
                        fromFeeder = false;
                        break;
                    }
                    if (_backlog.Count > 0) { job = _backlog.Dequeue(); fromFeeder = true; break; }
                    Monitor.Wait(_gl);
                }
            }

            // Any exception turns the job into failed states through Fail.
            try { Process(job); }
            catch (Exception ex) { Db.Log("index failed for " + job.Path + ": " + ex.Message); Fail(job); }

            // Only feeder jobs count toward _pending. Reaching zero wakes the feeder; the other
            // generators re-check their queues and wait again.
            if (fromFeeder)
                lock (_gl) { if (--_pending == 0) Monitor.PulseAll(_gl); }
        }
    }

    void Fail(Job job)
    {
        _db.Write(c =>
        {
            // The "=0" guards keep a column that Process already set to 1 from being overwritten;
            // for example, when metadata succeeded and the thumbnail step then threw.
            if (job.Meta) c.Exec("UPDATE photos SET meta_state=2 WHERE id=@p0 AND meta_state=0", job.Id);
            if (job.Thumb) c.Exec("UPDATE photos SET thumb_state=2 WHERE id=@p0 AND thumb_state=0", job.Id);
        });
        if (job.Item != null) job.Item.ThumbFailed = true;
    }

    void Process(Job job)
    {
        using Shell.Item? shell = Shell.Open(job.Path);
        // A path the shell cannot open fails both parts of the job.
        if (shell == null) { Fail(job); return; }

        if (job.Meta)
        {
            Shell.Meta m = Shell.ReadMeta(shell, job.Kind == 1);
            _db.Write(c =>
            {
                // Date columns are written only when a taken date was found; otherwise any
                // existing date stays.
                if (m.Taken is { } d)
                    c.Exec("UPDATE photos SET meta_state=1, width=@p0, height=@p1, camera=@p2, taken=@p3, taken_src=1, ym=@p4 WHERE id=@p5",
                           m.Width, m.Height, m.Camera, d.ToSec(), d.Ym(), job.Id);
                else
                    c.Exec("UPDATE photos SET meta_state=1, width=@p0, height=@p1, camera=@p2 WHERE id=@p3",
                           m.Width, m.Height, m.Camera, job.Id);
            });
        }

        if (job.Thumb)
        {
            BitmapSource? full = Shell.Thumbnail(shell, ThumbPx);
            if (full == null)
            {
                // Unlike Fail, this sets state 2 unconditionally.
                _db.Write(c => c.Exec("UPDATE photos SET thumb_state=2 WHERE id=@p0", job.Id));
                if (job.Item != null) job.Item.ThumbFailed = true;
                return;
            }

            byte[] jpg = EncodeJpeg(full);
            long hash = DHash(full);
            byte[]? fp = Fingerprint(full);
            // Width over height, for example 256×192 gives 1.333. A zero height falls back to 1.
            double aspect = full.PixelHeight > 0 ? (double)full.PixelWidth / full.PixelHeight : 1;

            _db.Write(c =>
            {
                // REPLACE lets a retried item overwrite an earlier thumbs row.
                c.Exec("INSERT OR REPLACE INTO thumbs(id,jpeg) VALUES(@p0,@p1)", job.Id, jpg);
                // fp is null when the bitmap is smaller than 16×16, and then null is stored.
                c.Exec("UPDATE photos SET thumb_state=1, dhash=@p0, aspect=@p1, fp=@p2 WHERE id=@p3",
                       hash, aspect, fp, job.Id);
            });

            // Posts the same JPEG bytes just stored, so the tile matches what later loads will
            // read.
            if (job.Item != null) Post(job.Item, Decode(jpg));
        }
    }

    // ============================ feeder ============================
    // Sweeps the DB for anything a previous run left undone, metadata first — those reads are
    // cheap and what makes sort and date correct.

    void FeederLoop()
    {
        using SqliteConnection c = _db.Open();
        // busy means work was done since the last idle report. metaPhase means the last fetch
        // found metadata work. metaDone is set after a retry has reset rows, so MetaPassDone fires
        // again when that work ends.
        bool busy = false, metaPhase = false, metaDone = false;
        int retries = 0;
        // retryAt starting now means the first cloud retry waits for at least 60 seconds.
        DateTime lastMeta = DateTime.UtcNow, retryAt = DateTime.UtcNow;

        while (true)
        {
            List<Job> batch;
            try
            {
                // Metadata batches of 400 always come first. Thumbnail batches of 120 are fetched
                // only when no meta_state=0 row is left.
                batch = Fetch(c, "meta_state=0", 400, meta: true);
                if (batch.Count > 0) metaPhase = true;
                else
                {
                    // Fires once, on the first fetch that finds no metadata work.
                    if (metaPhase) { metaPhase = false; _ui.BeginInvoke(() => MetaPassDone?.Invoke()); }
                    batch = Fetch(c, "thumb_state=0", 120, meta: false);
                }
            }
            catch (Exception ex) { Db.Log("feeder failed: " + ex.Message); Thread.Sleep(2000); continue; }

            if (batch.Count == 0)
            {
                // The first idle pass after work clears the progress text.
                if (busy)
                {
                    busy = false;
                    Report("");
                    if (metaDone) { metaDone = false; _ui.BeginInvoke(() => MetaPassDone?.Invoke()); }
                }
                // The retry counter is never reset, so at most 4 retries happen in the thread's
                // lifetime, at least 60 seconds apart.
                if (retries < 4 && (DateTime.UtcNow - retryAt).TotalSeconds > 60)
                {
                    // Cloud files that failed are retried a bounded number of times, so a
                    // genuinely unreadable file can't spin.
                    retryAt = DateTime.UtcNow; retries++;
                    int n = 0;
                    // Waiting on WriteAsync makes n hold the value Exec returned before it is
                    // tested.
                    _db.WriteAsync(w => n = w.Exec(
                        "UPDATE photos SET thumb_state=0 WHERE thumb_state=2 AND cloud=1")).Wait();
                    // Rows were reset, so the loop fetches them at once instead of sleeping.
                    if (n > 0) { metaDone = true; continue; }
                }
                // Sleeps up to 15 seconds, or until Wake sets the event.
                _wake.WaitOne(15000);
                continue;
            }

            busy = true;
            lock (_gl)
            {
                foreach (Job j in batch) _backlog.Enqueue(j);
                // Set under the same lock the generators decrement it under, so no completion is
                // missed.
                _pending = batch.Count;
                Monitor.PulseAll(_gl);
                while (_pending > 0) Monitor.Wait(_gl);
            }
            // Flush so rows finish before we count what's left.
            _db.Flush();

            try
            {
                // The first message is shown while dates remain, the second when only thumbnails
                // remain, and empty text when neither does. Errors here only skip the update.
                using var cnt = c.Cmd("SELECT (SELECT count(*) FROM photos WHERE meta_state=0), (SELECT count(*) FROM photos WHERE thumb_state=0)");
                using var r = cnt.ExecuteReader(); r.Read();
                long md = r.GetInt64(0), th = r.GetInt64(1);
                Report(md > 0 ? L.F("Skaitomos nuotraukų datos: liko {0:N0} · miniatiūros: liko {1:N0}", md, th)
                   : (th > 0 ? L.F("Kuriamos miniatiūros: liko {0:N0}", th) : ""));
            }
            catch { }

            if (metaPhase && (DateTime.UtcNow - lastMeta).TotalSeconds > 20)
            {
                // While dates are still being read, let the grid re-sort at most every 20 seconds.
                lastMeta = DateTime.UtcNow;
                _ui.BeginInvoke(() => MetaPassDone?.Invoke());
            }
        }
    }

    /// <summary>
    /// The where clause and limit are spliced into the SQL text. Each job does one kind of work:
    /// metadata when meta is true, otherwise the thumbnail. Item is null, so the results are not
    /// posted to tiles.
    /// </summary>
    static List<Job> Fetch(SqliteConnection c, string where, int limit, bool meta)
    {
        var list = new List<Job>();
        using var cmd = c.Cmd($"SELECT id,path,kind FROM photos WHERE {where} LIMIT {limit}");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Job(r.GetInt64(0), r.GetString(1), r.GetInt32(2), meta, !meta, null));
        return list;
    }

    void Report(string? s) => _ui.BeginInvoke(() => Progress?.Invoke(s));

    /// <summary>
    /// Background priority keeps these posts behind input and rendering work on the dispatcher.
    /// </summary>
    void Post(PhotoItem it, System.Windows.Media.ImageSource bmp) =>
        _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            it.SetThumb(bmp);
            ThumbSet?.Invoke(it);
        });

    public static System.Windows.Media.ImageSource Decode(byte[] jpg)
    {
        var bi = new BitmapImage();
        bi.BeginInit();
        // OnLoad reads the whole stream during EndInit, and Freeze lets a bitmap made on a worker
        // thread be used on the UI thread.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.StreamSource = new MemoryStream(jpg);
        bi.EndInit(); bi.Freeze();
        return bi;
    }

    // Thumbnails are stored as 24bpp JPEG.
    static byte[] EncodeJpeg(BitmapSource src)
    {
        var conv = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgr24, null, 0);
        var enc = new JpegBitmapEncoder { QualityLevel = 82 };
        enc.Frames.Add(BitmapFrame.Create(conv));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    // ============================ perceptual hash ============================
    // Reading the bitmap back converts pixel format for us — never assume what the shell hands us.

    /// <summary>Greyscale averages over a gw×gh grid, or null if the source is too small.</summary>
    static double[]? Grid(BitmapSource src, int gw, int gh)
    {
        // Bgr32 packs each pixel into one int, with blue in the low byte.
        var conv = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgr32, null, 0);
        int w = conv.PixelWidth, h = conv.PixelHeight;
        // Each grid cell needs at least one pixel.
        if (w < gw || h < gh) return null;

        var px = new int[w * h];
        conv.CopyPixels(px, w * 4, 0);

        var grey = new double[gw * gh];
        for (int y = 0; y < gh; y++)
        {
            // Cell edges come from integer division; for example, h=192 and gh=8 give rows 0–23,
            // 24–47, and so on.
            int y0 = y * h / gh, y1 = Math.Max(y0 + 1, (y + 1) * h / gh);
            for (int x = 0; x < gw; x++)
            {
                int x0 = x * w / gw, x1 = Math.Max(x0 + 1, (x + 1) * w / gw);
                long sum = 0;
                for (int yy = y0; yy < y1; yy++)
                {
                    int row = yy * w;
                    for (int xx = x0; xx < x1; xx++)
                    {
                        int p = px[row + xx];
                        int b = p & 0xFF, g = (p >> 8) & 0xFF, r = (p >> 16) & 0xFF;
                        // Luma weights scaled by 1000, so a cell's average runs from 0 to 255000.
                        sum += r * 299L + g * 587L + b * 114L;
                    }
                }
                grey[y * gw + x] = (double)sum / ((y1 - y0) * (x1 - x0));
            }
        }
        return grey;
    }

    public const int FpSide = 16;

    public static long DHash(BitmapSource src)
    {
        // A grid 9 wide and 8 high gives 8 neighbour comparisons per row, which makes 64 bits.
        var g = Grid(src, 9, 8);
        // A source that is too small yields hash 0, which is stored like any other hash.
        if (g == null) return 0;
        ulong h = 0;
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
            { h <<= 1; if (g[y * 9 + x] > g[y * 9 + x + 1]) h |= 1; }
        // The cast keeps the bit pattern, so a hash whose top bit is set becomes negative.
        return (long)h;
    }

    /// <summary>16×16 greyscale fingerprint for structural similarity.</summary>
    public static byte[]? Fingerprint(BitmapSource src)
    {
        var g = Grid(src, FpSide, FpSide);
        if (g == null) return null;
        var fp = new byte[g.Length];
        // Dividing by 1000 maps the average back to 0–255. For example, 127500 gives 127.5, which
        // Math.Round makes 128.
        for (int i = 0; i < g.Length; i++) fp[i] = (byte)Math.Clamp(Math.Round(g[i] / 1000.0), 0, 255);
        return fp;
    }


    /// <summary>
    /// Meta and Thumb select which halves of Process run. Item is set only for urgent jobs.
    /// </summary>
    record Job(long Id, string Path, int Kind, bool Meta, bool Thumb, PhotoItem? Item);
}
