using System.Threading;
using Microsoft.Data.Sqlite;

namespace PhotoManage;

// AI indeksavimo ciklas: fonas iš eilės dekoduoja miniatūrą → CLIP → įrašo vektorių į DB.
public sealed class AiService
{
    readonly Db _db;
    readonly object _lock = new();
    readonly AutoResetEvent _wake = new(false);
    Clip? _clip; // null iki Start();
    readonly Dictionary<long, float[]> _vectors = [];
    Thread? _worker;
    volatile bool _stop;

    public event Action<string> Progress;   // pvz. "AI analizė: liko N"
    public event Action StateChanged;       // modelis paleistas / sustabdytas

    public AiService(Db db)
    {
        _db = db;
        using var c = db.Open();
        c.Exec("CREATE TABLE IF NOT EXISTS embeddings(id INTEGER PRIMARY KEY, vec BLOB NOT NULL)");
    }

    public bool IsReady => _clip != null;

    // Paleidžia modelį ir indeksavimo giją.
    // false, jei modelio failai neatsisiųsti arba modelio nepavyko įkelti.
    public bool Start()
    {
        lock (_lock)
        {
            if (_clip != null) return true;
            if (!AiModel.IsInstalled) return false;
            try { _clip = new Clip(AiModel.Dir, "vision.onnx"); }
            catch (Exception ex) { Db.Log("AI engine failed to load: " + ex); return false; }
            _stop = false;
            _worker = new Thread(Loop) { IsBackground = true, Name = "ai-index", Priority = ThreadPriority.Lowest };
            _worker.Start();
        }
        StateChanged?.Invoke();
        return true;
    }

    public void Stop()
    {
        Thread w;
        lock (_lock)
        {
            if (_clip == null) return;
            _stop = true;
            _wake.Set();
            w = _worker;
        }
        // Join waits for the worker to finish its chunk, so the model is never disposed in use.
        w?.Join();
        // Clearing the cache ties it to this model instance; vectors from another start are
        // reread. The cache is cleared under its own lock, the one Search and LoadVectors take.
        lock (_lock) { _clip?.Dispose(); _clip = null; lock (_vectors) _vectors.Clear(); }
        Progress?.Invoke("");
        StateChanged?.Invoke();
    }

    public void Wake() => _wake.Set();

    public (long embedded, long total) Counts()
    {
        using var c = _db.Open();
        using var cmd = c.Cmd("SELECT (SELECT count(*) FROM embeddings e JOIN photos p ON p.id=e.id), (SELECT count(*) FROM photos WHERE thumb_state=1)");
        using var rd = cmd.ExecuteReader(); rd.Read();
        return (rd.GetInt64(0), rd.GetInt64(1));
    }

