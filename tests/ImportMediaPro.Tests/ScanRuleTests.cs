/*
 * Covers the scanning rules below the view model. SonyClipLinker attaches a clip's XML, proxy and
 * thumbnail by folder and base name. VideoMetaReader parses clip XML into frame rate, duration,
 * timecode and a summary. MediaScanner.FindFiles chooses which of a card's folders to list. F
 * builds scanned-file records from path parts without touching disk, while the scanner test writes
 * a real card folder.
 */
using System.Text;
using ImportMediaPro.Models;
using ImportMediaPro.Services;

namespace ImportMediaPro.Tests;

/// <summary>Finding a card's files, linking Sony clip extras and reading the clip XML.</summary>
public class ScanRuleTests
{
    static readonly DateTime T0 = new(2024, 3, 15, 10, 0, 0);

    static ScannedFile F(params string[] parts)
    {
        var p = Path.Combine(parts);
        // Size 1 and a fixed time; only the path, and the kind MediaTypes.Classify gives it,
        // matter to the linker.
        return new(p, 1, T0, MediaTypes.Classify(p));
    }

    [Fact]
    public void Clip_extras_attach_by_folder_and_base_name_and_leave_the_media_list()
    {
        var a = Path.Combine("A", "PRIVATE", "M4ROOT");
        var b = Path.Combine("B", "PRIVATE", "M4ROOT");
        ScannedFile xml = F(a, "CLIP", "C0001M01.XML"), clip = F(a, "CLIP", "C0001.MP4"),
            proxy = F(a, "SUB", "C0001S03.MP4"), thumb = F(a, "THMBNL", "C0001T01.JPG"),
            stray = F(a, "THMBNL", "INDEX.JPG"), bare = F(a, "CLIP", "C0002.MP4"), index = F(a, "MEDIAPRO.XML"),
            // A second card with the same clip name, in lower case.
            xmlB = F(b, "clip", "c0001m01.xml"), clipB = F(b, "clip", "C0001.mp4"),
            photo = F("A", "DCIM", "100MSDCF", "DSC0001.JPG");

        // Files that are not media leave the Media list even when they match no clip, such as
        // INDEX.JPG and the card's MEDIAPRO.XML.
        var r = SonyClipLinker.Link([xml, clip, proxy, thumb, stray, bare, index, xmlB, clipB, photo]);

        Assert.Equal([clip, bare, clipB, photo], r.Media);
        Assert.Equal(new ClipExtras(xml, proxy, thumb), r.Extras[clip.Path]);
        // Card B's lower-case XML attaches to card B's own clip, not to card A's, and card B has
        // no proxy or thumbnail.
        Assert.Equal(new ClipExtras(xmlB, null, null), r.Extras[clipB.Path]);
        // A clip with no extras gets no entry at all.
        Assert.False(r.Extras.ContainsKey(bare.Path));
    }

    [Fact]
    public void Clip_xml_is_read_into_the_video_summary()
    {
        var m = VideoMetaReader.Parse(Encoding.UTF8.GetBytes(TestCard.ClipXml(T0)))!;
        Assert.Equal(T0, m.Created);
        Assert.Equal(("23.98p", "AVC_3840_2160_HP@L51", 3840, 2160), (m.Fps, m.Codec, m.Width, m.Height));
        // 720 frames at 24000/1001 is about 30 s, which the summary shows as 0:30.
        Assert.Equal(720 * 1001 / 24000.0, m.DurationSeconds!.Value, 6);   // 23.98p is 24000/1001
        Assert.Equal("21:16:13:02", m.StartTimecode);
        Assert.Equal(("S-Log3", "ILCE-7SM3"), (m.ProfileLabel, m.Camera));
        Assert.Equal("4K · 23.98p · S-Log3 · 0:30", m.Summary);
    }

