using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace PhotoManage;

/// <summary>
/// Windows shell access: photo properties the same way Windows Explorer reads
/// them, shell thumbnails, and the Recycle Bin.
/// </summary>
public static class Shell
{
    /// <summary>
    /// Passed by ref as the riid of SHCreateItemFromParsingName, so the object handed back answers
    /// to IShellItem2. It must equal the Guid on the IShellItem2 interface below, or the casts in
    /// ReadMeta fail.
    /// </summary>
    private static Guid IID_IShellItem2 = new("7e9fb0d3-919f-4307-ab2e-9b1860310c93");

    /// <summary>
    /// With this flag the shell returns only a real thumbnail and gives no icon in its place. A
    /// file without one ends as a failing HRESULT in LastHr and a null result.
    /// </summary>
    private const int SIIGBF_THUMBNAILONLY = 0x08;

    /// <summary>
    /// SHFileOperation function code for delete. With FOF_ALLOWUNDO it sends the files to the
    /// Recycle Bin.
    /// </summary>
    private const uint FO_DELETE = 3;
    private const int FOF_NOCONFIRMATION = 0x10;
    private const int FOF_ALLOWUNDO = 0x40;

    // Property keys read through the shell. DateTaken is what Explorer calls
    // "Date taken", which is why it comes first.
    //   14B81DA1-0135-4D31-96D9-6CBFC9671A99,36867  PKEY_Photo_DateTaken
    //   14B81DA1-0135-4D31-96D9-6CBFC9671A99,272    PKEY_Photo_CameraModel
    //   6444048F-4C8B-11D1-8B70-080036B11A03,3/4    PKEY_Image_Dimensions
    //   2E4B640D-5019-46D8-8881-55414CC5CAA0,100    PKEY_Media_DateEncoded
    //   64440491-4C8B-11D1-8B70-080036B11A03,3/4    PKEY_Video_Dimensions
    private static PROPERTYKEY PK_DateTaken = new("14B81DA1-0135-4D31-96D9-6CBFC9671A99", 36867);
    private static PROPERTYKEY PK_CameraModel = new("14B81DA1-0135-4D31-96D9-6CBFC9671A99", 272);
    private static PROPERTYKEY PK_ImageWidth = new("6444048F-4C8B-11D1-8B70-080036B11A03", 3);
    private static PROPERTYKEY PK_ImageHeight = new("6444048F-4C8B-11D1-8B70-080036B11A03", 4);
    private static PROPERTYKEY PK_DateEncoded = new("2E4B640D-5019-46D8-8881-55414CC5CAA0", 100);
    private static PROPERTYKEY PK_VideoWidth = new("64440491-4C8B-11D1-8B70-080036B11A03", 3);
    private static PROPERTYKEY PK_VideoHeight = new("64440491-4C8B-11D1-8B70-080036B11A03", 4);

    /// <summary>
    /// Pack = 4 matches the native PROPERTYKEY: a 16-byte GUID and a 4-byte pid, 20 bytes in all,
    /// passed by reference to the shell.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct PROPERTYKEY
    {
        public Guid fmtid;
        public uint pid;
        public PROPERTYKEY(string g, uint p) { fmtid = new Guid(g); pid = p; }
    }

    /// <summary>A shell object. Owns its COM reference, so it must be disposed.</summary>
    public sealed class Item : IDisposable
    {
        internal object? Com;
        public void Dispose()
        {
            // Clearing the field makes a second Dispose do nothing. Without it the same reference
            // would be released twice.
            if (Com != null) { Marshal.ReleaseComObject(Com); Com = null; }
        }
    }

    /// <summary>Per-file values read through the shell.</summary>
    public record struct Meta(DateTime? Taken, int Width, int Height, string? Camera);

