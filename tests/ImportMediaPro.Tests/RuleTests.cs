/*
 * Feeds BracketDetector and ShiftDetector hand-built shot lists timed from one base instant, so
 * each rule is tested without files. Set makes frames one second apart with given EVs. S makes a
 * shift shot whose camera and exposure settings default to one fixed set, so a test changes only
 * what it examines. Problems and Sizes reduce each result to an array that can be compared
 * directly.
 */
using ImportMediaPro.Services;

namespace ImportMediaPro.Tests;

/// <summary>The bracket and shift detectors, fed shot lists directly.</summary>
public class RuleTests
{
    static readonly DateTime T0 = new(2024, 3, 15, 10, 0, 0);

    /// <summary>Frames one second apart from <paramref name="start"/>, one per EV.</summary>
    static IEnumerable<BracketShot> Set(double start, params double?[] evs) =>
        evs.Select((ev, i) => new BracketShot($"{start + i}", T0.AddSeconds(start + i), ev));

    /// <summary>
    /// Defaults: sets of three, split by EV, with at most 30 s between frames.
    /// </summary>
    static BracketResult Brackets(IEnumerable<BracketShot> shots, bool byEv = true, double maxGap = 30, int size = 3) =>
        BracketDetector.Detect(shots.ToList(), size, byEv, maxGap);

    /// <summary>"ok" for a complete set, else its problem.</summary>
    static string[] Problems(BracketResult r) => r.Sets.Select(s => s.Complete ? "ok" : s.Problem ?? "").ToArray();

    [Fact]
    public void Brackets_without_EV_differences_are_grouped_by_frame_count()
    {
        // All EVs are 0 or unknown, so the seven frames are cut every three frames: 3, 3, 1. The
        // lone last frame is reported as 1 of 3.
        var r = Brackets(Set(0, 0, 0, 0, null, 0, 0, 0));
        Assert.Equal(["ok", "ok", "1 of 3 frames"], Problems(r));
        Assert.Equal("No EV differences between frames — sets can't be checked, grouped by frame count.", r.Note);
        Assert.Null(r.Pattern);

        // A single frame forms no pattern, and it gets no note about missing EV differences.
        var single = Brackets(Set(0, 0.7));
        Assert.Equal(["1 of 3 frames"], Problems(single));
        Assert.Null(single.Note);
    }

    [Fact]
    public void Brackets_by_EV_follow_the_dominant_pattern()
    {
        // Three 0/−1/+1 sets with pauses between, one cut short at its end, one missing its
        // first frame (the next set's 0 starts a new set), one in another order.
        var r = Brackets([.. Set(0, 0, -1, 1), .. Set(12, 0, -1, 1), .. Set(24, 0, -1, 1),
                          .. Set(36, 0, -1), .. Set(48, -1, 1), .. Set(60, 0, 1, -1)]);
        // The most frequent order, 0/−1/+1, wins over the one reordered set.
        Assert.Equal([0, -1, 1], r.Pattern!);
        // The fourth set lacks +1. The fifth starts on −1 and stops before the next 0. The last
        // set has all three frames but is reported against the usual order.
        Assert.Equal(["ok", "ok", "ok", "2 of 3 frames", "2 of 3 frames", "EV 0 / +1 / −1 — usual 0 / −1 / +1"], Problems(r));
        Assert.Null(r.LikelySize);
        Assert.Null(r.Note);
    }

    [Fact]
    public void Brackets_split_on_a_pause_longer_than_the_max_gap()
    {
        // −1/0/+1: the pattern is the one that follows the pauses, not a window starting on 0.
        IEnumerable<BracketShot> shots = [.. Set(0, -1, 0, 1), .. Set(12, -1, 0, 1), .. Set(24, -1, 0), .. Set(60, 1)];
        // Sets are 10 s apart (the frame at 2 is followed by one at 12). The final frame at 60
        // comes 35 s after the one at 25, so with a 30 s limit it stands alone, and with 40 it
        // completes the third set.
        var r = Brackets(shots, maxGap: 30);
        Assert.Equal([-1, 0, 1], r.Pattern!);
        Assert.Equal(["ok", "ok", "2 of 3 frames", "1 of 3 frames"], Problems(r));
        Assert.Equal(["ok", "ok", "ok"], Problems(Brackets(shots, maxGap: 40)));
        // Frames spread wider than size × max gap make no pattern.
        Assert.Null(Brackets([.. Set(0, -1), .. Set(100, 0), .. Set(200, 1)]).Pattern);
    }

    [Fact]
    public void Brackets_by_count_report_repeated_and_missing_EVs()
    {
        // 0.3 and 0.34 both snap to +1/3.
        var r = Brackets([.. Set(0, 0, -1, 1), .. Set(12, 0, -1, 1), .. Set(24, 0, 0.3, 0.34), .. Set(36, 0, null, 1)], byEv: false);
        Assert.Equal(["ok", "ok", "repeated EV (0 / +0.3 / +0.3)", "some frames have no EV"], Problems(r));
    }

    [Fact]
    public void Brackets_suggest_a_size_the_camera_shot_repeatedly()
    {
        // With size 3 asked, two runs of five EVs make 5 the suggested size. A single run of five
        // is not enough.
        Assert.Equal(5, Brackets([.. Set(0, 0, -1, 1, -2, 2), .. Set(20, 0, -1, 1, -2, 2)]).LikelySize);
        Assert.Null(Brackets(Set(0, 0, -1, 1, -2, 2)).LikelySize);
    }

