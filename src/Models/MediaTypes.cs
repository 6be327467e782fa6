using System.IO;

namespace ImportMediaPro.Models;

/// <summary>
/// Picture/video extension sets the scanner classifies and the importer
/// copies. Matching is case-insensitive throughout.
/// </summary>
public static class MediaTypes
{
    /// <summary>
    /// Sets are checked in order Raw, Jpeg, Image, Video, so an extension must appear in only one
    /// of them to classify predictably.
    /// </summary>
    private static readonly HashSet<string> Raw = new(StringComparer.OrdinalIgnoreCase)
    {
        ".arw", ".srf", ".sr2", ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".raf", ".orf",
        ".rw2", ".pef", ".dng", ".srw", ".x3f", ".3fr", ".fff", ".iiq", ".raw", ".rwl",
        ".mos", ".erf", ".kdc",
    };

    private static readonly HashSet<string> Jpeg = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe",
    };

    private static readonly HashSet<string> Image = new(StringComparer.OrdinalIgnoreCase)
    {
        ".heic", ".heif", ".hif", ".tif", ".tiff", ".png", ".gif", ".bmp", ".psd", ".webp",
        ".avif", ".jxl",
    };

    private static readonly HashSet<string> Video = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".m4v", ".avi", ".mts", ".m2ts", ".mpg", ".mpeg", ".3gp", ".wmv",
        ".mkv",
    };

    /// <summary>
    /// One ordered chain `Raw → Jpeg → Image → Video`, first match wins.
    /// Returns null for an extension none of the four sets claims.
    /// </summary>
    public static MediaKind? Classify(string path)
    {
        // The extension includes the dot and is empty for a file without one; no set contains an
        // empty string, so such files return null.
        var ext = Path.GetExtension(path);
        if (Raw.Contains(ext)) return MediaKind.Raw;
        if (Jpeg.Contains(ext)) return MediaKind.Jpeg;
        if (Image.Contains(ext)) return MediaKind.Image;
        if (Video.Contains(ext)) return MediaKind.Video;
        // Null means the file is not media and should be left out by callers.
        return null;
    }
}