    /// <summary>
    /// Last HResult from a shell call that does not return failure by throwing
    /// (currently <see cref="Thumbnail(Item,int,int)"/>). Zero means success.
    /// </summary>
    public static int LastHr;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path, IntPtr pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out object ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr h);

    public static Item? Open(string path)
    {
        // Any non-negative HRESULT counts as success, S_FALSE included. A null object still yields
        // null, so callers never get an Item with no Com.
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref IID_IShellItem2, out var o) >= 0 && o != null)
            return new Item { Com = o };
        return null;
    }

    public static Meta ReadMeta(Item item, bool video)
    {
        var s = (IShellItem2)item.Com!;
        DateTime? taken = null;
        // GetFileTime fails when the file has no such property. A zero FILETIME is also treated as
        // no date.
        if (s.GetFileTime(ref PK_DateTaken, out var ft) >= 0 && ft > 0) taken = SafeTime(ft);
        // The encoded date as a last resort, for video only.
        if (taken == null && video && s.GetFileTime(ref PK_DateEncoded, out ft) >= 0 && ft > 0) taken = SafeTime(ft);
        // Dimensions: a video's own first, the image ones when those are missing.
        uint w = 0, h = 0;
        if (video)
        {
            // Return codes are ignored here. A zero width, from a missing property, is what
            // triggers the image-dimension fallback below.
            s.GetUInt32(ref PK_VideoWidth, out w);
            s.GetUInt32(ref PK_VideoHeight, out h);
        }
        // Only the width is tested, so the height is always read from the same property set as the
        // width.
        if (w == 0) { s.GetUInt32(ref PK_ImageWidth, out w); s.GetUInt32(ref PK_ImageHeight, out h); }

        string? camera = null;
        // A property that is present but only blanks trims to empty and ends up as a null Camera.
        if (s.GetString(ref PK_CameraModel, out var c) >= 0) camera = c?.Trim();

        return new Meta(taken, (int)w, (int)h, string.IsNullOrEmpty(camera) ? null : camera);
    }

    // Dates before 1971 (such as the 1601 of a missing date) or more than two
    // days in the future count as no date.
    private static DateTime? SafeTime(long ft)
    {
        try
        {
            // FromFileTimeUtc throws for negative or out-of-range values. The catch turns those
            // into no date.
            var d = DateTime.FromFileTimeUtc(ft).ToLocalTime();
            // Example: a FILETIME of 1 is 1601-01-01 UTC, which fails the 1971 test. A date three
            // days from now fails the two-day margin.
            return d.Year >= 1971 && d <= DateTime.Now.AddDays(2) ? d : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The Explorer thumbnail (IShellItemImageFactory). Returns null when the
    /// shell cannot produce one.
    /// </summary>
    /// <param name="flags">SIIGBF_* flags; the default asks for a thumbnail only.</param>
    public static BitmapSource? Thumbnail(Item item, int px, int flags = SIIGBF_THUMBNAILONLY)
    {
        var f = (IShellItemImageFactory)item.Com!;
        // The same px is asked for both sides of the requested size.
        var hr = f.GetImage(new SIZE { cx = px, cy = px }, flags, out var hbmp);
        // Set on every call, success included, so it always reflects the latest Thumbnail call.
        LastHr = hr;
        if (hr < 0 || hbmp == IntPtr.Zero) return null;
        try
        {
            var src = Imaging.CreateBitmapSourceFromHBitmap(
                hbmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // A frozen BitmapSource can be handed from the thread that made it to the UI thread.
            src.Freeze();
            return src;
        }
        finally { DeleteObject(hbmp); }    // CreateBitmapSourceFromHBitmap copies
    }

    /// <summary>
    /// COM calls go by vtable slot, so these methods must stay in this exact order, used or not.
    /// Removing or reordering one shifts GetFileTime, GetString and GetUInt32 onto the wrong slots.
    /// </summary>
    [ComImport, Guid("7e9fb0d3-919f-4307-ab2e-9b1860310c93"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem2
    {
        [PreserveSig] int BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int GetParent(out IntPtr ppsi);
        [PreserveSig] int GetDisplayName(int sigdn, out IntPtr name);
        [PreserveSig] int GetAttributes(uint mask, out uint attrs);
        [PreserveSig] int Compare(IntPtr psi, uint hint, out int order);
        [PreserveSig] int GetPropertyStore(int flags, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int GetPropertyStoreWithCreateObject(int flags, IntPtr punk, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int GetPropertyStoreForKeys(IntPtr keys, uint cKeys, int flags, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int GetPropertyDescriptionList(ref PROPERTYKEY key, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int Update(IntPtr pbc);
        [PreserveSig] int GetProperty(ref PROPERTYKEY key, IntPtr ppropvar);
        [PreserveSig] int GetCLSID(ref PROPERTYKEY key, out Guid clsid);
        [PreserveSig] int GetFileTime(ref PROPERTYKEY key, out long ft);
        [PreserveSig] int GetInt32(ref PROPERTYKEY key, out int i);
        [PreserveSig] int GetString(ref PROPERTYKEY key, [MarshalAs(UnmanagedType.LPWStr)] out string? s);
        [PreserveSig] int GetUInt32(ref PROPERTYKEY key, out uint ui);
        [PreserveSig] int GetUInt64(ref PROPERTYKEY key, out ulong ull);
        [PreserveSig] int GetBool(ref PROPERTYKEY key, out int b);
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// SIZE is passed by value, as the native signature takes it.
        /// </summary>
        [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    // Shell32 file operations
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;            // FO_*
        /// <summary>
        /// Points at unmanaged memory that the caller allocates and frees.
        /// </summary>
        public IntPtr pFrom;          // double-null terminated list of paths
        public IntPtr pTo;
        /// <summary>
        /// The native field is a 16-bit WORD, so FOF_* values are narrowed to ushort.
        /// </summary>
        public ushort fFlags;         // FOF_*
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public IntPtr lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; }

    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCT op);

    /// <summary>
    /// Moves files to the Recycle Bin without the shell's own confirmation.
    /// owner is the owner window of the shell's dialogs (or IntPtr.Zero for none).
    /// </summary>
    public static bool Recycle(IntPtr owner, IEnumerable<string> paths)
    {
        // Example: paths "a.jpg" and "b.jpg" give "a.jpg\0b.jpg\0\0". The extra null ends the
        // list. An empty sequence gives just "\0\0".
        var list = string.Join("\0", paths) + "\0\0";
        // Two bytes per UTF-16 char. The length already counts both terminating nulls.
        var ptr = Marshal.AllocHGlobal(list.Length * 2);
        try
        {
            Marshal.Copy(list.ToCharArray(), 0, ptr, list.Length);
            int flags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION;
            var op = new SHFILEOPSTRUCT { hwnd = owner, wFunc = FO_DELETE, pFrom = ptr, fFlags = (ushort)flags };
            var rc = SHFileOperationW(ref op);
            // A zero return alone is not enough. If the user cancels part way through, the call
            // can still return 0 with fAnyOperationsAborted set.
            return rc == 0 && !op.fAnyOperationsAborted;
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }
}