    [Fact]
    public void Clip_xml_rates_fall_back_and_foreign_or_broken_xml_gives_null()
    {
        VideoMeta? Parse(string xml) => VideoMetaReader.Parse(Encoding.UTF8.GetBytes(xml));

        // Interlaced rates are fields: 59.94i is 30000/1001 frames a second.
        var i = Parse("""<NonRealTimeMeta><Duration value="600"/><VideoFrame formatFps="59.94i"/></NonRealTimeMeta>""")!;
        Assert.Equal("59.94i", i.Fps);
        Assert.Equal(600 * 1001 / 30000.0, i.DurationSeconds!.Value, 6);

        // No frame-rate string: the timecode rate; an LTC value not eight long gives no timecode.
        var tc = Parse("""<NonRealTimeMeta><Duration value="50"/><LtcChangeTable tcFps="25"><LtcChange value="8213162100"/></LtcChangeTable></NonRealTimeMeta>""")!;
        // With no formatFps, the LTC table's rate of 25 is used, so 50 frames is exactly 2 s.
        Assert.Equal(2, tc.DurationSeconds);
        Assert.Null(tc.StartTimecode);

        // XML with another root, or XML that does not parse, gives null instead of throwing.
        Assert.Null(Parse("""<Other><Duration value="50"/></Other>"""));
        Assert.Null(Parse("<NonRealTimeMeta><Duration"));
    }

    [Fact]
    public void Scanner_lists_a_cards_camera_folders_sorted_and_skips_hidden_and_sidecars()
    {
        var card = TestCard.NewFolder();
        var dcim = Path.Combine(card, "DCIM", "100MSDCF");
        TestCard.Still(dcim, "DSC0002.JPG", new(T0));
        TestCard.Still(dcim, "dsc0001.jpg", new(T0));
        // A name starting with ._ is skipped as a sidecar.
        TestCard.Write(Path.Combine(dcim, "._DSC0002.JPG"), [0], T0);      // on Unix its dot hides it as well
        var hidden = Path.GetDirectoryName(TestCard.Write(Path.Combine(card, "DCIM", ".Trashes", "DSC0009.JPG"), [0], T0))!;
        new DirectoryInfo(hidden).Attributes |= FileAttributes.Hidden;   // a dot-folder is hidden already on Unix
        TestCard.Clip(card, "C0001", T0);
        // MISC is not a camera folder.
        TestCard.Write(Path.Combine(card, "MISC", "NOTES.JPG"), [0], T0);

        string[] Scan(string root, bool isDevice) => MediaScanner.FindFiles(root, isDevice, CancellationToken.None)
            .Select(f => Path.GetRelativePath(card, f.Path).Replace('\\', '/')).ToArray();

        string[] camera =
        [
            "DCIM/100MSDCF/dsc0001.jpg", "DCIM/100MSDCF/DSC0002.JPG",
            "PRIVATE/M4ROOT/CLIP/C0001.MP4", "PRIVATE/M4ROOT/CLIP/C0001M01.XML",
            "PRIVATE/M4ROOT/SUB/C0001S03.MP4", "PRIVATE/M4ROOT/THMBNL/C0001T01.JPG",
        ];
        // On a device only DCIM and PRIVATE are listed. Paths sort ignoring case, so dsc0001 comes
        // before DSC0002.
        Assert.Equal(camera, Scan(card, isDevice: true));
        // When the root is not a device, the whole tree is listed, with MISC sorted between DCIM
        // and PRIVATE. The hidden .Trashes folder and the ._ file are still left out.
        Assert.Equal([.. camera[..2], "MISC/NOTES.JPG", .. camera[2..]], Scan(card, isDevice: false));
        // A device without DCIM or PRIVATE is scanned whole.
        Assert.Equal(["MISC/NOTES.JPG"], Scan(Path.Combine(card, "MISC"), isDevice: true));

        // A token that is already cancelled makes FindFiles throw.
        Assert.Throws<OperationCanceledException>(() => MediaScanner.FindFiles(card, true, new CancellationToken(true)));
    }
}
