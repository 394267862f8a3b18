/*
 * Handles application startup. Command-line arguments are parsed into static fields, and three
 * one-shot modes (--diag, --aitest and --aidownload) each write a report under Db.Dir and shut
 * down without showing any UI. Otherwise the saved theme is applied before base startup runs.
 * ApplyTheme swaps the Dark or Light dictionary and sets ThemeMode. It then walks the pack:
 * dictionaries, using the recursive Find and Recolor helpers to repaint every colour or brush
 * whose RGB matches one of the accent brushes.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace PhotoManage;

public partial class App : Application
{
    /// <summary>
    /// OnStartup reads and trims this file, and a missing or unreadable file leads to the dark
    /// theme.
    /// </summary>
    public static string ThemeFile => Path.Combine(Db.Dir, "theme.txt");

    /// <summary>
    /// Only ever "light" or "dark", because ApplyTheme maps any other input to dark.
    /// </summary>
    public static string Theme { get; private set; } = "dark";

    /// <summary>Nạp ResourceDictionary tương ứng (Dark/Light). Fluent tự đổi phần còn lại
    /// qua ThemeMode.</summary>
    public static void ApplyTheme(string theme)
    {
        // The comparison is exact and case-sensitive, so "Light", "" or null all give dark.
        Theme = theme == "light" ? "light" : "dark";
        var app = Current;
        app.ThemeMode = Theme == "light" ? ThemeMode.Light : ThemeMode.Dark;
        var merged = app.Resources.MergedDictionaries;
        // Matching on the path fragment finds whichever app theme dictionary is currently loaded.
        // A theme switch then replaces it instead of stacking both.
        var existing = merged.FirstOrDefault(d =>
            d.Source?.OriginalString.Contains("Themes/Dark.xaml") == true ||
            d.Source?.OriginalString.Contains("Themes/Light.xaml") == true);
        var next = new ResourceDictionary
        {
            Source = new Uri("Themes/" + (Theme == "light" ? "Light" : "Dark") + ".xaml",
                             UriKind.Relative)
        };
        // Replacing at the same index keeps the dictionary's lookup precedence among the other
        // merged dictionaries.
        if (existing != null) merged[merged.IndexOf(existing)] = next;
        else merged.Add(next);

        // Ép màu accent của Fluent = accent của mình
        // trên các brush đang là "xanh Fluent" (match theo RGB).
        var target = Theme == "light"
            ? Color.FromRgb(0x1F, 0x8A, 0x5A) : Color.FromRgb(0x4D, 0xB3, 0x83);
        // The app's own relative Themes/ URIs do not start with "pack:", so they are never
        // recoloured here.
        foreach (var d in merged)
        {
            var src = d.Source;
            if (src == null || !src.OriginalString.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)) continue;
            // The accent RGB set is rebuilt for each dictionary, so each dictionary is matched
            // against its own accent values. Alpha is ignored during matching.
            var blues = new HashSet<(byte, byte, byte)>();
            foreach (var k in new[] { "AccentFillColorDefaultBrush", "AccentFillColorSecondaryBrush",
                                      "AccentFillColorTertiaryBrush", "AccentTextFillColorPrimaryBrush",
                                      "AccentTextFillColorSecondaryBrush", "AccentTextFillColorTertiaryBrush",
                                      "SliderThumbBackground", "TreeViewItemSelectionIndicatorForeground" })
                if (Find(d, k) is SolidColorBrush b) blues.Add((b.Color.R, b.Color.G, b.Color.B));
            Recolor(d, target, blues);
        }
    }

    /// <summary>
    /// Searches depth-first: the dictionary's own keys first, then its merged dictionaries in
    /// order, returning the first non-null hit.
    /// </summary>
    private static object? Find(ResourceDictionary d, string key)
    {
        if (d.Contains(key)) return d[key];
        foreach (ResourceDictionary m in d.MergedDictionaries)
        {
            var v = Find(m, key);
            if (v != null) return v;
        }
        return null;
    }

    /// <summary>
    /// Children are handled before the dictionary's own keys. Keys are snapshotted with ToList
    /// because assigning d[key] during enumeration would modify the collection. Non-string keys are
    /// skipped.
    /// </summary>
    private static void Recolor(ResourceDictionary d, Color accent, HashSet<(byte, byte, byte)> blues)
    {
        foreach (ResourceDictionary m in d.MergedDictionaries) Recolor(m, accent, blues);
        foreach (var key in d.Keys.OfType<string>().ToList())
        {
            // Key on-accent giữ nguyên.
            if (key.StartsWith("TextOnAccent", StringComparison.Ordinal)) continue;
            switch (d[key])
            {
                case Color c when blues.Contains((c.R, c.G, c.B)):
                    // Only the RGB is replaced. For example, an alpha of 0x80 stays 0x80, with RGB
                    // becoming 4D B3 83 in the dark theme.
                    d[key] = Color.FromArgb(c.A, accent.R, accent.G, accent.B);
                    break;
                case SolidColorBrush b when blues.Contains((b.Color.R, b.Color.G, b.Color.B)):
                    // A new brush is built instead of changing b.Color, and Opacity is copied so
                    // only the hue differs.
                    var nb = new SolidColorBrush(Color.FromArgb(b.Color.A, accent.R, accent.G, accent.B))
                    { Opacity = b.Opacity };
                    nb.Freeze();
                    d[key] = nb;
                    break;
            }
        }
    }

    /// <summary>
    /// These are filled from the command line in OnStartup.
    /// </summary>
    public static string? NavKey, Search, ShotPath;
    public static bool AiMode, SettingsShot;
    public static string? ForcedLang;
    public static readonly List<string> AddFolders = new();
    /// <summary>
    /// Defaults to 6 unless --wait overrides it.
    /// </summary>
    public static int WaitSeconds = 6;

    protected override void OnStartup(StartupEventArgs e)
    {
        // --aitest "q1|q2": đo model AI, xong thoát (không mở UI).
        if (e.Args is ["--diag", var path]) { Diag(path); Shutdown(); return; }
        if (e.Args is ["--aitest", var queries]) { AiTest(queries); Shutdown(); return; }
        if (e.Args is ["--aidownload"])
        {
            var sw = Stopwatch.StartNew();
            string res;
            // Task.Run runs the download off the UI thread, so its continuations do not need the
            // thread that is blocked here. Both success and failure text are written to
            // aidownload.txt.
            try { Task.Run(() => AiModel.DownloadAsync()).GetAwaiter().GetResult(); res = $"ok in {sw.Elapsed.TotalSeconds:0} s, installed={AiModel.IsInstalled}"; }
            catch (Exception ex) { res = "failed: " + ex.Message; }
            File.WriteAllText(Path.Combine(Db.Dir, "aidownload.txt"), res);
            Shutdown();
            return;
        }
        // Flags are read wherever they stand; a value-taking option given last has no value to read
        // at e.Args[++i], so it is dropped.
        for (int i = 0; i < e.Args.Length; i++)
            switch (e.Args[i])
            {
                case "--ai": AiMode = true; break;
                case "--settings": SettingsShot = true; break;
                // This guard comes after the value-less flags, so --ai and --settings still take
                // effect when given last.
                case var _ when i == e.Args.Length - 1: break;
                case "--add": AddFolders.Add(e.Args[++i]); break;
                case "--nav": NavKey = e.Args[++i]; break;
                case "--search": Search = e.Args[++i]; break;
                case "--shot": ShotPath = e.Args[++i]; break;
                // A non-numeric value makes int.Parse throw before the UI exception handler below
                // is attached.
                case "--wait": WaitSeconds = int.Parse(e.Args[++i]); break;
                case "--lang": ForcedLang = e.Args[++i]; break;
            }
        L.Init(ForcedLang);
        // Marking the exception handled keeps the application running after it is logged and
        // shown.
        DispatcherUnhandledException += (_, ev) =>
        {
            Db.Log("UI error: " + ev.Exception);
            MessageBox.Show(ev.Exception.Message, "BELSAVEL Photo", MessageBoxButton.OK, MessageBoxImage.Error);
            ev.Handled = true;
        };
        // Theme nạp trước MainWindow.
        string? theme = null;
        // Any read failure leaves theme null, which falls back to dark.
        try { theme = File.ReadAllText(ThemeFile).Trim(); } catch { }
        ApplyTheme(theme ?? "dark");
        // When the variable is "1", the resource tree is written to res.txt with nesting shown by
        // indentation. Each dictionary's source and key counts are listed, along with the values
        // of its Slider, TreeView and Accent keys, so the recolouring can be checked.
        if (Environment.GetEnvironmentVariable("PHOTOMANAGE_DUMPRES") == "1")
        {
            var sb = new StringBuilder();
            void Walk(ResourceDictionary d, string ind)
            {
                sb.AppendLine($"{ind}{d.Source} keys={d.Count} accentKeys={d.Keys.OfType<string>().Count(k => k.Contains("Accent"))}");
                foreach (var k in d.Keys.OfType<string>().Where(k => k.Contains("Slider") || k.Contains("TreeView") || k.Contains("Accent")).OrderBy(k => k))
                    sb.AppendLine($"{ind}    {k} = {(d[k] is SolidColorBrush br ? "brush " + br.Color.ToString() : d[k] is Color cl ? cl.ToString() : d[k]?.GetType().Name)}");
                foreach (ResourceDictionary m in d.MergedDictionaries) Walk(m, ind + "  ");
            }
            Walk(Resources, "");
            File.WriteAllText(Path.Combine(Db.Dir, "res.txt"), sb.ToString());
        }
        // The theme is already merged at this point, so the main window's resources resolve
        // against it.
        base.OnStartup(e);
    }

    /// <summary>
    /// Loads every stored thumbnail, then embeds all images with each model file found. For each
    /// |-separated query it logs the six best matches by dot product, and finally writes
    /// aitest.txt.
    /// </summary>
    private static void AiTest(string queries)
    {
        var log = new System.Text.StringBuilder();
        var thumbs = new List<(string Path, byte[] Jpeg)>();
        using (var conn = new Db().Open())
        using (var cmd = conn.Cmd("SELECT p.path, t.jpeg FROM photos p JOIN thumbs t ON t.id=p.id"))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) thumbs.Add((r.GetString(0), (byte[])r[1]));

        // This order matters: the comparison below treats files[0] as fp32 and files[1] as the
        // quantized model.
        var files = new[] { "vision_fp32.onnx", "vision.onnx" }
            .Where(f => File.Exists(Path.Combine(AiModel.Dir, f))).ToList();
        var imageVecs = new Dictionary<string, float[][]>();

        foreach (var file in files)
        {
            var sw = Stopwatch.StartNew();
            using var clip = new Clip(AiModel.Dir, file);
            log.AppendLine($"== {file}: load {sw.ElapsedMilliseconds} ms");
            sw.Restart();
            var all = new List<float[]>();
            // Images are embedded in batches of 16 thumbnails.
            foreach (var chunk in thumbs.Chunk(16))
                all.AddRange(clip.EmbedImages([.. chunk.Select(x => x.Jpeg)]));
            // Math.Max avoids dividing by zero when there are no thumbnails.
            log.AppendLine($"   {thumbs.Count} images in {sw.ElapsedMilliseconds} ms ({sw.ElapsedMilliseconds / Math.Max(1, thumbs.Count)} ms each)");
            imageVecs[file] = all.ToArray();

            foreach (var q in queries.Split('|'))
            {
                sw.Restart();
                var t = clip.EmbedText(q);
                float ms = sw.ElapsedMilliseconds;
                // A null image vector scores -1 so it ranks low.
                var top = thumbs.Select((x, i) => (x.Path, S: all[i] == null ? -1f : Clip.Dot(t, all[i])))
                               .OrderByDescending(x => x.S).Take(6).ToList();
                log.AppendLine($"   \"{q}\" ({ms} ms):");
                foreach (var (p, s) in top)
                    log.AppendLine($"      {s:0.000}  {Path.GetFileName(Path.GetDirectoryName(p))}\\{Path.GetFileName(p)}");
            }
        }
        // This runs only when both model files exist. It compares the vectors at the same index
        // from each model and skips pairs where either is null.
        if (imageVecs.Count == 2)
        {
            var a = imageVecs[files[0]]; var b = imageVecs[files[1]];
            var cos = a.Select((v, i) => v == null || b[i] == null ? float.NaN : Clip.Dot(v, b[i]))
                       .Where(x => !float.IsNaN(x)).ToList();
            log.AppendLine($"fp32 vs quantized image vectors: mean cos {cos.Average():0.000}, min {cos.Min():0.000}");
        }
        File.WriteAllText(Path.Combine(Db.Dir, "aitest.txt"), log.ToString());
    }


    /// <summary>Chẩn đoán lỗi 80070780 khi mở video: đo Shell trên 2 apartment
    /// × bộ cache khác nhau, so thời gian. Dùng: PhotoManage.exe --diag đường-dẫn-video.</summary>
    private static void Diag(string path)
    {
        var sb = new StringBuilder();
        // Attributes are logged before and after the runs to show whether the Shell calls change
        // them.
        sb.AppendLine(path + $"  attr=0x{(int)File.GetAttributes(path):X}");
        // Each run uses a fresh thread in the given apartment. Join makes the runs strictly
        // sequential, so they append to sb one at a time.
        void Run(string label, System.Threading.ApartmentState apt, int flags)
        {
            var t = new System.Threading.Thread(() =>
            {
                var sw = Stopwatch.StartNew();
                using var item = Shell.Open(path);
                // If the open fails, the thumbnail and metadata steps are skipped for that run.
                if (item == null) { sb.AppendLine($"{label}: open failed"); return; }
                var bmp = Shell.Thumbnail(item, 256, flags);
                // LastHr is read immediately after Thumbnail so it reflects that call.
                sb.AppendLine($"{label}: hr=0x{Shell.LastHr:X8} bmp={(bmp == null ? "null" : bmp.PixelWidth + "x"
                    + bmp.PixelHeight)} {sw.ElapsedMilliseconds} ms");
                var m = Shell.ReadMeta(item, false);
                sb.AppendLine($"   meta: taken={m.Taken} {m.Width}x{m.Height} cam={m.Camera}");
            });
            t.SetApartmentState(apt); t.Start(); t.Join();
        }
        // 8 = SIIGBF_THUMBNAILONLY, 16 = SIIGBF_INCACHEONLY
        Run("MTA thumbonly", System.Threading.ApartmentState.MTA, 8);
        Run("STA thumbonly", System.Threading.ApartmentState.STA, 8);
        Run("STA incache", System.Threading.ApartmentState.STA, 16);
        Run("STA default", System.Threading.ApartmentState.STA, 0);
        // Repeats the first STA mode so its timing can be compared after the other runs.
        Run("STA thumbonly again", System.Threading.ApartmentState.STA, 8);
        sb.AppendLine($"attr after=0x{(int)File.GetAttributes(path):X}");
        // Appending lets repeated diagnoses accumulate, separated by a blank line.
        File.AppendAllText(Path.Combine(Db.Dir, "diag.txt"), sb.ToString() + Environment.NewLine);
    }
}
