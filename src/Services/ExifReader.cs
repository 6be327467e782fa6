/*
 * Extracts a MediaInfo from a media file or stream with MetadataExtractor: shot date, camera
 * model, orientation, exposure values and, for raw files, where the largest embedded preview sits.
 * The path overload opens the file and hands the stream to the stream overload. Both return an
 * empty MediaInfo instead of throwing when the file can't be opened or parsed. The shot date comes
 * from the first source that yields one: the SubIfd original date plus sub-seconds, then the IFD0
 * DateTime, then the QuickTime movie header creation time, read as UTC.
 */
using ImportMediaPro.Models;
using System.IO;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.QuickTime;

namespace ImportMediaPro.Services;

/// <summary>
/// Reads EXIF metadata (date taken, camera, orientation, exposure) and the
/// location of the largest embedded preview (tags 0x201/0x202).
/// </summary>
public static class ExifReader
{
    private const int TagPreviewOffset = 0x201; // 513
    private const int TagPreviewLength = 0x202; // 514

    public static MediaInfo Read(string path, MediaKind kind)
    {
        try
        {
            // FileShare.Read lets other processes keep reading the file while the metadata is
            // parsed.
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Read(s, kind);
        }
        catch
        {
            // A missing, locked or unreadable file gives a MediaInfo with no fields set.
            return new MediaInfo();
        }
    }

    public static MediaInfo Read(Stream stream, MediaKind kind)
    {
        var info = new MediaInfo();
        IReadOnlyList<MetadataExtractor.Directory> dirs;
        try
        {
            dirs = ImageMetadataReader.ReadMetadata(stream);
        }
        catch
        {
            return info;
        }

        var ifd0 = dirs.OfType<ExifIfd0Directory>().FirstOrDefault();
        var subs = dirs.OfType<ExifSubIfdDirectory>().ToList();
        // A file can carry several SubIfds, so the one holding DateTimeOriginal is preferred;
        // otherwise the first one, or null when there are none.
        var sub = subs.FirstOrDefault(d => d.ContainsTag(ExifDirectoryBase.TagDateTimeOriginal)) ?? subs.FirstOrDefault();

        // Date taken: prefer the SubIfd's original date + its sub-second tag.
        if (sub is not null && sub.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var taken))
        {
            // e.g. SubSecTimeOriginal = "08" => 0.08 s
            if (int.TryParse(sub.GetString(ExifDirectoryBase.TagSubsecondTimeOriginal)?.Trim(), out int subsecond))
            {
                // The digit count sets the scale: "8" is 0.8 s and "08" is 0.08 s, which is
                // 800,000 ticks.
                int digits = sub.GetString(ExifDirectoryBase.TagSubsecondTimeOriginal)!.Trim().Length;
                taken = taken.AddTicks((long)(subsecond / Math.Pow(10, digits) * 1e7));
            }
            info.ShotDate = taken;
        }
        else if (ifd0 is not null && ifd0.TryGetDateTime(ExifDirectoryBase.TagDateTime, out var modified))
        {
            info.ShotDate = modified;
        }

        if (!info.ShotDate.HasValue)
        {
            // ISO video containers have this copy even where the EXIF one is absent.
            var mvhd = dirs.OfType<QuickTimeMovieHeaderDirectory>().FirstOrDefault();
            // Creation dates in or before 1970 are treated as unset and ignored.
            if (mvhd is not null && mvhd.TryGetDateTime(QuickTimeMovieHeaderDirectory.TagCreated, out var created) && created.Year > 1970)
                info.ShotDate = DateTime.SpecifyKind(created, DateTimeKind.Utc).ToLocalTime();
        }

        info.CameraModel = ifd0?.GetDescription(ExifDirectoryBase.TagModel)?.Trim();

        if (ifd0 is not null && ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out int orient))
            info.Orientation = orient;

        // Exposure settings.
        if (sub is not null)
        {
            if (sub.TryGetRational(ExifDirectoryBase.TagExposureBias, out var eb)) info.ExposureBias = eb.ToDouble();
            if (sub.TryGetRational(ExifDirectoryBase.TagFNumber, out var fn))       info.FNumber = fn.ToDouble();
            if (sub.TryGetRational(ExifDirectoryBase.TagFocalLength, out var fl))   info.FocalLength = fl.ToDouble();
            if (sub.TryGetInt32(ExifDirectoryBase.TagIsoEquivalent, out var iso))   info.Iso = iso;
            info.ExposureTime = sub.GetDescription(ExifDirectoryBase.TagExposureTime);
            // A zero denominator leaves ExposureSeconds unset, though the text description is
            // still kept.
            if (sub.TryGetRational(ExifDirectoryBase.TagExposureTime, out var et) && et.Denominator != 0)
                info.ExposureSeconds = et.ToDouble();
        }

        // Largest embedded preview.
        if (kind == MediaKind.Raw)
        {
            foreach (var d in dirs)
            {
                // Any of these four directory types may hold the offset/length pair. Because the
                // comparison is strictly greater, the first of two equal lengths is kept. For
                // example, lengths of 10,000 and then 160,000 keep the second.
                if ((d is ExifIfd0Directory or ExifThumbnailDirectory
                    or ExifImageDirectory or ExifSubIfdDirectory)
                    && d.TryGetInt64(TagPreviewOffset, out long poffset) && d.TryGetInt64(TagPreviewLength, out long plen)
                    && plen > (info.PreviewLength ?? 0))
                {
                    info.PreviewOffset = poffset;
                    info.PreviewLength = plen;
                }
            }
        }

        return info;
    }
}
