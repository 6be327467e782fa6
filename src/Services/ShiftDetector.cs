using ImportMediaPro.Models;

namespace ImportMediaPro.Services;

/// <summary>
/// Finds the multi-shot series — pixel shifts and focus stacks — in a card's RAW files and checks that each
/// pixel shift has a frame count the camera can produce.
///
/// Everything here works from EXIF alone, and deliberately not from file names — this runs on files that
/// may already have been renamed. Shots are grouped by shot TIME and by matching exposure settings.
/// </summary>
public sealed record ShiftShot(
    string Key,
    DateTime Time,              // shot time
    string Camera,              // "Canon EOS R5"
    double? ExposureSeconds,    // shutter speed in seconds
    double? FNumber,            // aperture as f-number, e.g. 11
    int? Iso,                   // ISO, e.g. 200
    double? FocalLength);       // lens focal length in mm, e.g. 35

public sealed record ShiftSet(
    IReadOnlyList<ShiftShot> Shots,
    ShiftKind Kind,
    bool Complete,
    string? Problem)           // why a pixel shift is incomplete, when it is
{
    /// <summary>PS for a pixel shift, FS for a focus stack.</summary>
    public string Prefix => Kind == ShiftKind.PixelShift ? "PS" : "FS";

    /// <summary>The folder name for this kind of series.</summary>
    public string TypeFolder => Kind == ShiftKind.PixelShift ? "PIXELSHIFT" : "FOCUSSHIFT";
}

public sealed record ShiftResult(
    IReadOnlyList<ShiftSet> Sets,
    IReadOnlyList<ShiftShot> Singles,   // frames that did not form a series
    string? Note);

public static class ShiftDetector
{
    /// <summary>Frame counts a camera's pixel shift produces, smallest first.</summary>
    public static readonly IReadOnlyList<int> PixelShiftCounts = [4, 8, 16, 32];

    /// <summary>
    /// A series is at least this many frames; shorter runs are left as single shots.
    /// </summary>
    public const int MinFrames = 3;

    /// <summary>
    /// Splits a time-ordered list of raw shots into series. <paramref name="type"/> says which kind the workflow wants:
    /// <c>Pixel</c> takes every series as a pixel shift and checks its frame count, <c>Focus</c> takes every series as a
    /// focus stack, and anything else takes a series as a pixel shift when its frame count is one a pixel shift has.
    /// </summary>
    public static ShiftResult Detect(IReadOnlyList<ShiftShot> shots, double maxGapSeconds, string type)
    {
        // 1. Break the time line wherever it is quiet or the settings change.
        var runs = new List<List<ShiftShot>>();
        List<ShiftShot>? run = null;
        foreach (var s in shots)
        {
            // A run starts at the first shot and wherever StartsNewRun says so; input is assumed
            // time-ordered, so an unsorted list only splits into more runs.
            if (run is null || StartsNewRun(run[^1], s, maxGapSeconds)) { run = []; runs.Add(run); }
            run.Add(s);
        }

        // 2. Runs too short to be a series stay single; the rest are classified.
        var sets = new List<ShiftSet>();
        var singles = new List<ShiftShot>();
        foreach (var r in runs)
        {
            // Runs of one or two frames go to singles; an empty shot list yields no sets and no
            // singles.
            if (r.Count < MinFrames) { singles.AddRange(r); continue; }
            sets.Add(Classify(r, type));
        }

        // The note needs at least two shots and all three exposure fields missing on every one.
        var note = shots.Count > 1 && shots.All(s => s.ExposureSeconds is null && s.FNumber is null && s.Iso is null)
            ? "These files have no exposure details — series were found from the shot times only." : null;
        return new ShiftResult(sets, singles, note);
    }

    /// <summary>Two shots are in the same series if they are close in time AND were taken with the same settings.</summary>
    private static bool StartsNewRun(ShiftShot prev, ShiftShot next, double maxGap)
    {
        // The gap is measured from the end of the previous exposure: a 30 s shot stamped at 0 s
        // and the next at 32 s gives a 2 s gap.
        if (next.Time - prev.Time is { TotalSeconds: var gap } && gap - (prev.ExposureSeconds ?? 0) > maxGap) return true;
        if (next.Time < prev.Time)                       return true;   // clock jumped back — new card, new batch
        if (!Same(prev.Camera, next.Camera))             return true;   // different body — not the same operation
        if (!Same(prev.ExposureSeconds, next.ExposureSeconds, relative: 0.02)) return true;
        if (!Same(prev.FNumber, next.FNumber, absolute: 0.05)) return true;    // f 2.8 → f 3.2 is a change
        // ISO must match exactly, but only when both shots have it.
        if (prev.Iso is { } a && next.Iso is { } b && a != b) return true;
        if (!Same(prev.FocalLength, next.FocalLength, absolute: 0.5)) return true;
        return false;
    }

    /// <summary>
    /// A missing value on either side counts as a match, so absent EXIF never splits a run.
    /// </summary>
    private static bool Same(string? a, string? b)
        => a is null || b is null || string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool Same(double? a, double? b, double absolute = 0, double relative = 0)
        => a is not { } x || b is not { } y || Math.Abs(x - y) <= Math.Max(absolute, relative * Math.Max(Math.Abs(x), Math.Abs(y)));

    private static ShiftSet Classify(List<ShiftShot> run, string type)
    {
        // Only 4, 8, 16 or 32 frames count; a run of 12 is not alignable.
        bool alignable = PixelShiftCounts.Contains(run.Count);

        switch (type)
        {
            case "Pixel":
                return new ShiftSet(run, ShiftKind.PixelShift, alignable,
                    alignable ? null : $"{run.Count} frames — pixel shift uses 4, 8, 16 or 32");
            // Focus stacks are always complete, whatever their frame count.
            case "Focus":   return new ShiftSet(run, ShiftKind.FocusShift, true, null);
            // Left to the detector: a pixel-shift frame count makes a pixel shift, anything else a focus stack.
            default:      return new ShiftSet(run, alignable ? ShiftKind.PixelShift : ShiftKind.FocusShift, true, null);
        }
    }
}
