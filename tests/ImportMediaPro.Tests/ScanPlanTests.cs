/*
 * Builds a test card folder and runs it through MainViewModel's scan steps, ListItems and then
 * ReadMetadata for each item. It then runs the items through Naming.BuildPlanDetailed under
 * different settings. The card holds a RAW+JPEG pair, two more RAW frames making a 0/−1/+1
 * bracket, two frames five minutes later and one clip with its extra files. Each test can
 * therefore check renaming, subfolders, bracket and shift groups, and the warnings built from the
 * plan result.
 */
using ImportMediaPro.Models;
using ImportMediaPro.Services;
using ImportMediaPro.ViewModels;

/// <summary>
/// Scan and plan as the main view model joins them: a card's files into items with their extras,
/// metadata and history flag, then the plan for each kind of setting.
/// </summary>
public class ScanPlanTests
{
    private static readonly DateTime T = new(2024, 3, 15, 10, 0, 0);

    /// <summary>A RAW+JPEG pair and two more frames (EV 0/−1/+1), a lone pair 5 minutes later, a Sony clip.</summary>
    private static string MakeCard()
    {
        var card = TestCard.NewFolder();
        var dcim = Path.Combine(card, "DCIM", "100MSDCF");
        TestCard.Still(dcim, "DSC00001.JPG", new(T));
        TestCard.Still(dcim, "DSC00001.ARW", new(T));
        TestCard.Still(dcim, "DSC00002.ARW", new(T.AddSeconds(1), Ev: -1));
        TestCard.Still(dcim, "DSC00003.ARW", new(T.AddSeconds(2), Ev: 1));
        TestCard.Still(dcim, "DSC00004.ARW", new(T.AddMinutes(5)));
        TestCard.Still(dcim, "DSC00005.ARW", new(T.AddMinutes(5).AddSeconds(1), Ev: -1));
        TestCard.Clip(card, "C0001", T.AddHours(1));
        return card;
    }

    private static List<MediaItemViewModel> Scan(SourceOption source)
    {
        // ListItems attaches clip extras and ReadMetadata fills each item's Info and date. Both
        // must run before history marking or planning.
        var items = MainViewModel.ListItems(source, CancellationToken.None);
        items.ForEach(MainViewModel.ReadMetadata);
        return items;
    }

    [Fact]
    public void A_card_is_scanned_into_items_with_extras_metadata_and_history()
    {
        var items = Scan(new SourceOption("Card (E:)", MakeCard(), true));

        // The clip's XML, proxy and thumbnail do not appear as items; they are attached to the
        // clip as Extras.
        Assert.Equal(["C0001.MP4", "DSC00001.ARW", "DSC00001.JPG", "DSC00002.ARW", "DSC00003.ARW", "DSC00004.ARW", "DSC00005.ARW"],
            items.Select(i => i.FileName).Order());
        var clip = items.Single(i => i.Kind == MediaKind.Video);
        Assert.EndsWith("C0001M01.XML", clip.Extras!.Xml!.Path);
        Assert.EndsWith("C0001S03.MP4", clip.Extras.Proxy!.Path);
        Assert.EndsWith("C0001T01.JPG", clip.Extras.Thumbnail!.Path);
        // The summary comes from the clip's XML.
        Assert.Equal("4K · 23.98p · S-Log3 · 0:30", clip.VideoSummary);
        Assert.Equal(T.AddHours(1), clip.EffectiveDate);
        var raw = items.Single(i => i.FileName == "DSC00002.ARW");
        Assert.Equal(("ILCE-7RM5", -1.0, T.AddSeconds(1)), (raw.Info!.CameraModel, raw.Info.ExposureBias, raw.EffectiveDate));
        // A single-card source leaves CardLabel null.
        Assert.All(items, i => Assert.Null(i.CardLabel));

        // An earlier import of one file: flagged, and left unchecked with "new images only".
        HistoryStore.Add([new HistoryRecord(raw.HistoryKey, raw.SourcePath, "/x/DSC00002.ARW", "00", true, DateTime.Now)]);
        MainViewModel.MarkHistory(items, newFilesOnly: true);
        Assert.Equal([raw], items.Where(i => i.AlreadyImported));
        Assert.Equal([raw], items.Where(i => !i.IsChecked));
    }

    [Fact]
    public void Two_cards_are_scanned_as_one_source_and_the_same_shot_is_merged()
    {
        var a = TestCard.NewFolder();
        var b = TestCard.NewFolder();
        foreach (var card in new[] { a, b }) TestCard.Still(Path.Combine(card, "DCIM"), "DSC00001.ARW", new(T));
        TestCard.Still(Path.Combine(b, "DCIM"), "DSC00002.ARW", new(T.AddSeconds(5)));
        // AllCards joins both cards into one source, so each item carries its card's label.
        var both = SourceOption.AllCards([new("A (E:)", a, true), new("B (F:)", b, true)]);

        var items = Scan(both);
        // The identical DSC00001.ARW on both cards counts as one duplicate.
        Assert.Equal(1, CardMerge.Merge(items));

        // Items keep card order. The second card's copy points to the first one through
        // DuplicateOf, and the first one carries the badge.
        Assert.Equal(["A (E:)", "B (F:)", "B (F:)"], items.Select(i => i.CardLabel));
        Assert.Same(items[0], items[1].DuplicateOf);
        Assert.Equal("On 2 cards", items[0].DuplicateBadge);
        Assert.Null(items[2].DuplicateOf);
    }

