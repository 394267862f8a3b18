/*
 * Builds the program's services, connects their events to the window, and turns the selected
 * navigation key into what the grid shows. Selecting a node goes through Show, which clears the
 * state and starts LoadNode or LoadSets on a worker thread. Either loader fills _all, ApplyFilter
 * narrows it to _items, and ShowRows asks Library for the rows, then updates the status and the
 * selection bar. Each loader compares the key it captured with _key after its await and drops
 * results for a node that is no longer selected. Scans, moves, deletes and root removals write
 * through Library, rebuild the tree, and reload the node with keep so the selection and thumbnails
 * survive.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace PhotoManage;

/// <summary>
/// The main window: creates the program's services and joins them, and shows the library through
/// <see cref="Library"/>, which holds the SQL and the grouping.
/// </summary>
public partial class MainWindow : Window
{
    readonly Db _db = new();
    readonly Scanner _scanner;
    readonly Indexer _indexer;
    readonly AiService _ai;
    readonly Updater _updater = new();
    /// <summary>
    /// Held for the whole of a background scan of a root list, so a second Scan waits for the first
    /// one to finish before its roots are scanned.
    /// </summary>
    readonly object _scanLock = new();
    /// <summary>
    /// Changed only before and after the awaited scan task; ShowRows reads it to choose the
    /// scanning placeholder over the empty one.
    /// </summary>
    int _scans;                         // background scans running
    string _key = "";                   // the selected node
    List<PhotoItem> _all = [];          // the node's photos (a duplicates view: its sets)
    /// <summary>
    /// Either the same list object as _all, a filtered copy of it, or the AI hits in ranked order.
    /// </summary>
    List<PhotoItem> _items = [];        // what the grid shows
    /// <summary>
    /// While set, LoadNode with keep returns early, so background refreshes do not replace AI
    /// results, and ShowRows lays the hits out under one titled header.
    /// </summary>
    string? _aiQuery;                   // set while AI results are shown
    PhotoItem? _anchor;                 // Shift+click ranges start here
    /// <summary>
    /// The tile count of the last layout; Relayout compares against it, so a resize that keeps the
    /// same count does no work.
    /// </summary>
    int _perRow;
    /// <summary>
    /// Window_Loaded awaits it so that a command-line search applies to the photos that have
    /// already loaded.
    /// </summary>
    Task _loading = Task.CompletedTask; // the selected node's load

    bool DupView => _key is Library.Exact or Library.Similar;

    public MainWindow()
    {
        InitializeComponent();
        _scanner = new Scanner(_db);
        _indexer = new Indexer(_db, Dispatcher);
        _ai = new AiService(_db);
        // A static hook, so every PhotoItem asks the indexer for its thumbnail without holding a
        // reference to it.
        PhotoItem.ThumbRequested = _indexer.Request;
        // Scanner and AI progress is marshalled with BeginInvoke before it touches a control.
        _scanner.Status += s => Dispatcher.BeginInvoke(() => ProgressText.Text = s);
        _ai.Progress += s => Dispatcher.BeginInvoke(() => ProgressText.Text = s);
        _indexer.Progress += s =>
        {
            ProgressText.Text = s;
            // An empty progress text from the indexer wakes the AI service.
            if (s == "") _ai.Wake();
        };
        // Once the indexer's metadata pass ends, counts and dates can change, so the tree is
        // rebuilt and the node is reloaded, keeping the selection.
        _indexer.MetaPassDone += () => { RefreshTree(); _ = LoadNode(keep: true); };
        // The AI toggle follows readiness, and it is unchecked when the service stops being ready.
        _ai.StateChanged += () => Dispatcher.BeginInvoke(() =>
        {
            AiToggle.IsEnabled = _ai.IsReady;
            if (!_ai.IsReady) AiToggle.IsChecked = false;
        });
        // A view setting such as the cell size can change how many tiles fit in a row.
        ViewSettings.I.PropertyChanged += (_, _) => Relayout();
        Loaded += Window_Loaded;
        // On close, the AI service is stopped and a downloaded update is applied.
        Closing += (_, _) => { _ai.Stop(); _updater.ApplyOnExit(); };
        SetSearchHint();
    }

    /// <summary>
    /// Uses the updater's version when it has one, then the assembly version to three parts (for
    /// example 1.4.2), and an empty string as a last resort.
    /// </summary>
    string Version => _updater.CurrentVersion ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";

    // ============================ start, command line ============================

    async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The AI service starts on the thread pool right away; it is awaited only when the command
        // line asks for AI mode.
        var aiStart = Task.Run(_ai.Start);
        AddFolders(App.AddFolders, startup: true);
        RefreshTree();
        // Picks App.NavKey if given, otherwise the last added folder's root, otherwise "all". For
        // example, folders D:\A and D:\B give "root:D:\B".
        Select(App.NavKey ?? (App.AddFolders.Count > 0 ? "root:" + App.AddFolders[^1] : "all"));
        Scan(_db.Roots());
        _ = CheckUpdate();
        // Setting the text filters through SearchBox_TextChanged. In AI mode with text, that
        // handler returns early, so AiSearch is called explicitly.
        if (App.Search != null)
        {
            await _loading;
            if (App.AiMode) { await aiStart; AiToggle.IsChecked = _ai.IsReady; }
            SearchBox.Text = App.Search;
            if (AiToggle.IsChecked == true) await AiSearch();
        }
        // Screenshot mode renders the window or the settings dialog to a PNG at 96 dpi after the
        // wait, then shuts the application down.
        if (App.ShotPath == null) return;
        Window target = this;
        if (App.SettingsShot) { target = new SettingsDialog(_ai, Version) { Owner = this }; target.Show(); }
        await Task.Delay(TimeSpan.FromSeconds(App.WaitSeconds));
        var content = (FrameworkElement)target.Content;
        var bmp = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(target);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using (var f = File.Create(App.ShotPath)) png.Save(f);
        Application.Current.Shutdown();
    }

    async Task CheckUpdate()
    {
        // The update panel appears only when the updater returns a downloaded version.
        if (await _updater.CheckAndDownloadAsync() is not { } v) return;
        UpdateText.Text = L.F("Paruoštas atnaujinimas v{0}", v);
        UpdatePanel.Visibility = Visibility.Visible;
    }

    void Restart_Click(object sender, RoutedEventArgs e) => _updater.ApplyAndRestart();

    /// <summary>Scans the roots in the background, one scan at a time, then refreshes.</summary>
    async void Scan(IReadOnlyList<string> roots)
    {
        _scans++;
        // If nothing is shown yet, lays out the empty view so the "scanning" placeholder appears
        // while the scan runs.
        if (_items.Count == 0 && !DupView) ShowRows();
        // A failed scan is logged and the refresh below still runs.
        try { await Task.Run(() => { lock (_scanLock) foreach (var r in roots) _scanner.ScanRoot(r); }); }
        catch (Exception ex) { Db.Log("scan failed: " + ex); }
        _scans--;
        // Once the scan is done, the indexer is woken, the counts are rebuilt and the node is
        // reloaded keeping the selection.
        _indexer.Wake();
        RefreshTree();
        await LoadNode(keep: true);
    }

    // ============================ navigation ============================

    /// <summary>Builds the tree anew with fresh counts, keeping what was expanded and selected.</summary>
    void RefreshTree()
    {
        // DistinctBy keeps the first node of any repeated key so that ToDictionary does not throw;
        // expansion and selection are then copied by key onto the new tree.
        var old = Nodes(Nav.ItemsSource as List<NavNode> ?? []).DistinctBy(n => n.Key).ToDictionary(n => n.Key);
        var tree = Library.Tree(_db);
        foreach (var n in Nodes(tree))
            if (old.TryGetValue(n.Key, out var o)) { n.IsExpanded = o.IsExpanded; n.IsSelected = o.IsSelected; }
        Nav.ItemsSource = tree;
    }

    /// <summary>
    /// Flattens the tree depth first, with each node before its descendants.
    /// </summary>
    static IEnumerable<NavNode> Nodes(IEnumerable<NavNode> list) => list.SelectMany(n => Nodes(n.Children).Prepend(n));

    /// <summary>Selects the node with this key, expanding the branch that holds it, and shows it.</summary>
    void Select(string key)
    {
        // Expands every ancestor of the matching node and marks only that node selected; it never
        // collapses a branch.
        bool Mark(NavNode n)
        {
            bool holds = false;
            foreach (var c in n.Children) holds |= Mark(c);
            if (holds) n.IsExpanded = true;
            n.IsSelected = n.Key == key;
            return holds || n.IsSelected;
        }
        foreach (var n in (List<NavNode>)Nav.ItemsSource) Mark(n);
        // Selecting the node that is already shown does not reload it.
        if (_key != key) Show(key);
    }

    void Nav_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Header nodes and a reselection of the current key are ignored.
        if (e.NewValue is NavNode { IsHeader: false } n && n.Key != _key) Show(n.Key);
    }

    void Show(string key)
    {
        _key = key;
        _aiQuery = null;
        _anchor = null;
        // Both lists are emptied before SelectionChanged, so the selection bar and detail panel
        // hide at once.
        _items = _all = [];
        SelectionChanged();
        ExtrasButton.Visibility = DupView ? Visibility.Visible : Visibility.Collapsed;
        _loading = DupView ? LoadSets() : LoadNode(keep: false);
    }

    /// <summary>Loads the node's photos; with keep, a reload that holds on to the selection and
    /// thumbnails of the photos still there.</summary>
    async Task LoadNode(bool keep)
    {
        // The duplicates views have their own loader in LoadSets, and a keep reload is skipped
        // while AI results are shown.
        if (DupView || keep && _aiQuery != null) return;
        var key = _key;
        if (!keep) ShowPlaceholder(L.T("Įkeliama…"));
        List<PhotoItem> list;
        try { list = await Task.Run(() => Library.Load(_db, key)); }
        catch (Exception ex)
        {
            if (_key == key) ShowPlaceholder(L.T("Nepavyko įkelti: ") + ex.Message);
            return;
        }
        if (_key != key) return;
        // Photos that are still present by id keep their loaded thumbnail and their selection.
        var old = _all.ToDictionary(p => p.Id);
        foreach (var p in list)
            if (old.TryGetValue(p.Id, out var o))
            {
                if (o.RawThumb is { } t) p.Adopt(t);
                p.IsSelected = o.IsSelected;
            }
        _all = list;
        ApplyFilter();
    }

    NavNode? NodeOf(object sender) => (sender as FrameworkElement)?.DataContext as NavNode;

    void NavExplore_Click(object sender, RoutedEventArgs e)
    {
        // The folder is quoted so that a path containing spaces reaches explorer as one argument.
        if (NodeOf(sender)?.FolderPath is { } dir) Process.Start("explorer.exe", $"\"{dir}\"");
    }

    void NavRemove_Click(object sender, RoutedEventArgs e)
    {
        if (NodeOf(sender)?.FolderPath is not { } root) return;
        if (MessageBox.Show(this, L.F("Pašalinti „{0}“ iš bibliotekos?\n\nFailai lieka savo vietoje; pašalinamas tik indeksas ir miniatiūrų podėlis.", root),
                L.T("Pašalinti aplanką"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // RemoveRoot returns the ids of the forgotten photos, so the AI service can drop their
        // entries too.
        _ai.Forget(Library.RemoveRoot(_db, root));
        RefreshTree();
        // If "all" is shown it is reloaded in place; otherwise "all" is selected, because the
        // current node may have been under the removed root.
        if (_key == "all") _ = LoadNode(keep: true);
        else Select("all");
    }

    // ============================ the grid ============================

    int PerRow() => Math.Max(1, (int)((Rows.ActualWidth - 30) / ViewSettings.I.CellSize));

    void Rows_SizeChanged(object sender, SizeChangedEventArgs e) => Relayout();

    void Relayout()
    {
        // Re-lays out only when the tile count changes and there is something to show.
        if (PerRow() != _perRow && _items.Count > 0) ShowRows();
    }

    void View_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips layout for combo box changes that happen before the window has loaded.
        if (IsLoaded) ShowRows();
    }

    /// <summary>Lays the shown items out as rows, or a placeholder when there are none.</summary>
    void ShowRows()
    {
        _perRow = PerRow();
        // The combo boxes' SelectedIndex is cast to the enums, so the item order must match Group
        // (Month, Day, Year, Folder, None) and Sort (Newest, Oldest, Name, Largest). For example,
        // index 1 in GroupBox is Group.Day.
        Rows.ItemsSource = DupView && _aiQuery == null ? Library.Sets(_items, _perRow)
            : _aiQuery != null ? Library.Layout([(L.F("Pagal turinį: „{0}“", _aiQuery), _items)], _perRow)
            : Library.Rows(_items, (Library.Group)GroupBox.SelectedIndex, (Library.Sort)SortBox.SelectedIndex, _perRow);
        Placeholder.Visibility = Visibility.Collapsed;
        // Placeholder priority: no roots, then scanning with nothing loaded, then a search with no
        // match, then an empty node.
        if (_items.Count == 0)
        {
            if (_db.Roots().Count == 0)
                ShowPlaceholder(L.T("Pridėkite nuotraukų aplankus"), L.T("BELSAVEL Photo suindeksuoja pridėtus aplankus, sugrupuoja nuotraukas pagal fotografavimo datą ir randa dublikatus. Tik internete esančios OneDrive nuotraukos neatsisiunčiamos."));
            else if (_scans > 0 && _all.Count == 0) ShowPlaceholder(L.T("Skenuojama…"));
            else if (SearchBox.Text.Trim().Length > 0) ShowPlaceholder(L.T("Nieko nerasta"));
            else ShowPlaceholder(L.T(DupView ? "Dublikatų nerasta" : "Čia nieko nėra"));
        }
        ShowStatus();
        SelectionChanged();
    }

    void ShowPlaceholder(string title, string text = "")
    {
        // Clears the rows so the placeholder is the only thing shown.
        Rows.ItemsSource = null;
        PlaceholderTitle.Text = title;
        PlaceholderText.Text = text;
        Placeholder.Visibility = Visibility.Visible;
    }

    void ShowStatus()
    {
        var size = Util.Size(_items.Sum(p => p.Size));
        // The mode is checked in order: AI results, duplicates, a text filter, plain. For example,
        // items in sets 1, 1 and 2 show 2 sets and 3 files, with the freeable size being the sizes
        // of the non-best copies.
        StatusText.Text = _aiQuery != null
            ? L.F("Rasta pagal turinį: {0:N0} iš {1:N0} · geriausiai atitinkančios viršuje", _items.Count, _all.Count)
            : DupView ? L.F("Rinkiniai: {0:N0} · failai: {1:N0} · galima atlaisvinti {2}",
                            _items.Select(p => p.GroupNo).Distinct().Count(), _items.Count, Util.Size(Library.Freeable(_items)))
            : FilterText.Length > 0 ? L.F("Rasta {0:N0} iš {1:N0} · {2}", _items.Count, _all.Count, size)
            : L.F("Elementai: {0:N0} · {1}", _items.Count, size);
    }

    void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Multiselect = true, Title = L.T("Pridėti nuotraukų aplankus") };
        if (d.ShowDialog(this) == true) AddFolders(d.FolderNames, startup: false);
    }

    /// <summary>Adds new roots to the library, scans them in the background and shows the last
    /// one; at start the scan of every root follows, so none is started here.</summary>
    void AddFolders(IReadOnlyList<string> paths, bool startup)
    {
        // ToList forces AddRoot for every path; a path the library already has is left out of the
        // result.
        var added = paths.Where(p => Library.AddRoot(_db, p)).ToList();
        // At startup the function returns before any message, selection or scan.
        if (startup) return;
        if (added.Count < paths.Count)
            MessageBox.Show(this, L.T("Šis aplankas jau yra bibliotekoje."), L.T("Pridėti aplanką"), MessageBoxButton.OK, MessageBoxImage.Information);
        if (added.Count == 0) return;
        RefreshTree();
        Select("root:" + added[^1]);
        Scan(added);
    }

    void Rescan_Click(object sender, RoutedEventArgs e) => Scan(_db.Roots());

    void Theme_Click(object sender, RoutedEventArgs e)
    {
        var next = App.Theme == "light" ? "dark" : "light";
        App.ApplyTheme(next);
        // A theme that cannot be saved is logged and still applies for this session.
        try { File.WriteAllText(App.ThemeFile, next); } catch (Exception ex) { Db.Log("theme not saved: " + ex.Message); }
    }

    void Settings_Click(object sender, RoutedEventArgs e) => new SettingsDialog(_ai, Version) { Owner = this }.ShowDialog();

    // ============================ search ============================

    void SetSearchHint()
    {
        SearchHint.Text = AiToggle.IsChecked == true
            ? L.T("Aprašykite, kas nuotraukoje: „automobilis prie namo“, „dokumentas“…")
            : L.T("Paieška pagal pavadinimą, aplanką ar datą (Ctrl+F)");
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SetSearchHint();
        // In AI mode, typing does not filter and the search waits for Enter; clearing the text
        // falls through and shows every photo again.
        if (AiToggle.IsChecked == true && SearchBox.Text.Trim().Length > 0) return;
        _aiQuery = null;
        ApplyFilter();
    }

    async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && AiToggle.IsChecked == true) await AiSearch();
    }

    void AiToggle_Changed(object sender, RoutedEventArgs e)
    {
        SetSearchHint();
        // Toggling discards the AI results. FilterText is empty in AI mode, so ApplyFilter then
        // shows the whole node.
        _aiQuery = null;
        ApplyFilter();
    }

    /// <summary>The search text, unless it is for the AI.</summary>
    string FilterText => AiToggle.IsChecked == true ? "" : SearchBox.Text.Trim();

    /// <summary>Shows the node's photos, filtered by the search text.</summary>
    void ApplyFilter()
    {
        // With no text, _items is the same list object as _all.
        _items = FilterText.Length == 0 ? _all : Library.Filter(_all, FilterText);
        ShowRows();
    }

    async Task AiSearch()
    {
        var query = SearchBox.Text.Trim();
        if (query.Length == 0) return;
        var scope = _all;
        ShowPlaceholder(L.T("Ieškoma pagal turinį…"));
        try
        {
            var hits = await Task.Run(() => _ai.Search(query, scope.Select(p => p.Id).ToList()));
            if (scope != _all) return;
            var byId = scope.ToDictionary(p => p.Id);
            // The hits keep the search's ranking, and each id is looked up in the scope that was
            // searched.
            _items = hits.Select(h => byId[h.id]).ToList();
            _aiQuery = query;
            ShowRows();
        }
        catch (Exception ex) { ShowPlaceholder(L.T("Paieška pagal turinį nepavyko: ") + ex.Message); }
    }

    // ============================ selection ============================

    List<PhotoItem> Selected() => _items.Where(p => p.IsSelected).OrderBy(p => p.Index).ToList();

    void Tile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PhotoItem it) return;
        if (e.ClickCount == 2) { OpenFiles([it]); return; }
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Shift selects the inclusive Index range between the anchor and the clicked tile, keeping
        // other selected tiles only with Ctrl; the anchor itself stays put. For example, anchor 3
        // and a click on 7 select 3 through 7.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _anchor != null)
        {
            int a = Math.Min(_anchor.Index, it.Index), b = Math.Max(_anchor.Index, it.Index);
            foreach (var p in _items) p.IsSelected = p.Index >= a && p.Index <= b || ctrl && p.IsSelected;
        }
        else
        {
            if (ctrl) it.IsSelected = !it.IsSelected;
            else foreach (var p in _items) p.IsSelected = p == it;
            // Plain and Ctrl clicks move the anchor; Shift clicks do not.
            _anchor = it;
        }
        SelectionChanged();
    }

    void SelectAll_Click(object sender, RoutedEventArgs e) => SelectWhere(_ => true);
    void ClearSelection_Click(object sender, RoutedEventArgs e) => SelectWhere(_ => false);

    void SelectExtras_Click(object sender, RoutedEventArgs e)
    {
        // Computed over the shown items only, so in a filtered view the best copy is chosen among
        // the copies that are shown.
        var extras = Library.Extras(_items).ToHashSet();
        SelectWhere(extras.Contains);
    }

    void SelectWhere(Func<PhotoItem, bool> pick)
    {
        foreach (var p in _items) p.IsSelected = pick(p);
        SelectionChanged();
    }

    /// <summary>The selection bar and the detail panel follow the selection.</summary>
    void SelectionChanged()
    {
        var sel = Selected();
        int cloud = sel.Count(p => p.Cloud);
        SelectionBar.Visibility = sel.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectionText.Text = L.F("Pažymėta: {0:N0} · {1}", sel.Count, Util.Size(sel.Sum(p => p.Size)))
            + (cloud > 0 ? L.F(" · iš jų tik internete: {0:N0}", cloud) : "");
        DeleteButton.Content = L.T(cloud > 0 ? "Ištrinti" : "Ištrinti (į šiukšlinę)");
        Detail.Visibility = sel.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
        if (sel.Count != 1) return;
        Detail.DataContext = sel[0];
        // The camera is read from the database each time exactly one photo is selected.
        DetailCamera.Text = Library.Camera(_db, sel[0].Id) ?? "";
    }

    void Open_Click(object sender, RoutedEventArgs e) => OpenFiles(Selected());

    static void OpenFiles(IEnumerable<PhotoItem> items)
    {
        // A file that fails to open is logged and the remaining files are still opened.
        foreach (var p in items)
            try { Process.Start(new ProcessStartInfo(p.Path) { UseShellExecute = true }); }
            catch (Exception ex) { Db.Log("open failed: " + ex.Message); }
    }

    void Explore_Click(object sender, RoutedEventArgs e)
    {
        // Reveals the first selected photo in grid order.
        if (Selected().FirstOrDefault() is { } p) Process.Start("explorer.exe", $"/select,\"{p.Path}\"");
    }

    void CopyPath_Click(object sender, RoutedEventArgs e) =>
        Clipboard.SetText(string.Join(Environment.NewLine, Selected().Select(p => p.Path)));

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl must be the only modifier. While a text box has focus, Ctrl+A and Delete keep their
        // normal text behaviour.
        bool ctrl = Keyboard.Modifiers == ModifierKeys.Control, typing = e.OriginalSource is TextBox;
        if (e.Key == Key.F5) Scan(_db.Roots());
        else if (ctrl && e.Key == Key.F) SearchBox.Focus();
        else if (e.Key == Key.Escape) SelectWhere(_ => false);
        else if (!typing && ctrl && e.Key == Key.A) SelectWhere(_ => true);
        else if (!typing && e.Key == Key.Delete) Delete_Click(sender, e);
        else return;
        // Only the handled keys are marked handled, so every other key reaches its control.
        e.Handled = true;
    }

    /// <summary>Drops photos that are gone from the view and the library.</summary>
    void RemoveGone(List<PhotoItem> gone)
    {
        var ids = gone.Select(p => p.Id).ToList();
        Library.Forget(_db, ids);
        _ai.Forget(ids);
        var set = gone.ToHashSet();
        // Items are removed by reference from both lists before the rows and counts are rebuilt.
        _all = _all.Where(p => !set.Contains(p)).ToList();
        _items = _items.Where(p => !set.Contains(p)).ToList();
        ShowRows();
        RefreshTree();
    }

    void Delete_Click(object sender, RoutedEventArgs e)
    {
        var sel = Selected();
        if (sel.Count == 0) return;
        var msg = sel.Count == 1 ? L.F("Perkelti „{0}“ į šiukšlinę?", sel[0].Name) : L.F("Perkelti į šiukšlinę failų: {0:N0}?", sel.Count);
        // WholeSets looks at the shown items and warns when some set would lose every copy.
        if (DupView && Library.WholeSets(_items) is var whole and > 0)
            msg += L.F("\n\nDėmesio: rinkinių, kuriuose pažymėtos visos kopijos: {0:N0}. Tų nuotraukų neliktų nė vienos kopijos.", whole);
        if (sel.Any(p => p.Cloud)) msg += L.T("\n\nOneDrive failai bus pašalinti ir iš OneDrive (pateks į OneDrive šiukšlinę).");
        if (MessageBox.Show(this, msg, L.T("Ištrinti"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        Shell.Recycle(new WindowInteropHelper(this).Handle, sel.Select(p => p.Path));
        var gone = sel.Where(p => !File.Exists(p.Path)).ToList();
        RemoveGone(gone);
        if (gone.Count < sel.Count)
            MessageBox.Show(this, L.F("Neištrinta failų: {0:N0}.", sel.Count - gone.Count), L.T("Ištrinti"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    async void Move_Click(object sender, RoutedEventArgs e)
    {
        var sel = Selected();
        if (sel.Count == 0) return;
        // A missing or unreadable setting leaves last at 0.
        int.TryParse(_db.GetSetting("move.structure"), out var last);
        var dlg = new MoveDialog(sel, _db.GetSetting("move.dest"), last) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        string dest = dlg.Destination;
        var structure = dlg.Structure;
        _db.SetSetting("move.dest", dest);
        _db.SetSetting("move.structure", ((int)structure).ToString());
        // The move runs on the thread pool, and its progress count is marshalled back to the
        // status bar.
        var res = await Task.Run(() => FileOps.Move(sel, dest, structure,
            n => Dispatcher.BeginInvoke(() => StatusText.Text = L.F("Perkeliama {0:N0} iš {1:N0}…", n, sel.Count))));
        // The database rows and the items take their new paths before anything is reloaded.
        Library.Moved(_db, res.Moved);
        // A destination that is under no root is offered as a new root, and AddFolders then
        // selects and scans it; otherwise the tree and node are refreshed in place.
        if (!_db.Roots().Any(r => Util.Under(dest, r))
            && MessageBox.Show(this, L.F("Aplanko „{0}“ bibliotekoje dar nėra. Pridėti, kad perkeltos nuotraukos liktų matomos?", dest),
                   L.T("Perkelti"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            AddFolders([dest], startup: false);
        else
        {
            RefreshTree();
            await LoadNode(keep: true);
        }
        if (res.Errors.Count > 0)
            MessageBox.Show(this, L.F("Perkelta: {0:N0}, nepavyko: {1:N0}\n\n", res.Moved.Count, res.Errors.Count) + string.Join("\n", res.Errors),
                L.T("Perkelti"), MessageBoxButton.OK, MessageBoxImage.Warning);
        else StatusText.Text = L.F("Perkelta failų: {0:N0} → {1}", res.Moved.Count, dest);
    }

    // ============================ duplicates ============================

    async Task LoadSets()
    {
        var key = _key;
        ShowPlaceholder(L.T("Ieškoma dublikatų…"));
        Action<string> status = s => Dispatcher.BeginInvoke(() => ProgressText.Text = s);
        try
        {
            // The exact or similar search returns a map from photo id to set number, and LoadSets
            // turns it into items carrying their set numbers.
            var sets = await Task.Run(() => Library.LoadSets(_db,
                key == Library.Exact ? Duplicates.FindExact(_db, status) : Duplicates.FindSimilar(_db, status)));
            ProgressText.Text = "";
            // The progress text is cleared first, then a result is dropped if another node was
            // selected while the search ran.
            if (_key != key) return;
            _all = sets;
            ApplyFilter();
        }
        catch (Exception ex) { if (_key == key) ShowPlaceholder(L.T("Nepavyko įkelti: ") + ex.Message); }
    }
}
