/*
 * Gathers a destination folder and a dated subfolder structure for moving the given photos,
 * starting from the last choices passed in. Every edit and every browse calls Update. Update
 * enables OK only for a fully qualified path and previews where the first photo would land. It
 * also warns with the count and total size of the files that FileOps reports would need a
 * download.
 */
using System.IO;
using System.Windows;

namespace PhotoManage;

/// <summary>
/// Collects where to move the selection and which dated subfolder structure to use.
/// Shows a live preview of the first result and warns when cloud-only files would need a download.
/// </summary>
public partial class MoveDialog : Window
{
    private readonly IReadOnlyList<PhotoItem> _items;
    public string Destination => Dest.Text.Trim();
    /// <summary>
    /// SelectedIndex is -1 when nothing is chosen, and Math.Max maps that to the first structure.
    /// </summary>
    public FileOps.Structure Structure => (FileOps.Structure)Math.Max(0, Struct.SelectedIndex);

    public MoveDialog(IReadOnlyList<PhotoItem> items, string? lastDest, int lastStructure)
    {
        InitializeComponent();
        _items = items;
        Head.Text = L.F("Perkelti failų: {0:N0}", items.Count);
        Dest.Text = lastDest ?? "";
        Struct.SelectedIndex = lastStructure;
        Update();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFolderDialog
        {
            Title = L.T("Perkelti į aplanką"),
        };
        if (Directory.Exists(Destination)) d.InitialDirectory = Destination;
        if (d.ShowDialog(this) == true) Dest.Text = d.FolderName;
    }

    private void Changed(object sender, RoutedEventArgs e) => Update();

    private void Update()
    {
        // Change handlers can fire during InitializeComponent before Ok is assigned, so Update
        // waits until the controls exist.
        if (Ok is null) return;
        var dst = Destination;
        // C: has length 2 and fails, C:\Photos passes, and a relative path like Photos fails.
        Ok.IsEnabled = dst.Length > 2 && Path.IsPathFullyQualified(dst);
        if (!Ok.IsEnabled) { Preview.Text = ""; Warn.Visibility = Visibility.Collapsed; return; }
        var ex = _items[0];
        Preview.Text = L.T("Pavyzdys: ") + Path.Combine(dst, FileOps.SubFolder(ex.Date, Structure), ex.Name);

        var cloud = _items.Count(it => FileOps.MoveNeedsDownload(it, dst));
        Warn.Visibility = cloud > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (cloud > 0)
        {
            var cSize = _items.Where(it => FileOps.MoveNeedsDownload(it, dst)).Sum(it => it.Size);
            Warn.Text = L.F(
                "Tik internete esantys failai ({0:N0}, {1}) išeina iš savo OneDrive aplanko, todėl OneDrive juos pirma atsisiųs. Pasirinkite paskirtį tame pačiame OneDrive aplanke, ir failai bus perkelti be atsisiuntimo.",
                cloud, Util.Size(cSize));
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
