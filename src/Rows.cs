namespace PhotoManage;

/// <summary>A group header row in the grid: title, subtitle and the photos it heads.</summary>
public sealed class HeaderRow
{
    /// <summary>
    /// Title and Sub have no defaults, so creators must set them.
    /// </summary>
    public string Title { get; init; }
    public string Sub { get; init; }
    public List<PhotoItem> Items { get; init; }
}

/// <summary>A plain row of photos in the grid.</summary>
public sealed class PhotoRow
{
    /// <summary>
    /// The photos shown in this row, in display order.
    /// </summary>
    public List<PhotoItem> Items { get; init; }
}
