using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
namespace ImportMediaPro.Services;
/// <summary>
/// Asks the Windows shell for a file's thumbnail, the same one Explorer shows. Returns null when the shell
/// cannot give one — the caller keeps the source's own thumbnail then.
/// </summary>
internal static class ShellThumbnail
{
    [StructLayout(LayoutKind.Sequential)] private struct Size { public int cx, cy; }

    /// <summary>
    /// The GUID must match the shell's IShellItemImageFactory interface exactly, or the cast in
    /// SHCreateItemFromParsingName fails.
    /// </summary>
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig keeps a failing HRESULT as a return value, so a file with no thumbnail gives
        /// null instead of throwing.
        /// </summary>
        [PreserveSig] int GetImage(Size size, int flags, out IntPtr phbm);
    }

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, which the outer catch turns
    /// into null.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string path, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);

    /// <summary>A <paramref name="size"/> px thumbnail of <paramref name="path"/> as Explorer would draw it, or null.</summary>
    public static BitmapSource? Get(string path, int size)
    {
        try
        {
            SHCreateItemFromParsingName(path, IntPtr.Zero,
                typeof(IShellItemImageFactory).GUID, out var factory);
            try
            {
                // Flag 0x1 allows a larger image than asked for, so the result may exceed size px;
                // any nonzero HRESULT means no bitmap.
                if (factory.GetImage(new Size { cx = size, cy = size }, 0x1 /*SIIGBF_BIGGERSIZEOK*/ , out var hbm) != 0)
                    return null;
                // The HBITMAP is unmanaged and must be freed once WPF has copied it, on success or
                // failure.
                try
                {
                    // Frozen so the caller can hand it across threads.
                    var source = Imaging.CreateBitmapSourceFromHBitmap(hbm, IntPtr.Zero, Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();
                    return source;
                }
                finally { DeleteObject(hbm); }
            }
            finally { Marshal.ReleaseComObject(factory); }
        }
        catch { return null; }
    }
}
