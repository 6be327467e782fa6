namespace ImportMediaPro.Services;

using ImportMediaPro.ViewModels;

/// <summary>Bracket sets found in a run of shots, with the EV pattern and set size they suggest.</summary>
public sealed record BracketResult(
    IReadOnlyList<BracketSet> Sets,
    IReadOnlyList<double>? Pattern,
    int? LikelySize,
    string? Note);

/// <summary>
/// Groups consecutive shots into bracket sets.
///
/// Cameras shoot different numbers of frames per bracket, so this reads the
/// EV pattern back out of the shots instead of guessing.
/// </summary>
public static class BracketDetector
{
    public static BracketResult Detect(
        IReadOnlyList<BracketShot> shots, int size, bool byEv, double maxGapSeconds)
    {
        // The size is at least 1, so Chunk always moves forward and Greedy never opens empty sets.
        size = Math.Max(1, size);

        // Without EV values that differ between frames there is nothing to
        // check the sets against, so they are grouped by frame count only.
        if (shots.Count(s => s.Ev != null) < Math.Min(shots.Count, 2) ||
            shots.Where(s => s.Ev != null).Select(s => Round(s.Ev!.Value)).Distinct().Count() <= 1)
        {
            // A single shot or an empty run gets no note, because there is nothing to compare it
            // with.
            string? note = shots.Count < 2 ? null
                : "No EV differences between frames — sets can't be checked, grouped by frame count.";
            return new BracketResult(
                Chunk(shots, size).Select(c => new BracketSet(c, c.Count == size,
                    c.Count == size ? null : $"{c.Count} of {size} frames")).ToList(),
                null, null, note);
        }

        var pattern = DominantPattern(shots, size, maxGapSeconds);

        var wanted = byEv ? Greedy(shots, size, maxGapSeconds, pattern?[0]) : Chunk(shots, size);
        var sets   = wanted.Select(c => Validate(c, size, pattern)).ToList();

        // A different set size is only suggested when it repeats.
        int? likelySize = null;

        // Grouping without a size limit shows how many frames the camera
        // actually put into each bracket.
        var unfilled = Greedy(shots, int.MaxValue, maxGapSeconds, null);
        // unfilled is never empty when shots has entries. Ties between sizes go to whichever group
        // occurs first.
        int common = unfilled.GroupBy(c => c.Count).OrderByDescending(g => g.Count()).First().Key;
        if (common >= 3 && common != size && unfilled.Count(c => c.Count == common) >= 2)
            likelySize = common;

        return new BracketResult(sets, pattern, likelySize, null);
    }

    static List<List<BracketShot>> Chunk(IReadOnlyList<BracketShot> shots, int size)
    {
        var chunks = new List<List<BracketShot>>();
        for (int i = 0; i < shots.Count; i += size)
            chunks.Add(shots.Skip(i).Take(size).ToList());
        return chunks;
    }

    /// <summary>
    /// Start a new set when the current one is full, on a large timing gap,
    /// or on an EV already in the set. When <paramref name="startEv"/> is
    /// provided, a return to that first EV starts the next set even back-to-back.
    /// </summary>
    static List<List<BracketShot>> Greedy(
        IReadOnlyList<BracketShot> shots, int size, double maxGap, double? startEv)
    {
        var groups = new List<List<BracketShot>>();
        List<BracketShot>? cur = null;
        foreach (var shot in shots)
        {
            // A set opens on the first shot and after each full set. Passing int.MaxValue as the
            // size turns off the size limit.
            bool start = cur == null || cur.Count >= size;
            if (!start && cur!.Count > 0)
            {
                var last = cur[^1];
                if ((shot.Time - last.Time).TotalSeconds > maxGap)
                    start = true;
                else if (shot.Ev is double ev)
                {
                    double v = Round(ev);
                    // An EV already in this group starts the next bracket,
                    // however quickly.
                    if (cur.Any(c => c.Ev is double e && Round(e) == v)) start = true;
                    // A return to the first frame's EV starts the next cycle.
                    else if (startEv is double ev0 && v == ev0) start = true;
                }
            }
            if (start)
            {
                cur = new List<BracketShot>();
                groups.Add(cur);
            }
            cur!.Add(shot);
        }
        return groups;
    }

