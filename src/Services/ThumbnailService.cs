/*
 * Every decode is limited to the requested pixel width, frozen, and rotated by the orientation
 * value. Any exception on the embedded-preview or JPEG path falls through to the shell thumbnail.
 * FromBytes decodes caller-supplied JPEG bytes and returns null on failure.
 */
using System.IO;
using System.Windows.Media.Imaging;
using ImportMediaPro.Models;

namespace ImportMediaPro.Services;

// Thumbnails for the media view: ① the preview is already in the file → decode the JPEG bytes
// at the recorded offset ② JPEG → system decoder ③ everything else → shell.
public static class ThumbnailService
{
    public static BitmapSource? Load(string path, MediaKind kind, MediaInfo info, int size)
    {
        try
        {
            // The preview is used only when both offset and length are recorded and the length is
            // between 3 and 63,999,999 bytes, which bounds the buffer allocated below.
            if (info.PreviewOffset is long offset && info.PreviewLength is long len and > 2 and < 64_000_000)
            {
                var b = new byte[len];
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fs.Seek(offset, SeekOrigin.Begin);
                    // A file that ends before len bytes throws here, and the catch then sends the
                    // call on to the shell.
                    fs.ReadExactly(b);
                }
                // FF D8 is the JPEG start-of-image marker. Without it the code goes on to the JPEG
                // or shell path.
                if (b[0] == 0xFF && b[1] == 0xD8)
                    return Orient(Decode(new MemoryStream(b), size), info.Orientation);
            }
            if (kind == MediaKind.Jpeg)
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                return Orient(Decode(fs, size), info.Orientation);
            }
        }
        catch { }
        return ShellThumbnail.Get(path, size);
    }

    public static BitmapSource? FromBytes(byte[] jpeg, int orientation, int size)
    {
        if (jpeg == null) return null;
        try { return Orient(Decode(new MemoryStream(jpeg), size), orientation); } catch { return null; }
    }

    static BitmapSource Decode(Stream s, int size)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads all pixels during EndInit, so the caller can close the stream afterward.
        // Freeze allows use from other threads.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        bmp.DecodePixelWidth = size;
        bmp.StreamSource = s;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    static BitmapSource Orient(BitmapSource src, int orientation)
    {
        // Values 3, 6 and 8 rotate by 180, 90 and 270 degrees. Any other value, mirrored ones
        // included, leaves the image as it is.
        double angle = orientation switch { 3 => 180, 6 => 90, 8 => 270, _ => 0 };
        if (angle == 0) return src;
        var tb = new TransformedBitmap(src, new System.Windows.Media.RotateTransform(angle));
        tb.Freeze();
        return tb;
    }
}