    [Fact]
    public void Bracket_EVs_format_signed_with_zero_and_unknown()
    {
        // Zero has no sign, negatives use a typographic minus, null prints as ?, and a third
        // rounds to +0.3.
        Assert.Equal("0 / +1 / −0.7 / ? / +0.3", BracketDetector.Fmt([0, 1, -0.7, null, 1 / 3.0]));
    }

    // ---- shift series ----

    static ShiftShot S(double t, string cam = "ILCE-7RM5", double? exp = 0.01, double? f = 8, int? iso = 100, double? mm = 35) =>
        new($"{t}", T0.AddSeconds(t), cam, exp, f, iso, mm);

    static int[] Sizes(ShiftResult r) => r.Sets.Select(s => s.Shots.Count).ToArray();

    [Fact]
    public void Shift_runs_break_on_a_setting_change()
    {
        List<ShiftShot> shots =
        [
            S(0), S(1), S(2),
            S(3, "ILCE-1"), S(4, "ILCE-1"), S(5, "ILCE-1"),
            S(6, "ILCE-1", 0.02), S(7, "ILCE-1", 0.02), S(8, "ILCE-1", 0.02),
            S(9, "ILCE-1", 0.02, 9), S(10, "ILCE-1", 0.02, 9), S(11, "ILCE-1", 0.02, 9),
            // An unknown ISO matches either side.
            S(12, "ILCE-1", 0.02, 9, 200), S(13, "ILCE-1", 0.02, 9, null), S(14, "ILCE-1", 0.02, 9, 200),
            S(15, "ILCE-1", 0.02, 9, 200, 50), S(16, "ILCE-1", 0.02, 9, 200, 50), S(17, "ILCE-1", 0.02, 9, 200, 50),
        ];
        // The second argument is the longest pause allowed, in seconds. Here frames are one second
        // apart, so only setting changes split the runs.
        var r = ShiftDetector.Detect(shots, 5, "Focus");
        // Each change of camera, exposure, aperture, ISO or focal length starts a new run of
        // three. The null ISO joins its 200 neighbours.
        Assert.Equal([3, 3, 3, 3, 3, 3], Sizes(r));
        Assert.Empty(r.Singles);
    }

    [Fact]
    public void Shift_runs_break_on_a_pause_after_the_exposure_or_a_clock_going_back()
    {
        // 30 s exposures: the gap counts from the end of the previous one.
        List<ShiftShot> shots =
        [
            S(0, exp: 30), S(32, exp: 30), S(64, exp: 30), S(96, exp: 30),
            S(129, exp: 30), S(161, exp: 30), S(193, exp: 30),   // 3 s after the last exposure ended
            S(100, exp: 30), S(132, exp: 30), S(164, exp: 30),   // clock went back
            S(400, exp: 30), S(432, exp: 30),                    // too short for a series
        ];
        // With a 2 s limit, the shot at 32 comes 2 s after the first 30 s exposure ends, so the
        // run continues. The shot at 129 comes 3 s after 126, so it splits. The shot at 100 is
        // earlier than 193, so it splits. 400 and 432 make only a two-frame run, so they come back
        // as singles.
        var r = ShiftDetector.Detect(shots, 2, "Focus");
        Assert.Equal([4, 3, 3], Sizes(r));
        Assert.Equal(["400", "432"], r.Singles.Select(s => s.Key));
        Assert.Null(r.Note);
    }

    [Fact]
    public void Shift_series_are_classified_by_type_and_pixel_shift_count()
    {
        // A four-frame run at 0–3 and a five-frame run at 10–14.
        List<ShiftShot> shots = [.. Enumerable.Range(0, 4).Select(i => S(i)), .. Enumerable.Range(10, 5).Select(i => S(i))];
        string[] Kinds(ShiftResult r) => r.Sets.Select(s => $"{s.Kind} {s.Complete} {s.Problem}".Trim()).ToArray();

        // Auto calls four frames a pixel shift and five a focus shift. Forcing Pixel marks the
        // five-frame run incomplete, and Focus accepts both runs.
        Assert.Equal(["PixelShift True", "FocusShift True"], Kinds(ShiftDetector.Detect(shots, 2, "Auto")));
        Assert.Equal(["PixelShift True", "PixelShift False 5 frames — pixel shift uses 4, 8, 16 or 32"],
            Kinds(ShiftDetector.Detect(shots, 2, "Pixel")));
        Assert.Equal(["FocusShift True", "FocusShift True"], Kinds(ShiftDetector.Detect(shots, 2, "Focus")));
    }

    [Fact]
    public void Shift_notes_files_without_exposure_details()
    {
        // No frame has exposure, aperture or ISO, so runs rest on shot times alone and a note says
        // so.
        List<ShiftShot> bare = [S(0, exp: null, f: null, iso: null), S(1, exp: null, f: null, iso: null), S(2, exp: null, f: null, iso: null)];
        var r = ShiftDetector.Detect(bare, 2, "Auto");
        Assert.Equal("These files have no exposure details — series were found from the shot times only.", r.Note);
        Assert.Equal([3], Sizes(r));

        // One frame with an ISO is enough to drop the note.
        bare[1] = bare[1] with { Iso = 100 };
        Assert.Null(ShiftDetector.Detect(bare, 2, "Auto").Note);
    }
}
