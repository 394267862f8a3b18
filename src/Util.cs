/*
 * Shared helpers for the photo manager: extension sets that sort file names into photos and
 * videos, Unix-second conversions, month and day titles built from L.Culture and L.En, byte-size
 * formatting, reading dates from filename stamps, and folder containment checks.
 */
using Timer = System.Timers.Timer;

namespace PhotoManage;

public static class Util
{
  static readonly DateTime Epoch = new(1970, 1, 1);
  // span lookups allocate nothing (hot scan loop)
  public static readonly HashSet<string> PhotoExt = new(StringComparer.OrdinalIgnoreCase)
  {
    ".jpg", ".jpeg", ".jpe", ".png", ".heic", ".heif", ".webp", ".avif", ".gif", ".bmp", ".tif", ".tiff",
    ".cr2", ".cr3", ".nef", ".arw", ".dng", ".orf", ".rw2", ".raf"
  };
  static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> PhotoL = PhotoExt.GetAlternateLookup<ReadOnlySpan<char>>();

  public static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase)
  {
    ".mp4", ".mov", ".avi", ".mkv", ".m4v", ".3gp", ".wmv", ".mts", ".m2ts", ".mpg", ".webm"
  };
  static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> VideoL = VideoExt.GetAlternateLookup<ReadOnlySpan<char>>();

  /// <summary>
  /// Same raw extensions as the end of PhotoExt, written as a quoted list for an SQL IN clause, so
  /// the two lists must change together.
  /// </summary>
  public const string RawExtSql = "('.cr2','.cr3','.nef','.arw','.dng','.orf','.rw2','.raf')";

  /// <summary>
  /// Fractional seconds are cut off, and the DateTime kind is ignored, e.g. 1970-01-02 00:00:00.9
  /// gives 86400.
  /// </summary>
  public static long ToSec(this DateTime d) => (long)(d - Epoch).TotalSeconds;
  public static DateTime FromSec(long s) => Epoch.AddSeconds(s);
  /// <summary>
  /// Packs year and month into one sortable number, e.g. March 2024 gives 202403.
  /// </summary>
  public static int Ym(this DateTime d) => d.Year * 100 + d.Month;

  public static string MonthName(int m)
  {
    var c = L.Culture;
    var s = c.DateTimeFormat.MonthNames[Math.Clamp(m, 1, 12) - 1];
    // Upper-cases only the first letter with the current culture, since some cultures give
    // lower-case month names; the clamp keeps the index between 0 and 11.
    return s.Length > 0 ? char.ToUpper(s[0], c) + s[1..] : s;
  }

  public static string DayName(DateTime d) => L.Culture.DateTimeFormat.GetDayName(d.DayOfWeek);
  public static string MonthTitle(DateTime d) => L.En ? $"{MonthName(d.Month)} {d.Year}" : $"{d.Year} m. {MonthName(d.Month)}";
  public static string YearTitle(int year) => L.En ? $"{year}" : $"{year} m.";
  public static string DayTitle(DateTime d) => $"{d:yyyy-MM-dd}, {DayName(d)}";

  public static string Size(long b)
  {
    if (b < 1024) return b + " B";
    double v = b / 1024.0;
    foreach (var u in new[] { "KB", "MB", "GB", "TB" })
    {
      // One decimal below 10, none above, e.g. 1536 gives "1.5 KB" and 15360 gives "15 KB".
      if (v < 1024) return v.ToString(v < 10 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture) + " " + u;
      v /= 1024;
    }
    return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " PB";
  }

  // filename date stamps: YYYY MM DD with optional hh mm ss
  static readonly System.Text.RegularExpressions.Regex NameDate = new(
    @"(?<![0-9])((?:19|20)[0-9]{2})[-_. ]?(0[1-9]|1[0-2])[-_. ]?(0[1-9]|[12][0-9]|3[01])(?:[-_ T.]?([01][0-9]|2[0-3])[-_.:]?([0-5][0-9])[-_.:]?([0-5][0-9])(?:[-_.]?[0-9]{1,3})?)?(?![0-9])",
    System.Text.RegularExpressions.RegexOptions.Compiled);
  public static DateTime? DateFromName(string name)
  {
    var m = NameDate.Match(name);
    if (!m.Success) return null;
    int y = int.Parse(m.Groups[1].Value), mo = int.Parse(m.Groups[2].Value), d = int.Parse(m.Groups[3].Value);
    // The pattern accepts day 31 in any month and years from 1900, so dates like 2023-02-31 and
    // years before 1990 or after next year are rejected here.
    if (y < 1990 || y > DateTime.Now.Year + 1 || d > DateTime.DaysInMonth(y, mo)) return null;
    int hh = 0, mi = 0, ss = 0;
    // Hours, minutes and seconds match together or not at all; a date-only stamp gives midnight.
    if (m.Groups[4].Success)
    {
      hh = int.Parse(m.Groups[4].Value); mi = int.Parse(m.Groups[5].Value); ss = int.Parse(m.Groups[6].Value);
    }
    return new DateTime(y, mo, d, hh, mi, ss);
  }

  // Folder-boundary containment: "C:\PhotosX" is NOT under "C:\Photos".
  // Correct for filesystem roots too (root already ends in separator)
  public static bool Under(string path, string root) =>
    path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
    && (path.Length == root.Length || root.EndsWith('\\') || path[root.Length] == '\\');

  public static bool IsMedia(ReadOnlySpan<char> ext) => PhotoL.Contains(ext) || VideoL.Contains(ext);

  // 0 = photo, 1 = video
  public static int KindOf(string ext) => VideoExt.Contains(ext) ? 1 : 0;
}
