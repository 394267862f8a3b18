/*
 * Finds groups of photos that are either identical files or the same picture, reading rows from
 * the photos table and returning a map from photo id to a group number that starts at 1. FindExact
 * uses stored file sizes, then content checksums for local files or dhash equality when a size
 * group contains cloud files. It writes newly computed checksums back afterwards. FindSimilar
 * first fills missing fingerprints from stored thumbnails, then merges candidates in a union-find,
 * joining two photos only when Same confirms them.
 */
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;

namespace PhotoManage;

/// <summary>Tikslių ir panašių nuotraukų dublikatų paieška.</summary>
public static class Duplicates
{
    /// <summary>
    /// The caller's filter is appended as raw SQL after WHERE. Null dhash and chash become null,
    /// and a null aspect becomes 0.
    /// </summary>
    static List<Row> Load(Db db, string where)
    {
        var rows = new List<Row>();
        using var c = db.Open();
        using var cmd = c.Cmd("SELECT id,path,size,cloud,dhash,aspect,chash FROM photos WHERE " + where);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new Row(r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetInt32(3) != 0,
                r.IsDBNull(4) ? null : r.GetInt64(4), r.IsDBNull(5) ? 0 : r.GetDouble(5),
                r.IsDBNull(6) ? null : r.GetString(6)));
        return rows;
    }

    record Row(long Id, string Path, long Size, bool Cloud, long? DHash, double Aspect, string? CHash);

    /// <summary>Tikslus dublikatas — baitas į baitą vienodas turinys (taip pat debesies failai).</summary>
    public static Dictionary<long, int> FindExact(Db db, Action<string>? status)
    {
        // Only sizes shared by at least two rows can hold byte-identical files, so unique sizes
        // and zero-byte rows are never read or hashed.
        var list = Load(db, "size>0 AND size IN (SELECT size FROM photos GROUP BY size HAVING count(*)>1)");
        var map = new Dictionary<long, int>();
        int groups = 0, checkedN = 0;
        var newHashes = new List<(long id, string h)>();
        foreach (var grp in list.GroupBy(r => r.Size))
        {
            var by = grp.ToList();
            // Tik vietiniai failai — lyginamas visas turinys (kontrolinė suma).
            if (by.All(r => !r.Cloud))
            {
                for (int i = 0; i < by.Count; i++)
                {
                    // A checksum already stored in the database is reused, so each local file is
                    // read at most once across runs.
                    if (by[i].CHash != null) continue;
                    // Status is reported on every 50th file actually hashed, not on every row.
                    if ((++checkedN) % 50 == 0) status?.Invoke(L.F("Lyginami failai: {0:N0}", checkedN));
                    var hh = ContentHash(by[i].Path);
                    if (hh != null) newHashes.Add((by[i].Id, hh));
                    by[i] = by[i] with { CHash = hh };
                }
                // Files whose hash failed or that turned out to be cloud files have a null CHash
                // and are left out of every group.
                var sub = by.Where(r => r.CHash != null).GroupBy(r => r.CHash);
                foreach (var ss in sub.Where(s => s.Count() > 1)) { groups++; foreach (var r in ss) map[r.Id] = groups; }
            }
            else
            {
                // Su debesies failais — grupuojama pagal vaizdo dhash.
                foreach (var ss in by.Where(r => r.DHash != null).GroupBy(r => r.DHash).Where(s => s.Count() > 1))
                { groups++; foreach (var r in ss) map[r.Id] = groups; }
            }
        }
        // Checksums are saved in one write after all groups are processed, so a failure part way
        // through saves nothing.
        if (newHashes.Count > 0) db.Write(c =>
        {
            foreach (var (id, h) in newHashes) c.Exec("UPDATE photos SET chash=@p0 WHERE id=@p1", h, id);
        });
        return map;
    }

    /// <summary>Visų failų turinio kontrolinė suma (pirmas ir paskutinis 8 MB dideliems).</summary>
    static string? ContentHash(string path)
    {
        try
        {
            if (Scanner.IsCloud(path)) return null;   // debesies failai neskaitomi
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
            using var sha = System.Security.Cryptography.SHA256.Create();
            // With CAP at 8 MiB, a 64 MiB file is still hashed whole, while a 100 MiB file is
            // hashed from its first 8 MiB plus its last 8 MiB.
            const int CAP = 8 << 20;
            if (fs.Length <= CAP * 8L) return Convert.ToHexString(sha.ComputeHash(fs));
            var buf = new byte[CAP];
            int n = fs.ReadAtLeast(buf, buf.Length, false);
            sha.TransformBlock(buf, 0, n, null, 0);
            // Seeking back from the end can overlap the first block only for files under 16 MiB,
            // and those never reach this branch.
            fs.Seek(-buf.Length, SeekOrigin.End);
            n = fs.ReadAtLeast(buf, buf.Length, false);
            sha.TransformFinalBlock(buf, 0, n);
            // The "p" prefix keeps partial hashes apart from full hashes, so a sampled file never
            // equals a fully hashed one.
            return "p" + Convert.ToHexString(sha.Hash!);
        }
        catch { return null; }
    }

    record Sim(long Id, long? DHash, double Aspect, string? CHash, long Size, long Taken, bool Exif, byte[]? Fp);

    /// <summary>Panašios nuotraukos (debesies kopijos dėl kompresijos perkoduojamos — nuorodų nepadeda).
    /// Jungiamos tik panašios TIK JEI patvirtinta palyginus vaizdus (žr. Same).</summary>
    public static Dictionary<long, int> FindSimilar(Db db, Action<string>? status)
    {
        FillFingerprints(db, status);
        // MAX is 12 differing dhash bits, which only limits which pairs reach Same. That check
        // then applies its own stricter tests.
        const int MAX = 12;   // tik greitam atrankos filtrui; galutinai tikrina Same
        var rows = new List<Sim>();
        using (var c = db.Open())
        using (var cmd = c.Cmd("SELECT id,dhash,aspect,chash,size,taken,taken_src,fp FROM photos WHERE kind=0 AND thumb_state=1"))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) rows.Add(new Sim(r.GetInt64(0), r.IsDBNull(1) ? null : r.GetInt64(1),
                r.IsDBNull(2) ? 1 : r.GetDouble(2), r.IsDBNull(3) ? null : r.GetString(3), r.GetInt64(4), r.GetInt64(5), r.GetInt32(6) == 1, r.IsDBNull(7) ? null : (byte[])r[7]));

        // Didelėse grupėse tarpusavyje lyginami tik pirmieji actN.
        const int actN = 60;
        int n = rows.Count;
        // parent is a union-find forest over row indexes. F finds the root and halves the path as
        // it goes, and J merges two sets only after Same agrees.
        var parent = new int[n]; for (int i = 0; i < n; i++) parent[i] = i;
        int F(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        void J(int i, int j) { if (F(i) != F(j) && Same(rows[i], rows[j])) parent[F(i)] = F(j); }

        // Greitintuvas: kandidatai — nuotraukos, kurių dhash sutampa bent vienu iš 8 baitų.
        var ph = rows.Select(r => (ulong)(r.DHash ?? 0)).ToArray();
        // Each pass buckets rows by one byte of the dhash, so only photos sharing that byte value
        // are compared. A pair that differs in all 8 bytes is never tried here.
        for (int blk = 0; blk < 8; blk++)
        {
            status?.Invoke(L.F("Lyginami vaizdai: {0} iš 10", blk + 1));
            var buckets = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++) { if (rows[i].DHash == null) continue;
                var k = (int)((ph[i] >> (blk * 8)) & 0xFF);
                if (!buckets.TryGetValue(k, out var l)) buckets[k] = l = [];
                l.Add(i); }
            foreach (var ids in buckets.Values)
                for (int x = 0; x < ids.Count; x++)
                    for (int y = x + 1; y < ids.Count; y++)
                    { int i = ids[x], j = ids[y];
                      // Pairs already in the same set skip the Same call inside J, which keeps
                      // repeated buckets cheap.
                      if (System.Numerics.BitOperations.PopCount(ph[i] ^ ph[j]) <= MAX) J(i, j); }
        }
        // Steps 1–8 report the dhash passes; steps 9 and 10 cover the EXIF time pass and the
        // checksum pass.
        status?.Invoke(L.F("Lyginami vaizdai: {0} iš 10", 9));
        // A. tas pats fotografavimo laikas iš EXIF
        foreach (var g in Enumerable.Range(0, n).Where(i => rows[i].Exif).GroupBy(i => rows[i].Taken).Where(g => g.Count() > 1))
        {
            // Only the first actN members of a group are compared pairwise, which caps work at
            // 1,770 pairs per group.
            var ids = g.Take(actN).ToList();
            for (int x = 0; x < ids.Count; x++) for (int y = x + 1; y < ids.Count; y++) J(ids[x], ids[y]);
        }
        status?.Invoke(L.F("Lyginami vaizdai: {0} iš 10", 10));
        // B. tas pats failo turinys (sutampa kontrolinė suma)
        foreach (var g in Enumerable.Range(0, n).Where(i => rows[i].CHash != null).GroupBy(i => rows[i].CHash).Where(g => g.Count() > 1))
            { var ids = g.Take(actN).ToList(); for (int x = 0; x < ids.Count; x++) for (int y = x + 1; y < ids.Count; y++) J(ids[x], ids[y]); }
        var map = new Dictionary<long, int>();
        int groups = 0;
        // Each union-find root with two or more members becomes one numbered group, and single
        // photos are left out of the map.
        foreach (var g in Enumerable.Range(0, n).GroupBy(F).Where(g => g.Count() > 1))
        { groups++; foreach (var i in g) map[rows[i].Id] = groups; }
        return map;
    }

    /// <summary>Ar dvi nuotraukos — tas pats vaizdas: sutampa turinys, arba panašios proporcijos ir
    /// atspaudai (be atspaudų — artimas dhash).</summary>
    static bool Same(Sim a, Sim b)
    {
        // Matching checksums decide at once, even when aspect ratios differ.
        if (a.CHash != null && a.CHash == b.CHash) return true;
        // An aspect difference above 0.05, for example 1.50 against 1.33, rejects the pair before
        // fingerprints are checked.
        if (Math.Abs(a.Aspect - b.Aspect) > 0.05) return false;
        // Without two fingerprints of equal length, the test falls back to dhash, where 6 or fewer
        // differing bits count as the same image.
        if (a.Fp == null || b.Fp == null || a.Fp.Length != b.Fp.Length)
            return a.DHash is long x && b.DHash is long y && System.Numerics.BitOperations.PopCount((ulong)(x ^ y)) <= 6;
        return FpSimilar(a.Fp, b.Fp);
    }

    /// <summary>Ar du atspaudai vaizduoja tą patį vaizdą: artimas vidutinis apšvietimas, stipri
    /// koreliacija ir mažas vidutinis skirtumas; beveik vienspalviams — tik mažas skirtumas.</summary>
    public static bool FpSimilar(byte[] a, byte[] b)
    {
        int N = a.Length;
        // vidutinis apšvietimas
        double ma = 0, mb = 0; for (int i = 0; i < N; i++) { ma += a[i]; mb += b[i]; } ma /= N; mb /= N;
        // If average brightness differs by more than 20 levels on the 0–255 scale, the pair is
        // rejected.
        if (Math.Abs(ma - mb) > 20) return false;   // apšviečiama skirtingai
        double sxy = 0, sxx = 0, syy = 0, d = 0;
        for (int i = 0; i < N; i++)
        {
            double x = a[i] - ma, y = b[i] - mb;
            sxy += x * y; sxx += x * x; syy += y * y;
            d += Math.Abs(a[i] - b[i]);   // vidutinis absoliutus skirtumas
        }
        d /= N;
        // beveik vienspalviams koreliacija nepatikima — lyginamas tik skirtumas
        double sxL = Math.Sqrt(sxx / N), syL = Math.Sqrt(syy / N);
        // The values sxL and syL are standard deviations. Below 6 the image is nearly flat, so
        // only a mean difference of at most 4 levels is accepted.
        if (sxL < 6 || syL < 6) return d <= 4;
        double r = sxy / Math.Sqrt(sxx * syy);
        // r is the Pearson correlation; for example, r = 0.97 with d = 10 passes, while r = 0.97
        // with d = 15 fails.
        return r >= 0.96 && d <= 14;
    }

    /// <summary>Užpildo greitų palyginimo atspaudus trūkstamiems miniatiūros failams. Iš jau
    /// išsaugotos miniatiūros.</summary>
    static void FillFingerprints(Db db, Action<string>? status)
    {
        var todo = new List<(long Id, byte[] Fp)>();
        using (var c = db.Open())
        using (var cmd = c.Cmd("SELECT p.id, t.jpeg FROM photos p JOIN thumbs t ON t.id=p.id WHERE p.fp IS NULL AND p.kind=0"))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                if (todo.Count % 200 == 0) status?.Invoke(L.F("Ruošiami palyginimo duomenys: {0:N0}", todo.Count));
                // Thumbnails that fail to decode are skipped and keep a null fp, so Same uses the
                // dhash fallback for them.
                try { var bmp = (System.Windows.Media.Imaging.BitmapSource)Indexer.Decode((byte[])r[1]); todo.Add((r.GetInt64(0), Indexer.Fingerprint(bmp))); } catch { }
            }
        if (todo.Count == 0) return;
        // The update is queued through WriteAsync and waited on, so fingerprints are stored before
        // FindSimilar reads them.
        db.WriteAsync(c => { foreach (var (id, fp) in todo) c.Exec("UPDATE photos SET fp=@p0 WHERE id=@p1", fp, id); }).Wait();
    }
}