    void Loop()
    {
        // Tvarkymas: pašalinami vektoriai nuotraukoms, kurių nebėra.
        _db.Write(c => c.Exec("DELETE FROM embeddings WHERE id NOT IN (SELECT id FROM photos)"));
        bool wasIdle = false;
        while (!_stop)
        {
            var batch = new List<(long id, byte[] jpeg)>();
            try
            {
                using var c = _db.Open();
                using var cmd = c.Cmd("""
                    SELECT p.id, t.jpeg FROM photos p JOIN thumbs t ON t.id=p.id
                    WHERE p.thumb_state=1 AND NOT EXISTS (SELECT 1 FROM embeddings e WHERE e.id=p.id) LIMIT 64
                    """);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) batch.Add((rd.GetInt64(0), (byte[])rd[1]));
            }
            catch (Exception ex) { Db.Log("AI feed failed: " + ex.Message); _wake.WaitOne(5000); continue; }

            if (batch.Count == 0)
            {
                // wasIdle is set after any batch; the empty progress text is sent once per
                // transition to idle, not every 30 seconds.
                if (wasIdle) { wasIdle = false; Progress?.Invoke(""); }
                _wake.WaitOne(30000); continue;
            }
            wasIdle = true;
            // Po 16 įrašų – greitas atšaukimas (_stop) nelaukiant viso 64 paketo;
            // bazės skaitymo jungtis išlaisvinta prieš modelio skaičiavimą.
            foreach (var part in batch.Chunk(16))
            {
                if (_stop) return;
                Clip clip;
                // The model is read under the lock for each chunk, so a Stop between chunks ends
                // the loop instead of using a disposed model.
                lock (_lock) clip = _clip;
                if (clip == null) return;
                float[][] vecs;
                try { vecs = clip.EmbedImages(part.Select(x => x.jpeg).ToList()); }
                // A failed chunk is embedded again one image at a time, so only an image that fails
                // on its own is stored as a zero vector.
                catch (Exception ex) { Db.Log("AI embed failed: " + ex.Message); vecs = part.Select(x => { try { return clip.EmbedImages([x.jpeg])[0]; } catch { return null; } }).ToArray(); }
                var rows = part.Select((x, i) => (id: x.id, vec: vecs[i])).ToList();

                _db.Write(c =>
                {
                    foreach (var (id, vec) in rows)
                        c.Exec("INSERT OR REPLACE INTO embeddings(id,vec) VALUES(@p0,@p1)", id, Clip.Pack(vec ?? new float[Clip.Dim]));
                });
            }
            // Counts runs after Flush so the remaining number includes the rows just written.
            _db.Flush();
            var (done, total) = Counts();
            Progress?.Invoke(done < total ? L.F("AI analizė: liko {0:N0}", total - done) : "");
        }
    }

    public List<(long id, float score)> Search(string query, IReadOnlyCollection<long> scope)
    {
        float[] qv;
        // The query is embedded under the lock, so Stop cannot dispose the model during it.
        lock (_lock)
        {
            if (_clip == null) return [];
            qv = _clip.EmbedText(query);
        }
        LoadVectors();
        var sims = new List<(long id, float score)>(scope.Count);
        lock (_vectors)
            foreach (var id in scope)
                if (_vectors.TryGetValue(id, out var v)) sims.Add((id, Clip.Dot(qv, v)));
        if (sims.Count == 0) return sims;
        // Paliekami rezultatai, bent 2 standartiniais nuokrypiais viršijantys vidurkį
        // (ne mažiau kaip 6, ne daugiau kaip 1000).
        double mean = sims.Average(s => s.score);
        double sd = Math.Sqrt(sims.Average(s => (s.score - mean) * (s.score - mean)));
        sims.Sort((a, b) => b.score.CompareTo(a.score));
        // A floor on the deviation keeps the cutoff above the mean when all scores are nearly
        // equal; with mean 0.20 and sd 0 the cut is 0.2002.
        double cut = mean + 2.0 * Math.Max(sd, 1e-4);
        // At least six results (or all, if fewer) are returned even when none clear the cutoff.
        int keep = Math.Max(Math.Min(6, sims.Count), sims.TakeWhile(s => s.score >= cut).Count());
        return sims.Take(Math.Min(keep, 1000)).ToList();
    }

    void LoadVectors()
    {
        var have = new HashSet<long>();
        // Known ids are copied out so the database read runs without holding the vectors lock.
        lock (_vectors) have.UnionWith(_vectors.Keys);
        using var c = _db.Open();
        using var cmd = c.Cmd("SELECT id, vec FROM embeddings");
        using var rd = cmd.ExecuteReader();
        var fresh = new List<(long id, float[] vec)>();
        while (rd.Read())
        {
            long id = rd.GetInt64(0);
            // Rows already cached are not reread; a vector replaced in the database keeps its old
            // cached copy until Stop clears the cache.
            if (!have.Contains(id)) fresh.Add((id, Clip.Unpack((byte[])rd[1])));
        }
        lock (_vectors)
            foreach (var (id, vec) in fresh) _vectors[id] = vec;
    }

    // Ištrintų nuotraukų vektoriai pašalinami iš atminties.
    public void Forget(IEnumerable<long> ids)
    {
        lock (_vectors)
            foreach (var id in ids)
                _vectors.Remove(id);
    }
}
