using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

// Shared state (history file, app-data folder, licence folder) is process-wide, so tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds camera cards for the tests: stills whose EXIF bytes are written here (date, model,
/// exposure), and Sony clips with their XML, proxy and thumbnail.
/// </summary>
public static class TestCard
{
    /// <summary>Every per-user folder the program writes to points into one temporary root.</summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("imp-tests-").FullName;

    [ModuleInitializer]
    internal static void PointUserFoldersAtTemp()
    {
        Environment.SetEnvironmentVariable("IMPORTMEDIAPRO_HISTORY", Path.Combine(Root, "history.jsonl"));
        Environment.SetEnvironmentVariable("IMPORTMEDIAPRO_DATA", Path.Combine(Root, "license"));
        // GetFolderPath gives "" for a folder that does not exist, so it is made here.
        var appData = Directory.CreateDirectory(Path.Combine(Root, "appdata")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        Environment.SetEnvironmentVariable("APPDATA", appData);
    }

    public sealed record Shot(DateTime Time, string Model = "ILCE-7RM5", double Ev = 0,
        double Seconds = 1 / 250.0, double FNumber = 8, int Iso = 100, double Focal = 35);

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>Writes a still: a JPEG with an APP1 Exif segment, or, for a raw name, a bare TIFF.</summary>
    public static string Still(string dir, string name, Shot s)
    {
        var tiff = Tiff(s);
        byte[] bytes = name.EndsWith(".JPG", StringComparison.OrdinalIgnoreCase)
            ? [0xFF, 0xD8, 0xFF, 0xE1, (byte)((tiff.Length + 8) >> 8), (byte)(tiff.Length + 8),
               .. "Exif\0\0"u8, .. tiff, 0xFF, 0xD9]
            : tiff;
        return Write(Path.Combine(dir, name), bytes, s.Time);
    }

    /// <summary>A Sony clip under PRIVATE/M4ROOT: the clip, its XML, a proxy and a thumbnail.</summary>
    public static string Clip(string card, string name, DateTime created, int bytes = 3000)
    {
        var root = Path.Combine(card, "PRIVATE", "M4ROOT");
        Write(Path.Combine(root, "CLIP", name + "M01.XML"), Encoding.UTF8.GetBytes(ClipXml(created)), created);
        Write(Path.Combine(root, "SUB", name + "S03.MP4"), new byte[700], created);
        Write(Path.Combine(root, "THMBNL", name + "T01.JPG"), [0xFF, 0xD8, 0xFF, 0xD9], created);
        return Write(Path.Combine(root, "CLIP", name + ".MP4"), Enumerable.Range(0, bytes).Select(i => (byte)i).ToArray(), created);
    }

    public static string ClipXml(DateTime created, string gamma = "s-log3-cine") => $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <NonRealTimeMeta xmlns="urn:schemas-professionalDisc:nonRealTimeMeta:ver.2.00">
          <Duration value="720"/>
          <LtcChangeTable tcFps="24"><LtcChange frameCount="0" value="82131621" status="increment"/></LtcChangeTable>
          <CreationDate value="{created:yyyy-MM-ddTHH:mm:ss}"/>
          <VideoFormat>
            <VideoFrame videoCodec="AVC_3840_2160_HP@L51" captureFps="23.98p" formatFps="23.98p"/>
            <VideoLayout pixel="3840" numOfVerticalLine="2160"/>
          </VideoFormat>
          <AcquisitionRecord><Group name="CameraUnitMetadataSet"><Item name="CaptureGammaEquation" value="{gamma}"/></Group></AcquisitionRecord>
          <Device manufacturer="Sony" modelName="ILCE-7SM3"/>
        </NonRealTimeMeta>
        """;

    public static string Write(string path, byte[] bytes, DateTime time)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        File.SetLastWriteTime(path, time);
        return path;
    }

    // ---- a little-endian TIFF with IFD0 (Model, Exif pointer) and the Exif IFD ----

    private static byte[] Tiff(Shot s)
    {
        var ifd0 = new List<(ushort Tag, ushort Type, byte[] Value, int Count)>
        {
            (0x0110, 2, Ascii(s.Model), s.Model.Length + 1),
            (0x8769, 4, new byte[4], 1),    // the Exif IFD's offset, filled in below
        };
        var exif = new List<(ushort Tag, ushort Type, byte[] Value, int Count)>
        {
            (0x829A, 5, Rational(s.Seconds, s.Seconds < 1 ? 0 : 1), 1),
            (0x829D, 5, Rational(s.FNumber, 10), 1),
            (0x8827, 3, BitConverter.GetBytes((ushort)s.Iso), 1),
            (0x9003, 2, Ascii(s.Time.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture)), 20),
            (0x9204, 10, Rational(s.Ev, 100), 1),
            (0x920A, 5, Rational(s.Focal, 10), 1),
        };
        var out0 = new List<byte>();
        int exifOffset = 8 + IfdSize(ifd0);
        ifd0[1] = (0x8769, 4, BitConverter.GetBytes(exifOffset), 1);
        out0.AddRange("II*\0"u8.ToArray());
        out0.AddRange(BitConverter.GetBytes(8));
        out0.AddRange(Ifd(ifd0, 8));
        out0.AddRange(Ifd(exif, exifOffset));
        return out0.ToArray();
    }

    private static int IfdSize(List<(ushort Tag, ushort Type, byte[] Value, int Count)> entries) =>
        2 + entries.Count * 12 + 4 + entries.Where(e => e.Value.Length > 4).Sum(e => e.Value.Length);

    private static byte[] Ifd(List<(ushort Tag, ushort Type, byte[] Value, int Count)> entries, int at)
    {
        var head = new List<byte>(BitConverter.GetBytes((ushort)entries.Count));
        var data = new List<byte>();
        int dataAt = at + 2 + entries.Count * 12 + 4;
        foreach (var (tag, type, value, count) in entries)
        {
            head.AddRange(BitConverter.GetBytes(tag));
            head.AddRange(BitConverter.GetBytes(type));
            head.AddRange(BitConverter.GetBytes(count));
            if (value.Length > 4)
            {
                head.AddRange(BitConverter.GetBytes(dataAt + data.Count));
                data.AddRange(value);
            }
            else head.AddRange(value.Concat(new byte[4 - value.Length]));
        }
        head.AddRange(new byte[4]);
        return [.. head, .. data];
    }

    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s + "\0");

    /// <summary>A (signed) rational; scale 0 writes 1/n for a fraction of a second.</summary>
    private static byte[] Rational(double v, int scale) => scale == 0
        ? [.. BitConverter.GetBytes(1), .. BitConverter.GetBytes((int)Math.Round(1 / v))]
        : [.. BitConverter.GetBytes((int)Math.Round(v * scale)), .. BitConverter.GetBytes(scale)];
}
