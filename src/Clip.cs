/*
 * Turns text and JPEG bytes into 512-float unit vectors that can be compared by dot product. The
 * constructor loads a text session, a vision session, a BERT vocabulary and a 512x768 projection
 * matrix from one directory. EmbedText tokenizes the text, runs the text model, averages its
 * per-token outputs and multiplies the average by that matrix. EmbedImages decodes, resizes,
 * center-crops and normalizes each image, then runs them through the vision model as one batch.
 * Each session has its own lock, so a text call and an image call can run at the same time, and
 * Pack and Unpack store vectors as two-byte half floats.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Tokenizers;

namespace PhotoManage;

// CLIP-style text and image encoders running in-process via ONNX Runtime. Vectors are 512-dim, L2-normalized; similarity is cosine.
public sealed class Clip : IDisposable
{
    public const int Dim = 512;
    const int Side = 224;
    const int MaxTokens = 128;
    /// <summary>
    /// Per-channel values in R, G, B order: Preprocess scales each byte to 0..1, subtracts Mean,
    /// then divides by Std.
    /// </summary>
    static readonly float[] Mean = [0.48145467f, 0.4578275f, 0.40821072f];
    static readonly float[] Std = [0.26862955f, 0.2613026f, 0.2757771f];

    private readonly InferenceSession _text, _vision;
    private readonly BertTokenizer _tok;
    private readonly float[] _dense;   // 512x768 row-major
    private readonly string _visionIn, _visionOut;
    /// <summary>
    /// Each session is run by at most one thread at a time, and the separate locks keep text and
    /// vision work from blocking each other.
    /// </summary>
    private readonly object _textLock = new(), _visionLock = new();

    public Clip(string dir, string visionFile = "vision.onnx")
    {
        // Both sessions share these options. Intra-op threads are half the logical processors and
        // at least 1, so 8 processors give 4.
        var so = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2) };
        _text = new InferenceSession(Path.Combine(dir, "text.onnx"), so);
        _vision = new InferenceSession(Path.Combine(dir, visionFile), so);
        _visionIn = _vision.InputMetadata.Keys.First();
        // Prefers an output named image_embeds and otherwise takes the first output, so vision
        // files with other output names still load.
        _visionOut = _vision.OutputMetadata.Keys.Contains("image_embeds") ? "image_embeds" : _vision.OutputMetadata.Keys.First();
        _tok = BertTokenizer.Create(Path.Combine(dir, "vocab.txt"), new BertOptions { LowerCaseBeforeTokenization = false, ApplyBasicTokenization = true, RemoveNonSpacingMarks = false });
        _dense = ReadSafetensor(Path.Combine(dir, "dense.safetensors"), out var shape);
        // Rejects any matrix that is not exactly 512 rows by 768 columns, because EmbedText
        // indexes it as row d times 768.
        if (shape.Length != 2 || shape[0] != Dim || shape[1] != 768) throw new InvalidDataException("dense layer shape");
    }

    public float[] EmbedText(string text)
    {
        var ids = _tok.EncodeToIds(text, addSpecialTokens: true, considerPreTokenization: true, considerNormalization: true).ToArray();
        // Over-long input keeps the first 127 ids plus the final id, so the token added at the end
        // by addSpecialTokens stays last. For example, 200 ids become ids 0..126 followed by id
        // 199.
        if (ids.Length > MaxTokens) ids = ids.Take(MaxTokens - 1).Append(ids[^1]).ToArray();
        int n = ids.Length;
        var input = new DenseTensor<long>([1, n]);
        var mask = new DenseTensor<long>([1, n]);
        // The mask is all ones because nothing is padded: the tensors are sized exactly to n.
        for (int i = 0; i < n; i++) { input[0, i] = ids[i]; mask[0, i] = 1; }
        var feeds = new List<NamedOnnxValue>();
        // Feeds only the inputs the model declares, and token_type_ids, if requested, is all
        // zeros.
        foreach (var name in _text.InputMetadata.Keys)
        {
            if (name == "input_ids") feeds.Add(NamedOnnxValue.CreateFromTensor(name, input));
            else if (name == "attention_mask") feeds.Add(NamedOnnxValue.CreateFromTensor(name, mask));
            else if (name == "token_type_ids") feeds.Add(NamedOnnxValue.CreateFromTensor(name, new DenseTensor<long>([1, n])));
        }
        float[] pooled = new float[768];
        lock (_textLock)
        using (var results = _text.Run(feeds))
        {
            // Treats the first output as per-token hidden states and sums them over tokens inside
            // the lock, before the results are disposed.
            var hidden = results.First().AsTensor<float>();   // [1,n,768]
            for (int t = 0; t < n; t++)
                for (int j = 0; j < 768; j++)
                    pooled[j] += hidden[0, t, j];
        }
        // Mean pooling: dividing the sums by n averages over every token, special tokens included.
        for (int j = 0; j < 768; j++) pooled[j] /= n;
        var projected = new float[Dim];
        // Projects 768 down to 512: projected[d] is the dot product of row d of the dense matrix
        // with the pooled vector.
        for (int d = 0; d < Dim; d++)
        {
            float s = 0;
            int row = d * 768;
            for (int j = 0; j < 768; j++) s += _dense[row + j] * pooled[j];
            projected[d] = s;
        }
        return Normalize(projected);
    }

    // Batched preprocess + inference. Returns one normalized embedding per input in order (null on failure).
    public float[][] EmbedImages(IReadOnlyList<byte[]> jpegs)
    {
        // Entries for images that fail to preprocess stay null. keep maps each batch row back to
        // its input index; if input 1 fails, rows 0 and 1 hold inputs 0 and 2.
        var outs = new float[jpegs.Count][];
        var keep = new List<int>();
        var tensors = new List<float[]>();
        for (int i = 0; i < jpegs.Count; i++)
        {
            try { tensors.Add(Preprocess(jpegs[i])); keep.Add(i); }
            catch { /* undecodable */ }
        }
        // Returns early when nothing decoded, so the model never runs on an empty batch and every
        // entry is null.
        if (keep.Count == 0) return outs;
        var batch = new DenseTensor<float>([keep.Count, 3, Side, Side]);
        var span = batch.Buffer.Span;
        // Each preprocessed image is a planar 3x224x224 block, copied end to end into the batch
        // buffer.
        for (int b = 0; b < tensors.Count; b++) tensors[b].CopyTo(span.Slice(b * 3 * Side * Side));
        lock (_visionLock)
        using (var results = _vision.Run(new[] { NamedOnnxValue.CreateFromTensor(_visionIn, batch) }))
        {
            // Rows follow batch order, so row b belongs to input keep[b].
            var emb = results.First(r => r.Name == _visionOut).AsTensor<float>();   // [B,Dim]
            for (int b = 0; b < keep.Count; b++)
            {
                var v = new float[Dim];
                for (int d = 0; d < Dim; d++) v[d] = emb[b, d];
                outs[keep[b]] = Normalize(v);
            }
        }
        return outs;
    }

    private static float[] Preprocess(byte[] jpeg)
    {
        var src = (BitmapSource)Indexer.Decode(jpeg);
        // Scales so the shorter side becomes 224. A 1000x750 image gets factor 224/750, which
        // gives roughly 299x224.
        double sf = Side / (double)Math.Min(src.PixelWidth, src.PixelHeight);
        var scaled = new TransformedBitmap(src, new ScaleTransform(sf, sf, 0, 0));
        var rgb = new FormatConvertedBitmap(scaled, PixelFormats.Rgb24, null, 0);
        int sw = rgb.PixelWidth, sh = rgb.PixelHeight;
        // Center-crop offsets and sizes. Rounding can leave the scaled short side off 224, so
        // offsets are clamped at 0 and the crop at the scaled size.
        int ox = Math.Max(0, (sw - Side) / 2), oy = Math.Max(0, (sh - Side) / 2);
        int cw = Math.Min(Side, sw), ch = Math.Min(Side, sh);
        var buf = new byte[cw * ch * 3];
        rgb.CopyPixels(new Int32Rect(ox, oy, cw, ch), buf, cw * 3, 0);
        var t = new float[3 * Side * Side];
        int plane = Side * Side;
        for (int y = 0; y < Side; y++)
            for (int x = 0; x < Side; x++)
            {
                // If the crop came out smaller than 224, the last row or column is repeated to
                // fill the square.
                int sx = Math.Min(x, cw - 1), sy = Math.Min(y, ch - 1);
                int si = (sy * cw + sx) * 3;
                // Writes channel-planar output (all R, then all G, then all B) from the
                // interleaved RGB bytes.
                for (int c = 0; c < 3; c++)
                    t[c * plane + y * Side + x] = (buf[si + c] / 255f - Mean[c]) / Std[c];
            }
        return t;
    }

    public static float[] Normalize(float[] v)
    {
        double n = 0;
        foreach (var x in v) n += x * x;
        // The 1e-12 floor keeps an all-zero vector from dividing by zero, and such a vector stays
        // all zeros. Scaling is in place and returns the same array.
        float inv = (float)(1.0 / Math.Sqrt(Math.Max(n, 1e-12)));
        for (int i = 0; i < v.Length; i++) v[i] *= inv;
        return v;
    }

    /// <summary>
    /// For unit vectors this equals cosine similarity. It loops over the length of a.
    /// </summary>
    public static float Dot(float[] a, float[] b)
    {
        float s = 0;
        for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
        return s;
    }

    public static byte[] Pack(float[] v)
    {
        var b = new byte[v.Length * 2];
        // Each float becomes a 2-byte half, so a 512-value vector packs to 1024 bytes with reduced
        // precision.
        for (int i = 0; i < v.Length; i++) BitConverter.TryWriteBytes(b.AsSpan(i * 2), (Half)v[i]);
        return b;
    }

    public static float[] Unpack(byte[] b)
    {
        // Reads two bytes per value, and an odd trailing byte is ignored.
        var v = new float[b.Length / 2];
        for (int i = 0; i < v.Length; i++) v[i] = (float)BitConverter.ToHalf(b, i * 2);
        return v;
    }

    // Minimal safetensors reader (single F32 tensor). Layout: u64 header-len, JSON header, data.
    static float[] ReadSafetensor(string path, out int[] shape)
    {
        var bytes = File.ReadAllBytes(path);
        // The first 8 bytes give the JSON header length, and tensor data offsets count from the
        // byte after the header.
        long hlen = BitConverter.ToInt64(bytes, 0);
        using var doc = System.Text.Json.JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes, 8, (int)hlen));
        // Takes the first entry that is not __metadata__, so only one tensor is read.
        var entry = doc.RootElement.EnumerateObject().First(p => p.Name != "__metadata__").Value;
        if (entry.GetProperty("dtype").GetString() != "F32") throw new InvalidDataException("dense dtype");
        shape = entry.GetProperty("shape").EnumerateArray().Select(e => e.GetInt32()).ToArray();
        var off = entry.GetProperty("data_offsets").EnumerateArray().Select(e => e.GetInt64()).ToArray();
        // With a 100-byte header and offsets [0, 1572864], data starts at byte 108 and yields
        // 393216 floats.
        long start = 8 + hlen + off[0];
        int count = (int)((off[1] - off[0]) / 4);
        var floats = new float[count];
        Buffer.BlockCopy(bytes, (int)start, floats, 0, count * 4);
        return floats;
    }

    public void Dispose() { _text.Dispose(); _vision.Dispose(); }
}
