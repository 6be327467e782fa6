using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using ImportMediaPro.Models;

namespace ImportMediaPro.Services;

/// <summary>What an import wants written into each file's metadata (from the import settings).</summary>
public sealed record MetadataRequest(string? Creator, string? Copyright, bool PreserveFilename, int Rating = 0)
{
    /// <summary>
    /// An empty request writes nothing at all, neither an embedded change nor a sidecar.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Creator) && string.IsNullOrWhiteSpace(Copyright) && !PreserveFilename && Rating == 0;

    public static MetadataRequest From(ImportSettings s, bool renaming) => new(
        Creator: s.MetadataTemplate == "Basic Metadata" ? s.Creator.Trim() : null,
        Copyright: s.MetadataTemplate == "Basic Metadata" ? s.Copyright.Trim() : null,
        PreserveFilename: s.PreserveFilename && renaming,
        Rating: 0);
}

/// <summary>
/// Writes creator/copyright/original-filename/rating into imported files. JPEGs get
/// the fields embedded (re-encoded); everything else gets an XMP sidecar — the
/// standard way to carry metadata for raw and video files.
/// </summary>
public static class MetadataWriter
{
    private static readonly XNamespace X = "adobe:ns:meta/";
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace XmpMM = "http://ns.adobe.com/xap/1.0/mm/";
    private static readonly XNamespace Xmp = "http://ns.adobe.com/xap/1.0/";

    public static string SidecarPath(string path) => Path.ChangeExtension(path, ".xmp");

    /// <summary>Writes the metadata; returns the sidecar path, or null when the file was embedded in place.</summary>
    public static string? Apply(string path, MediaKind kind, MetadataRequest req, string originalName)
    {
        if (req.IsEmpty) return null;
        // A JPEG that fails to re-encode falls through and gets a sidecar instead.
        if (kind == MediaKind.Jpeg && TryEmbedJpeg(path, req, originalName))
            return null;
        var sidecar = SidecarPath(path);
        // An existing sidecar with the same base name is overwritten.
        File.WriteAllText(sidecar, BuildXmp(req, originalName));
        return sidecar;
    }

    private static string BuildXmp(MetadataRequest r, string originalName)
    {
        var desc = new XElement(Rdf + "Description",
            new XAttribute(Rdf + "about", ""),
            new XAttribute(XNamespace.Xmlns + "dc", Dc),
            new XAttribute(XNamespace.Xmlns + "xmpMM", XmpMM),
            new XAttribute(XNamespace.Xmlns + "xmp", Xmp));
        if (r.PreserveFilename)
            desc.Add(new XAttribute(XmpMM + "PreservedFileName", originalName));
        if (r.Rating != 0)
            desc.Add(new XAttribute(Xmp + "Rating", r.Rating));
        if (!string.IsNullOrWhiteSpace(r.Creator))
            desc.Add(new XElement(Dc + "creator", new XElement(Rdf + "Seq", new XElement(Rdf + "li", r.Creator))));
        if (!string.IsNullOrWhiteSpace(r.Copyright))
            desc.Add(new XElement(Dc + "rights", new XElement(Rdf + "Alt",
                new XElement(Rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), r.Copyright))));
        var doc = new XElement(X + "xmpmeta",
            new XAttribute(XNamespace.Xmlns + "x", X),
            new XAttribute(X + "xmptk", "Import Media Pro"),
            new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf), desc));
        // The xpacket wrapper carries a BOM character in its begin attribute, as the XMP packet
        // format expects.
        return "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n"
             + doc + "\n<?xpacket end=\"w\"?>";
    }

    /// <summary>
    /// Rewrites the JPEG with the fields set on its BitmapMetadata (re-encode
    /// happens here). The file-system creation and last-write timestamps are
    /// put back afterwards. Returns false if the file cannot be decoded/encoded
    /// (callers fall back to the sidecar).
    /// </summary>
    private static bool TryEmbedJpeg(string path, MetadataRequest r, string originalName)
    {
        // The temp file sits beside the original so the later Move stays within one directory.
        var tmp = path + ".meta.tmp";
        try
        {
            // Timestamps are read before rewriting, because the re-encode and rename would
            // otherwise replace them.
            var times = (Created: File.GetCreationTimeUtc(path), Written: File.GetLastWriteTimeUtc(path));
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var decoder = new JpegBitmapDecoder(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
                var frame = decoder.Frames[0];
                // Cloning keeps the existing EXIF and XMP while avoiding edits to the decoder's
                // frozen metadata.
                BitmapMetadata meta = frame.Metadata is BitmapMetadata existing ? existing.Clone() : new BitmapMetadata("jpg");
                if (!string.IsNullOrWhiteSpace(r.Creator)) meta.Author = new ReadOnlyCollection<string>([r.Creator]);
                if (!string.IsNullOrWhiteSpace(r.Copyright)) meta.Copyright = r.Copyright;
                if (r.PreserveFilename) meta.SetQuery("/xmp/xmpMM:PreservedFileName", originalName);
                if (r.Rating != 0) meta.Rating = r.Rating;
                var encoder = new JpegBitmapEncoder();
                // Thumbnail and color profiles are carried over so the re-encoded file keeps them.
                encoder.Frames.Add(BitmapFrame.Create(frame, frame.Thumbnail, meta, frame.ColorContexts));
                using var output = new FileStream(tmp, FileMode.Create, FileAccess.Write);
                encoder.Save(output);
            }
            // Same directory, so the rename is atomic: readers never see a
            // half-written (or truncated) file.
            File.Move(tmp, path, overwrite: true);
            File.SetCreationTimeUtc(path, times.Created);
            File.SetLastWriteTimeUtc(path, times.Written);
            return true;
        }
        catch
        {
            // Cleanup failure is ignored so the caller still gets false and falls back to the
            // sidecar.
            try { File.Delete(tmp); } catch { }
            return false;
        }
    }
}
