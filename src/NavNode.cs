using System.ComponentModel;

namespace PhotoManage;

/// <summary>
/// One entry of the navigation tree: a header, a root or a folder, with its photo count.
/// </summary>
public sealed class NavNode : INotifyPropertyChanged
{
    public string Key { get; init; }
    public string Title { get; init; }
    public string? Glyph { get; init; }
    public bool IsHeader { get; init; }
    public bool IsRoot { get; init; }
    public string? FolderPath { get; init; }
    public int Count { get; set; }
    /// <summary>
    /// A zero or negative count shows as blank rather than "0".
    /// </summary>
    public string CountText => Count <= 0 ? "" : Count.ToString("N0");

    bool _exp;
    /// <summary>
    /// Raising only on a real change keeps two-way tree bindings from looping.
    /// </summary>
    public bool IsExpanded { get => _exp; set { if (_exp != value) { _exp = value; On(nameof(IsExpanded)); } } }

    bool _sel;
    public bool IsSelected { get => _sel; set { if (_sel != value) { _sel = value; On(nameof(IsSelected)); } } }

    public event PropertyChangedEventHandler? PropertyChanged;
    void On(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>
    /// Filled by whoever builds the tree; the list itself is never replaced.
    /// </summary>
    public List<NavNode> Children { get; } = new();
}
