/*
 * Keeps a fixed list of four model files with their expected byte sizes and SHA-256 digests, all
 * stored under one directory inside the database folder. IsInstalled and DownloadAsync both treat
 * a file as present when its length matches. DownloadAsync streams each missing file into a
 * temporary file, hashes it on the fly and renames it only after the digest matches. Remove
 * deletes the whole directory.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace PhotoManage;

// AI paieškos modelis: daugiakalbis CLIP teksto kodavimo įrenginys su tiesiniu projektoriumi
// ir CLIP ViT-B/32 vaizdo kodavimo įrenginys. Failai atsisiunčiami atskirai.
public static class AiModel
{
    public const string Name = "clip-mling-v1";
    const string St = "https://huggingface.co/sentence-transformers/clip-ViT-B-32-multilingual-v1/resolve/58edf8cada9e398793dca955574a48cbb7f18be2";
    const string Xv = "https://huggingface.co/Xenova/clip-vit-base-patch32/resolve/6b7c523703ae26e39be4b03774966f8571c7f523";

    /// <summary>
    /// Size is the exact byte length checked before skipping a file; Sha256 is lowercase hex,
    /// compared with the digest computed while downloading.
    /// </summary>
    public record File(string Local, string Url, long Size, string Sha256);

    // Keturi failai: dydžiai/kontrolinės sumos – iš HF failų žymių.
    public static readonly File[] Files =
    [
        new("vocab.txt", $"{St}/vocab.txt", 995526, "fe0fda7c425b48c516fc8f160d594c8022a0808447475c1a7c6d6479763f310c"),
        new("dense.safetensors", $"{St}/2_Dense/model.safetensors",
            1572984, "d12568dc7300970a4d3dbb49068ad16cd89b99840b74b026f8e48071e9414f74"),
        // Tekstas: kvantizuotas modelis (quint8, AVX2).
        new("text.onnx", $"{St}/onnx/model_quint8_avx2.onnx",
            135377779, "fbc8fbeaa5237d96bd1bf430057c70d34de8334a463e933a5faa305f6caeed9c"),
        // Vaizdas: CLIP ViT-B/32.
        new("vision.onnx", $"{Xv}/onnx/vision_model.onnx",
            351685709, "fd6e1402a588279d1723c7534d4bcba5bc0b14b47dfab0e46f8c47b8270d7d40"),
    ];

    public static string Dir => Path.Combine(Db.Dir, "models", Name);
    public static long TotalSize => Files.Sum(f => f.Size);
    /// <summary>
    /// Only existence and length are checked here; the hash is verified only inside DownloadAsync.
    /// </summary>
    public static bool IsInstalled => Files.All(f => { var i = new FileInfo(Path.Combine(Dir, f.Local)); return i.Exists && i.Length == f.Size; });

    // Atsisiunčia trūkstamus failus per laikiną .part failą ir tikrina SHA-256.
    public static async Task DownloadAsync(IProgress<long>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Dir);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BELSAVEL-Photo");
        // Running total across all files, so reports end at TotalSize; e.g. if vocab.txt is
        // already present, the first report is 995526.
        long done = 0;
        foreach (var f in Files)
        {
            var target = Path.Combine(Dir, f.Local);
            var have = new FileInfo(target);
            // A file that is already present still adds its size, keeping progress in step with
            // TotalSize.
            if (have.Exists && have.Length == f.Size) { done += f.Size; progress?.Report(done); continue; }
            var part = target + ".part";
            using var resp = await http.GetAsync(f.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            // FileMode.Create truncates any leftover .part file, so each download starts from byte
            // zero.
            await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buf = new byte[1 << 16];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    sha.AppendData(buf, 0, n);
                    done += n;
                    progress?.Report(done);
                }
                // A mismatch throws before the move, so the target name never holds unverified
                // data; the .part file stays on disk.
                if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != f.Sha256)
                    throw new InvalidDataException(L.F("{0}: kontrolinė suma nesutampa", f.Local));
            }
            // Overwrite replaces an existing target whose length did not match.
            System.IO.File.Move(part, target, overwrite: true);
        }
    }

    public static void Remove()
    {
        // Recursive delete also removes any .part files, after which IsInstalled is false.
        if (Directory.Exists(Dir)) Directory.Delete(Dir, recursive: true);
    }
}