    /// <summary>The bracketing actually used: an EV pattern that stays together in time and repeats.</summary>
    static List<double>? DominantPattern(IReadOnlyList<BracketShot> shots, int size, double maxGap)
    {
        var found = new List<(string Key, List<double> Pattern, double Gap)>();
        for (int i = 0; i + size <= shots.Count; i++)
        {
            var slice = shots.Skip(i).Take(size).ToList();
            if (slice.Any(s => s.Ev == null)) continue;

            var evs = slice.Select(s => Round(s.Ev!.Value)).ToList();
            // A window only counts as a pattern if every frame has its own EV. A repeat means the
            // window spans two brackets.
            if (evs.Distinct().Count() != size) continue;

            // The whole window must fit within size times the allowed gap. With size 3 and a 2 s
            // gap, frames spread over more than 6 s are not a pattern.
            if ((slice[^1].Time - slice[0].Time).TotalSeconds > maxGap * size) continue;

            // The first window has no preceding shot, so its gap is NaN and is left out of the
            // median.
            double gap = i == 0 ? double.NaN
                : (shots[i].Time - shots[i - 1].Time).TotalSeconds;
            found.Add((string.Join("|", evs), evs, gap));
        }
        if (found.Count == 0) return null;

        // Each candidate pattern with how often it occurs and the median pause
        // before it starts.
        var stats = found.GroupBy(c => c.Key).Select(g => (
            Evs:    g.First().Pattern,
            Count:  g.Count(),
            MedianGap: Median(g.Select(c => c.Gap).Where(x => !double.IsNaN(x)).ToList())
        )).ToList();

        // Only patterns seen at least half as often as the most frequent one
        // compete. Judge by gap first, then a start on EV 0, then count.
        var top = stats.Max(g => g.Count);
        // With a top count of 5, patterns seen 3 times stay in (6 >= 5) and patterns seen twice
        // drop out (4 < 5).
        var kept = stats.Where(g => g.Count * 2 >= top);

        // Candidates are ordered first by the longest median pause before them. A pattern that
        // starts right after a pause is more likely a real bracket start than a window that begins
        // mid-set.
        return kept.OrderByDescending(g => Math.Round(g.MedianGap, 1))
                   .ThenByDescending(g => g.Evs[0] == 0)
                   .ThenByDescending(g => g.Count)
                   .First().Evs;
    }

    static double Median(List<double> xs)
    {
        // When all gaps are NaN the list is empty and the median is 0, which ranks that pattern
        // last on gap.
        if (xs.Count == 0) return 0;
        xs.Sort();
        return xs.Count % 2 == 1 ? xs[xs.Count / 2]
                                 : (xs[xs.Count / 2 - 1] + xs[xs.Count / 2]) / 2;
    }

    static BracketSet Validate(List<BracketShot> set, int size, List<double>? pattern)
    {
        if (set.Count < size)
            return new BracketSet(set, false, $"{set.Count} of {size} frames");
        if (set.Count > size)
            return new BracketSet(set, false, $"{set.Count} frames, expected {size}");

        var evs = set.Select(s => s.Ev is double e ? Round(e) : (double?)null).ToList();
        if (evs.Any(e => e == null)) return new BracketSet(set, false, "some frames have no EV");
        if (evs.Distinct().Count() != evs.Count)
            return new BracketSet(set, false, "repeated EV (" + Fmt(evs) + ")");
        // A set that matches the pattern's EVs in a different order is still rejected.
        if (pattern != null && !evs.Select(e => e!.Value).SequenceEqual(pattern))
            return new BracketSet(set, false, "EV " + Fmt(evs) + " — usual " + Fmt(pattern!.Cast<double?>()));

        return new BracketSet(set, true, null);
    }

    // Signed EVs to one decimal, "?" where a frame has none.
    public static string Fmt(IEnumerable<double?> evs) =>
        string.Join(" / ", evs.Select(e => e is double v ? v == 0 ? "0" : v.ToString("+0.#;−0.#") : "?"));

    /// <summary>
    /// EVs snap to the nearest third of a stop, so 0.3 and 0.34 both become 1/3 and compare equal;
    /// an exact tie such as 1/6 rounds away from zero.
    /// </summary>
    static double Round(double ev) => Math.Round(ev * 3, MidpointRounding.AwayFromZero) / 3;
}
