using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ImportMediaPro.Models;

namespace ImportMediaPro.Services;

/// <summary>
/// Reads the small summary out of a camera's clip XML — Sony XAVC / NRT
/// (<c>&lt;CLIPNAME&gt;M01.XML</c>). Namespace-agnostic: elements are matched by
/// their local name, so the default-namespaced document parses without extra
/// ceremony.
/// </summary>
public static class VideoMetaReader
{
    public static VideoMeta? Parse(byte[] xml)
    {
        try
        {
            var doc = XDocument.Load(new MemoryStream(xml));
            var root = doc.Root;
            // Only the NonRealTimeMeta root is accepted; any other XML returns null instead of a
            // half-filled summary.
            if (root == null || root.Name.LocalName != "NonRealTimeMeta") return null;

            var m = new VideoMeta();

            // The camera's original creation time of the clip.
            if (DateTimeOffset.TryParse(
                    Child(root, "CreationDate")?.Attribute("value")?.Value ?? "",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                m.Created = dt.LocalDateTime;

            var vf = Child(root, "VideoFrame");
            // The capture rate wins over the format rate, so a clip recorded at one rate and
            // stored at another reports the rate it was shot at.
            m.Fps = vf?.Attribute("captureFps")?.Value ?? vf?.Attribute("formatFps")?.Value;
            m.Codec = vf?.Attribute("videoCodec")?.Value;

            var vl = Child(root, "VideoLayout");
            if (int.TryParse(vl?.Attribute("pixel")?.Value, out var w)) m.Width = w;
            if (int.TryParse(vl?.Attribute("numOfVerticalLine")?.Value, out var h)) m.Height = h;

            var ltc = Child(root, "LtcChangeTable");
            // The stored format rate is preferred, since Duration counts stored frames; the
            // timecode rate is only a fallback when no rate string is readable.
            double? fpsNum = ParseFps(vf?.Attribute("formatFps")?.Value ?? m.Fps) ??
                            (double.TryParse(ltc?.Attribute("tcFps")?.Value,
                                CultureInfo.InvariantCulture, out var tf) ? tf : (double?)null);

            // Duration is in frames of the clip's stored (format) frame rate.
            if (long.TryParse(Child(root, "Duration")?.Attribute("value")?.Value, out var dur) &&
                fpsNum is > 0)
                m.DurationSeconds = dur / fpsNum.Value;

            // Start timecode: first LtcChange value is 8 hex chars ffssmmhh.
            // Each pair is a BCD byte with flag bits set in its top bits, so
            // strip those (frames & 0x3F, seconds &0x7F, minutes &0x7F, hours &0x3F)
            // and decode BCD. e.g. "82131621" -> 21:16:13:02.
            m.StartTimecode = DecodeTimecode(ltc?.Elements()
                .FirstOrDefault(e => e.Name.LocalName == "LtcChange")
                ?.Attribute("value")?.Value);

            // Items are searched across the whole document, not just under Device, so a gamma item
            // anywhere is found.
            var gamma = DeviceItems(root).FirstOrDefault(i =>
                (string?)i.Attribute("name") == "CaptureGammaEquation");
            m.Gamma = (string?)gamma?.Attribute("value");

            var device = Child(root, "Device");
            m.Camera = (string?)device?.Attribute("modelName");

            return m;
        }
        catch { return null; }
    }

    /// <param name="s">Frame-rate string in the clip XML, e.g. <c>23.98p</c> or <c>29.97i</c>.</param>
    private static double? ParseFps(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // Only the leading digits and dots are kept, so "29.97i" parses as 29.97 and the suffix is
        // read separately.
        var num = new string(s.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
        if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
        // "23.98" in the XML is really 24000/1001; "29.97" is 30000/1001.
        v = v == 23.98 ? 24000d / 1001d : v == 29.97 ? 30000d / 1001d
          : v == 59.94 ? 60000d / 1001d : v == 119.88 ? 120000d / 1001d : v;
        // An interlaced 59.94i gives 60000/1001 ÷ 2 ≈ 29.97 frames per second.
        return s.EndsWith('i') ? v / 2 : v; // interlaced rates are given in fields
    }

    /// <summary>Decodes the 8-hex-char ffssmmhh LTC value to an HH:MM:SS:FF timecode.</summary>
    private static string? DecodeTimecode(string? value)
    {
        // Anything other than exactly eight characters yields no timecode rather than a misaligned
        // decode.
        if (value == null || value.Length != 8) return null;
        int B(int i) => Convert.ToInt32(value.Substring(i * 2, 2), 16);
        int Bcd(int b) => ((b >> 4) * 10) + (b & 0x0F);
        // A non-hex pair makes Convert throw; that is caught here and yields null.
        try
        {
            var frames = Bcd(B(0) & 0x3F);
            var seconds = Bcd(B(1) & 0x7F);
            var minutes = Bcd(B(2) & 0x7F);
            var hours = Bcd(B(3) & 0x3F);
            return $"{hours:00}:{minutes:00}:{seconds:00}:{frames:00}";
        }
        catch { return null; }
    }

    private static IEnumerable<XElement> DeviceItems(XElement root) =>
        root.Descendants().Where(e => e.Name.LocalName == "Item");

    /// <summary>
    /// Descendants, not direct children, so the first element with that local name at any depth is
    /// used.
    /// </summary>
    private static XElement? Child(XElement parent, string name) =>
        parent.Descendants().FirstOrDefault(e => e.Name.LocalName == name);

    internal static string? AttributeValue(XElement? e, string attribute) => e?.Attribute(attribute)?.Value;
}