    private static List<PlanEntry> Plan(Action<ImportSettings> set, out Naming.PlanResult result)
    {
        // Every plan starts from the same location and a year/month/day subfolder, and the action
        // then changes only what a test needs. Today is fixed, so keys based on today are
        // predictable.
        var s = new ImportSettings { Location = "/pictures", SubfolderKey = "shot:yyyy/MM/dd" };
        set(s);
        result = Naming.BuildPlanDetailed(Scan(new SourceOption("Card", MakeCard(), true)), s, new DateTime(2024, 4, 1));
        return result.Entries;
    }

    private static string Where(List<PlanEntry> plan, string name) =>
        plan.Single(e => e.Item.FileName == name) is var e ? Path.Combine(e.RelativeFolder, e.FileName).Replace('\\', '/') : "";

    [Fact]
    public void Plans_rename_and_sort_by_the_settings()
    {
        // The RAW and JPEG of one shot share 0001, and DSC00002 gets 0002.
        var plan = Plan(s => { s.RenameKey = "shot:yyyyMMdd"; s.RenameText = "Trip"; }, out _);
        // A RAW+JPEG pair shares one number; videos go to their own folder with their own numbers.
        Assert.Equal("2024/03/15/20240315_Trip_0001.JPG", Where(plan, "DSC00001.JPG"));
        Assert.Equal("2024/03/15/20240315_Trip_0001.ARW", Where(plan, "DSC00001.ARW"));
        Assert.Equal("2024/03/15/20240315_Trip_0002.ARW", Where(plan, "DSC00002.ARW"));
        Assert.Equal("2024/03/15/Videos/20240315_Trip_0001.MP4", Where(plan, "C0001.MP4"));

        plan = Plan(s => { s.SubfolderKey = "today:yyyyMMdd"; s.VideoOrganize = "Format"; s.MediaFilter = "Videos"; }, out _);
        // Sorting by format puts the clip under its resolution and frame rate, and the Videos
        // filter leaves it as the only entry.
        Assert.Equal("20240401/4K 23.98p/C0001.MP4", Where(plan, "C0001.MP4"));
        Assert.Single(plan);

        plan = Plan(s => { s.SpecialMode = "Flash"; s.RenameKey = "custom"; }, out _);
        // Flash mode puts stills in FLASH and names them by a number from 1001. The custom rename
        // with no text adds nothing.
        Assert.Equal("2024/03/15/FLASH/1001.ARW", Where(plan, "DSC00001.ARW"));
        Assert.Equal("2024/03/15/FLASH/1002.ARW", Where(plan, "DSC00002.ARW"));
        Assert.Equal("FLASH 1001", plan.Single(e => e.Item.FileName == "DSC00001.JPG").GroupLabel);
        // Special modes leave video names alone.
        Assert.Equal("2024/03/15/Videos/C0001.MP4", Where(plan, "C0001.MP4"));
    }

    [Fact]
    public void Plans_bracket_sets_with_labels_and_warnings()
    {
        var plan = Plan(s => s.SpecialMode = "Bracket", out var result);

        // The first three frames form BRACKET1001. Each file is named by its set number, BRACKET,
        // and its index in the set.
        Assert.Equal("2024/03/15/BRACKET/BRACKET1001/1001BRACKET0.JPG", Where(plan, "DSC00001.JPG"));
        Assert.Equal("2024/03/15/BRACKET/BRACKET1001/1001BRACKET2.ARW", Where(plan, "DSC00003.ARW"));
        Assert.Equal("2024/03/15/BRACKET/BRACKET1002/1002BRACKET1.ARW", Where(plan, "DSC00005.ARW"));
        var incomplete = plan.Single(e => e.Item.FileName == "DSC00004.ARW");
        // DSC00004 and DSC00005 form BRACKET1002, which has only 2 of 3 frames. Its label carries
        // the position and a warning sign, and the entry is flagged incomplete.
        Assert.Equal(("BRACKET1002 · 1/3 ⚠", true), (incomplete.GroupLabel, incomplete.IncompleteSet));
        // PlanWarnings lists each incomplete set and then the usual pattern; these settings add
        // nothing else here.
        Assert.Equal(["BRACKET1002: 2 of 3 frames", "Usual bracket: EV 0 / −1 / +1"],
            MainViewModel.PlanWarnings(result, new ImportSettings { Location = TestCard.Root }, 0));
    }

    [Fact]
    public void Plans_shift_series_and_leaves_single_frames()
    {
        var plan = Plan(s => { s.SpecialMode = "Shift"; s.ShiftType = "Pixel"; }, out var result);

        // Three close frames with the same settings form a series; a pixel shift needs 4.
        Assert.Equal("2024/03/15/PIXELSHIFT/PS1001/DSC00002.ARW", Where(plan, "DSC00002.ARW"));
        // The JPEG carries its set's label and problem just like the RAW frames.
        var set = plan.Single(e => e.Item.FileName == "DSC00001.JPG");
        Assert.Equal(("PS1001 · 1/3 ⚠", "3 frames — pixel shift uses 4, 8, 16 or 32"), (set.GroupLabel, set.SetProblem));
        // The later two-frame run forms no series, so its files stay in the date folder under
        // their own names.
        Assert.Equal("2024/03/15/DSC00004.ARW", Where(plan, "DSC00004.ARW"));
        Assert.Contains("PS1001: 3 frames — pixel shift uses 4, 8, 16 or 32",
            MainViewModel.PlanWarnings(result, new ImportSettings { Location = TestCard.Root }, 0));

        plan = Plan(s => s.SpecialMode = "Shift", out _);
        // Under the default shift type, the same three frames become focus-shift set FS1001.
        Assert.Equal("2024/03/15/FOCUSSHIFT/FS1001/DSC00003.ARW", Where(plan, "DSC00003.ARW"));
    }
}
