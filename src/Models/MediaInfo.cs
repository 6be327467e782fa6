namespace ImportMediaPro.Models;

/// <summary>
/// Per-file metadata the scanner reads in one pass. An unshot file (screenshot, edited
/// export) yields a <c>null</c> <see cref="ShotDate"/>.
/// </summary>
public sealed class MediaInfo
{
    /// <summary>The shot date, or null when the file's metadata carries none.</summary>
    public DateTime? ShotDate { get; set; }

    /// <summary>EXIF <c>Model</c> — the camera that shot the file.</summary>
    public string? CameraModel { get; set; }

    /// <summary>EXIF exposure bias, EV.</summary>
    public double? ExposureBias { get; set; }

    /// <summary>EXIF exposure time fraction for display, e.g. "1/250".</summary>
    public string? ExposureTime { get; set; }

    /// <summary>EXIF exposure time in seconds.</summary>
    public double? ExposureSeconds { get; set; }

    /// <summary>EXIF f-number (aperture), e.g. 5.6.</summary>
    public double? FNumber { get; set; }

    /// <summary>EXIF ISO speed.</summary>
    public int? Iso { get; set; }

    /// <summary>EXIF focal length in millimetres, e.g. 35.</summary>
    public double? FocalLength { get; set; }

    /// <summary>
    /// EXIF thumbnail byte offset and length (the JPEG preview the camera embeds in the
    /// file); null when the file carries no EXIF thumbnail.
    /// </summary>
    public long? PreviewOffset { get; set; }
    /// <summary>
    /// Offset and length go together: either both describe the embedded preview, or the file has
    /// none.
    /// </summary>
    public long? PreviewLength { get; set; }

    /// <summary>
    /// EXIF Orientation (1–8, 1 = upright).
    /// </summary>
    public int Orientation { get; set; } = 1;
}
