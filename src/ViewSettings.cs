using System.ComponentModel;

namespace PhotoManage;

/// <summary>
/// Viewer display settings: grid cell size and photo captions.
/// Both raise change notifications, so bindings pick them up immediately.
/// </summary>
public sealed class ViewSettings : INotifyPropertyChanged
{
    /// <summary>
    /// One shared instance that bindings and code both read.
    /// </summary>
    public static readonly ViewSettings I = new();

    private double _cell = 160;
    private bool _captions;

    /// <summary>Size of a grid cell. Changing it also refreshes <see cref="ImgSize"/>.</summary>
    public double CellSize
    {
        // ImgSize is computed from the cell, so every CellSize change must also announce ImgSize
        // or bound image boxes keep the old size.
        get => _cell; set { _cell = value; On(nameof(CellSize)); On(nameof(ImgSize)); }
    }

    /// <summary>The square of the image box inside a cell.</summary>
    public double ImgSize => _cell - 10;

    /// <summary>Whether a caption is drawn under each thumbnail. Off by default.</summary>
    public bool Captions
    {
        get => _captions; set { _captions = value; On(nameof(Captions)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void On(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
