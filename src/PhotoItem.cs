using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace PhotoManage;

/// <summary>
/// One photo tile. <see cref="Thumb"/> asks for a decode the first time the grid
/// realizes the tile and raises PropertyChanged when it's ready.
/// </summary>
public sealed class PhotoItem : INotifyPropertyChanged
{
    public long Id, Taken, Size, GKey;
    public int TakenSrc, Kind, W, H, Index, GroupNo;
    public bool Cloud, Requested, ThumbFailed;
    /// <summary>Image embedding, when known.</summary>
    public float[]? Vec;
    public static Action<PhotoItem>? ThumbRequested;
    public string Path { get; set; }
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path)!;
    public string Ext => System.IO.Path.GetExtension(Path).TrimStart('.').ToUpperInvariant();
    public DateTime Date => Util.FromSec(Taken);
    public bool IsVideo => Kind == 1;
    public bool IsCloud => Cloud;
    /// <summary>
    /// With GroupNo zero or below, only the file name is shown; otherwise the parent folder and
    /// size are added.
    /// </summary>
    public string Caption => GroupNo <= 0 ? Name : $"{System.IO.Path.GetFileName(Folder)}\\{Name} · {Util.Size(Size)}";

    /// <summary>Hover tooltip: the path, when it was taken (and where that date came from), size and
    /// dimensions, plus a note for cloud-only files.</summary>
    public string Tip =>
        $"{Path}\n{Date:yyyy-MM-dd HH:mm}{(TakenSrc switch { 1 => "", 2 => L.T(" (iš failo pavadinimo)"), _ => L.T(" (failo data)") })} · {Util.Size(Size)}{(W > 0 ? $" · {W}×{H}" : "")}{(Cloud ? L.T(" · tik internete") : "")}";

    /// <summary>Thumbnail image. The first get asks for a decode through <see cref="ThumbRequested"/> and returns null.</summary>
    public ImageSource? Thumb
    {
        get
        {
            // Requested stops repeated getter calls from queueing the same decode twice;
            // ThumbFailed stops a failed file from being asked for again on every redraw.
            if (_thumb is null && !ThumbFailed && !Requested)
                ThumbRequested?.Invoke(this);
            return _thumb;
        }
    }

    public bool HasThumb => _thumb is not null;
    public ImageSource? RawThumb => _thumb;
    /// <summary>
    /// Adopt and DropThumb change the image without raising PropertyChanged and without touching
    /// Requested.
    /// </summary>
    public void Adopt(ImageSource s) => _thumb = s;
    ImageSource? _thumb;

    /// <summary>
    /// Clearing Requested and raising Thumb lets the grid re-read the property and show the image.
    /// </summary>
    public void SetThumb(ImageSource s) { _thumb = s; Requested = false; On(nameof(Thumb)); }
    public void DropThumb() => _thumb = null;
    /// <summary>
    /// Raising Thumb with _thumb still null makes the next get send a new decode request.
    /// </summary>
    public void Retry() { Requested = false; On(nameof(Thumb)); }

    bool _sel;
    public bool IsSelected { get => _sel; set { if (_sel != value) { _sel = value; On(nameof(IsSelected)); } } }

    public event PropertyChangedEventHandler? PropertyChanged;
    void On(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
