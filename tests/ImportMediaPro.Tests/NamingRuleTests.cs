/*
 * Checks the Naming rules that the plan builds on. Each test uses one JPEG item written by
 * TestCard with a known shot time, plus a fixed "today". The tests cover rename numbering width,
 * pattern token substitution, folder paths built from a subfolder key, and which media kinds each
 * filter lets through.
 */
using ImportMediaPro.Models;
using ImportMediaPro.Services;
using ImportMediaPro.ViewModels;

namespace ImportMediaPro.Tests;

/// <summary>The naming rules beneath the plan: numbering, pattern tokens, folders, media filter.</summary>
public class NamingRuleTests
{
    static readonly DateTime Shot = new(2024, 3, 15, 10, 0, 0);
    static readonly DateTime Today = new(2025, 1, 2, 9, 0, 0);

    /// <summary>
    /// Writes a JPEG carrying the shot time into a new folder and reads its EXIF back, so tokens
    /// such as {Camera} and {Shot} come from a real read.
    /// </summary>
    static MediaItemViewModel Item()
    {
        var path = TestCard.Still(TestCard.NewFolder(), "DSC0001.JPG", new(Shot));
        return new MediaItemViewModel(path, MediaKind.Jpeg) { Info = ExifReader.Read(path, MediaKind.Jpeg) };
    }

    [Fact]
    public void Rename_numbers_are_padded_to_the_start_numbers_width()
    {
        var item = Item();
        var s = new ImportSettings { RenameKey = "custom", RenameText = " Trip ", RenameStart = 1 };
        // The width is the start number's digit count but never less than four. Start 1 gives
        // 0007, start 10000 gives 00007, and 123456 is not cut. The rename text is trimmed and
        // joined to the number with an underscore.
        Assert.Equal("Trip_0007", Naming.RenameBase(s, item, 7, "", Today));
        Assert.Equal("Trip_123456", Naming.RenameBase(s, item, 123456, "", Today));
        s.RenameStart = 10000;
        Assert.Equal("Trip_00007", Naming.RenameBase(s, item, 7, "", Today));
    }

    [Fact]
    public void Pattern_tokens_are_substituted_and_unknown_ones_kept()
    {
        var item = Item();
        var rel = Path.Combine("2024", "2024-03-15");
        // {Seq:3} pads 7 to 007, {Folder} is the last part of the relative folder, and the unknown
        // {Lens} stays as written.
        Assert.Equal("DSC0001-007-240315-0102-2024-03-15-ILCE-7RM5-JPG-{Lens}",
            Naming.ApplyPattern("{Original}-{Seq:3}-{Shot:yyMMdd}-{Today:MMdd}-{Folder}-{Camera}-{Ext}-{Lens}", item, 7, rel, Today));
        // Without a format: four digits and yyyyMMdd; a trailing separator still names the last folder.
        Assert.Equal("0007_20240315_20250102_2024-03-15",
            Naming.ApplyPattern("{seq}_{shot}_{today}_{folder}", item, 7, rel + Path.DirectorySeparatorChar, Today));
    }

    [Fact]
    public void Folders_nest_on_slashes_and_custom_names_are_sanitized()
    {
        // Slashes in the key's format start new folder levels.
        var s = new ImportSettings { SubfolderKey = "shot:yyyy/yyyy-MM-dd" };
        Assert.Equal(Path.Combine("2024", "2024-03-15"), Naming.FolderRelative(s, Shot, Today));
        s.SubfolderKey = "custom";
        s.SubfolderCustom = " Trip/Day 1 ";
        // In a custom name the slash becomes an underscore and the outer spaces are trimmed, so
        // the name stays one folder.
        Assert.Equal("Trip_Day 1", Naming.FolderRelative(s, Shot, Today));
    }

    [Fact]
    public void Media_filters_include_their_kinds()
    {
        MediaKind[] kinds = [MediaKind.Raw, MediaKind.Jpeg, MediaKind.Image, MediaKind.Video];
        bool[] Row(string filter) => kinds.Select(k => Naming.Includes(filter, k)).ToArray();

        Assert.Equal(["Both", "Photos", "Videos"], Naming.MediaFilters.Select(o => o.Key));
        Assert.Equal([true, true, true, true], Row("Both"));
        // Photos covers RAW, JPEG and other images, and leaves out only video.
        Assert.Equal([true, true, true, false], Row("Photos"));
        Assert.Equal([false, false, false, true], Row("Videos"));
    }
}
