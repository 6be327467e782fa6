/*
 * Turns import settings and a list of media items into a plan that gives each item a destination
 * folder and file name. BuildPlanDetailed keeps the items the media filter allows and sorts them
 * by effective date, then by source path. It numbers each distinct shot key in that order, then
 * sends photos through bracket, shift, flash or normal naming. Videos get their own numbering and
 * folders. FolderRelative builds date or custom folders, while RenameBase and ApplyPattern build
 * base names. The option lists hold the key strings that this planning code compares against.
 */
using System.Text.RegularExpressions;
using ImportMediaPro.Models;
using ImportMediaPro.ViewModels;

namespace ImportMediaPro.Services;

public static partial class Naming
{
    /// <summary>
    /// Invariant culture keeps date and number text the same whatever the user's locale, which
    /// matters for month names from MMM formats.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // Folder / rename presets as {Key, Display}. "today:"/"shot:" keys carry
    // .NET date format strings; '/' separates nested folders.
    public static readonly IReadOnlyList<NameOption> FolderOptions =
    [
        new("none", "None"),
        new("custom", "Custom Name"),
        new("today:yyyyMMdd", "Today's Date (yyyymmdd)"),
        new("shot:yyyyMMdd", "Shot Date (yyyymmdd)"),
        new("shot:yyMMdd", "Shot Date (yymmdd)"),
        new("shot:MMddyy", "Shot Date (mmddyy)"),
        new("shot:MMdd", "Shot Date (mmdd)"),
        new("shot:yyyy/MMdd", "Shot Date (yyyy/mmdd)"),
        new("shot:yyyy/MM/dd", "Shot Date (yyyy/mm/dd)"),
        new("shot:yyyy/MM", "Shot Date (yyyy/mm)"),
        new("shot:yyyy-MM-dd", "Shot Date (yyyy-mm-dd)"),
        new("shot:yyyy/yyyy-MM-dd", "Shot Date (yyyy/yyyy-mm-dd)"),
    ];

    /// <summary>
    /// Keys "none", "custom", "subfolder" and "advanced" are handled by name in RenameBase. Any
    /// other key is split at its colon by SplitKey.
    /// </summary>
    public static readonly IReadOnlyList<NameOption> RenameOptions =
    [
        new("none", "Do not rename files"),
        new("today:yyyyMMdd", "Today's Date (yyyymmdd)"),
        new("shot:yyyyMMdd", "Shot Date (yyyymmdd)"),
        new("shot:yyMMdd", "Shot Date (yymmdd)"),
        new("shot:MMddyy", "Shot Date (mmddyy)"),
        new("shot:MMdd", "Shot Date (mmdd)"),
        new("shot:yyyyMMMdd", "Shot Date (yyyymonddd)"),
        new("shot:MMMddyyyy", "Shot Date (monddyyyy)"),
        new("custom", "Custom Name"),
        new("subfolder", "Same as Subfolder Name"),
        new("advanced", "Advanced Rename..."),
    ];

    /// <summary>
    /// These keys are compared literally in BuildPlanDetailed. Note that "None" is capitalised
    /// here, unlike the "none" folder and rename keys.
    /// </summary>
    public static readonly IReadOnlyList<NameOption> SpecialModes =
    [
        new("None", "None"),
        new("Bracket", "Bracket"),
        new("Flash", "Flash"),
        new("Shift", "Pixel / focus shift"),
    ];

    public static readonly IReadOnlyList<NameOption> ShiftTypes =
    [
        new("Auto", "Auto (4/8/16/32 frames = pixel shift)"),
        new("Pixel", "All pixel shift"),
        new("Focus", "All focus shift"),
    ];

    /// <summary>
    /// The chosen size is passed to BracketDetector and is also the expected total shown in the
    /// header of an incomplete set.
    /// </summary>
    public static readonly IReadOnlyList<int> BracketSizes = [3, 5, 7, 9];

    public static readonly IReadOnlyList<NameOption> MediaFilters =
    [
        new("Both", "Photos and videos"),
        new("Photos", "Photos only"),
        new("Videos", "Videos only"),
    ];

    public static readonly IReadOnlyList<NameOption> BracketGroupings =
    [
        new("Count", "Frame count"),
        new("EV", "Exposure (EV)"),
    ];

    /// <summary>
    /// Matched in VideoGroupFolder, where "None" falls to the default branch and adds no folder.
    /// </summary>
    public static readonly IReadOnlyList<NameOption> VideoOrganizeOptions =
    [
        new("None", "No extra folders"),
        new("Format", "By format (4K 23.98p)"),
        new("Profile", "By picture profile (S-Log3)"),
    ];

    /// <summary>
    /// Inserted under the date folder only when the media filter is "Both".
    /// </summary>
    public const string VideoSubfolder = "Videos";

    /// <summary>Normal-mode folder path (relative) for a date, per the settings.</summary>
    public static string FolderRelative(ImportSettings s, DateTime shot, DateTime today)
    {
        // An empty result makes Path.Combine place items directly in the destination root.
        if (s.SubfolderKey == "none")
            return "";
        // Sanitize turns '/' into '_', so a custom name always yields a single folder level, never
        // nested ones.
        if (s.SubfolderKey == "custom")
            return Sanitize(s.SubfolderCustom.Trim());
        var (root, fmt) = SplitKey(s.SubfolderKey);
        var d = root == "today" ? today : shot;
        // Each '/'-separated segment is formatted on its own and combined, so "yyyy/MM" gives a
        // year folder holding a month folder.
        return Path.Combine(fmt.Split('/').Select(p => d.ToString(p, Inv)).ToArray());
    }

    /// <summary>Rename <b>base</b> name for item #seq (without extension), or null to keep the original.</summary>
    public static string? RenameBase(ImportSettings s, MediaItemViewModel item, int seq, string relFolder, DateTime today)
    {
        // Padding width is 4, or the digit count of RenameStart if larger. With RenameStart 10000
        // and seq 12, the result is "00012". PadLeft never truncates a longer number.
        var seqStr = seq.ToString(Inv).PadLeft(Math.Max(4, s.RenameStart.ToString(Inv).Length), '0');
        var text = s.RenameText.Trim();
        switch (s.RenameKey)
        {
            case "none": return null;
            // Join drops empty parts, so an empty custom text yields just the sequence number.
            case "custom": return Join(text, seqStr);
            case "subfolder":
                // The trailing separator is trimmed so GetFileName returns the last folder name
                // instead of an empty string. When there is no subfolder, the rename text is used
                // instead.
                var sub = Path.GetFileName(relFolder.TrimEnd(Path.DirectorySeparatorChar));
                return Join(string.IsNullOrEmpty(sub) ? text : sub, seqStr);
            // The pattern result is returned as is; BuildPlanDetailed applies Sanitize to it.
            case "advanced": return ApplyPattern(s.AdvancedPattern, item, seq, relFolder, today);
        }
        // A key without a colon falls back to the yyyyMMdd format.
        var (root, fmt) = SplitKey(s.RenameKey);
        // Any root other than "today" uses the item's effective date.
        var d = root == "today" ? today : item.EffectiveDate;
        // For "shot:yyMMdd", text "Trip" and seq "0007", the result is the six-digit date, then
        // "_Trip_0007".
        return Join(d.ToString(fmt, Inv), text, seqStr);
    }

    /// <summary>
    /// Matches {name} or {name:arg}. The argument runs to the next '}', so it cannot itself contain
    /// a closing brace.
    /// </summary>
    [GeneratedRegex(@"\{(\w+)(?::([^}]*))?\}")]
    private static partial Regex TokenRx();

    /// <summary>Substitutes {original} {seq:N} {shot:fmt} {today:fmt} {folder} {camera} {ext}.</summary>
    public static string ApplyPattern(string pattern, MediaItemViewModel item, int seq, string relFolder, DateTime today)
    {
        return TokenRx().Replace(pattern, m =>
        {
            var arg = m.Groups[2].Success ? m.Groups[2].Value : null;
            // Token names are case-insensitive. Unknown tokens such as "{foo}" are left in the
            // output unchanged. A non-numeric {seq:} argument falls back to width 4.
            return m.Groups[1].Value.ToLowerInvariant() switch
            {
                "original" => item.BaseName,
                "seq" => seq.ToString(Inv).PadLeft(int.TryParse(arg, out var n) ? n : 4, '0'),
                "shot" => item.EffectiveDate.ToString(arg ?? "yyyyMMdd", Inv),
                "today" => today.ToString(arg ?? "yyyyMMdd", Inv),
                "folder" => Path.GetFileName(relFolder.TrimEnd(Path.DirectorySeparatorChar)),
                "camera" => item.Info?.CameraModel ?? "",
                "ext" => item.Extension.TrimStart('.'),
                _ => m.Value,
            };
        });
    }

    /// <summary>The "what to import" selector: Both / Photos / Videos.</summary>
    public static bool Includes(string mediaFilter, MediaKind kind) => mediaFilter switch
    {
        "Photos" => kind != MediaKind.Video,
        "Videos" => kind == MediaKind.Video,
        _ => true,
    };

    /// <summary>
    /// Bracket and Shift are non-null only when that special mode ran with at least one photo.
    /// </summary>
    public sealed record PlanResult(List<PlanEntry> Entries, BracketResult? Bracket, ShiftResult? Shift = null);

    /// <summary>Extra video sub-folder for the format/profile grouping
    /// (Format/Profile only). Null = no extra folder.</summary>
    private static string? VideoGroupFolder(string organize, VideoMeta? v) => organize switch
    {
        "Format" => v?.Width is null ? "Other" : Sanitize((v.ResolutionLabel + " " + v.Fps).Trim()),
        "Profile" => v?.Gamma is null ? "Other" : v.ProfileLabel,
        _ => null,
    };

    /// <summary>
    /// The single planning entry point shared by the preview grid and the import worker,
    /// so what the user sees is exactly what's copied.
    /// </summary>
    public static List<PlanEntry> BuildPlan(IEnumerable<MediaItemViewModel> items, ImportSettings s, DateTime today) =>
        BuildPlanDetailed(items, s, today).Entries;

    /// <summary>Like <see cref="BuildPlan"/> but also exposes the bracket / shift
    /// detection result, so the UI can show an accurate summary.</summary>
    public static PlanResult BuildPlanDetailed(IEnumerable<MediaItemViewModel> items, ImportSettings s, DateTime today)
    {
        // The path tie-break gives a fixed order for equal dates, so shot numbers match between
        // the preview and the import.
        var all = items.Where(i => Includes(s.MediaFilter, i.Kind))
            .OrderBy(i => i.EffectiveDate).ThenBy(i => i.SourcePath, StringComparer.OrdinalIgnoreCase).ToList();
        // Anything not a video counts as a photo, matching the rule in Includes.
        var photos = all.Where(i => i.Kind != MediaKind.Video).ToList();
        var videos = all.Where(i => i.Kind == MediaKind.Video).ToList();
        var entries = new List<PlanEntry>(all.Count);

        BracketResult? bracket = null;
        ShiftResult? shift = null;
        // The index is built from photos only, so photo numbering is not shifted by videos.
        var shotIndex = ShotIndex(photos);

        // With no photos, bracket and shift modes fall to the else branch, which then has nothing
        // to add.
        if (s.SpecialMode == "Bracket" && photos.Count > 0)
        {
            bracket = DetectBrackets(photos, shotIndex, s);

            // Maps each shot key to its set index, its position in that set, and the set itself.
            var map = new Dictionary<string, (int g, int o, BracketSet Set)>();
            for (var g = 0; g < bracket.Sets.Count; g++)
                for (var o = 0; o < bracket.Sets[g].Shots.Count; o++)
                    map[bracket.Sets[g].Shots[o].Key] = (g, o, bracket.Sets[g]);

            foreach (var item in photos)
            {
                // The indexer assumes the detector placed every shot into some set; a missing key
                // would throw.
                var (g, o, set) = map[item.ShotKey]; // every photo is part of a shot
                // With SpecialStart 1, the third set (g=2) goes to BRACKET/BRACKET3 and its first
                // frame is named "3BRACKET0" plus the extension. Files that share a shot key share
                // o and differ only by extension.
                var n = s.SpecialStart + g;
                var folder = Path.Combine(FolderRelative(s, item.EffectiveDate, today), "BRACKET", "BRACKET" + n);
                var file = n + "BRACKET" + o + item.Extension;
                // Incomplete sets show the larger of the expected size and the actual count. A
                // 5-frame size holding 3 shots gives "2/5 ⚠".
                var header = $"BRACKET{n} · {o + 1}/{(set.Complete ? set.Shots.Count : Math.Max(s.BracketSize, set.Shots.Count))}";
                entries.Add(new PlanEntry(item, folder, file, set.Complete ? header : header + " ⚠", !set.Complete, set.Problem));
            }
        }
        else if (s.SpecialMode == "Shift" && photos.Count > 0)
        {
            shift = DetectShift(photos, shotIndex, s);

            var map = new Dictionary<string, (int g, int o, ShiftSet Set)>();
            for (var g = 0; g < shift.Sets.Count; g++)
                for (var o = 0; o < shift.Sets[g].Shots.Count; o++)
                    map[shift.Sets[g].Shots[o].Key] = (g, o, shift.Sets[g]);

            foreach (var item in photos)
            {
                var baseFolder = FolderRelative(s, item.EffectiveDate, today);
                // Shots not in any shift set keep their original name in the normal folder.
                if (!map.TryGetValue(item.ShotKey, out var hit))
                {
                    entries.Add(new PlanEntry(item, baseFolder, item.FileName));
                    continue;
                }
                var n = s.SpecialStart + hit.g;
                // The file name is kept; only the folder shows the set type and its number.
                var folder = Path.Combine(baseFolder, hit.Set.TypeFolder, hit.Set.Prefix + n);
                var header = $"{hit.Set.Prefix}{n} · {hit.o + 1}/{hit.Set.Shots.Count}";
                entries.Add(new PlanEntry(item, folder, item.FileName, hit.Set.Complete ? header : header + " ⚠", !hit.Set.Complete, hit.Set.Problem));
            }
        }
        else
        {
            foreach (var item in photos)
            {
                // Files sharing a shot key get the same index, so paired files of one shot get the
                // same number.
                var shotIdx = shotIndex[item.ShotKey];
                var rel = FolderRelative(s, item.EffectiveDate, today);
                if (s.SpecialMode == "Flash")
                {
                    var n = s.SpecialStart + shotIdx;
                    // With SpecialStart 100 and shot index 2, the file becomes "102" plus its
                    // extension, inside FLASH.
                    entries.Add(new PlanEntry(item, Path.Combine(rel, "FLASH"), n + item.Extension, $"FLASH {n}"));
                }
                else
                {
                    var baseName = RenameBase(s, item, s.RenameStart + shotIdx, rel, today);
                    entries.Add(new PlanEntry(item, rel, baseName == null ? item.FileName : Sanitize(baseName) + item.Extension));
                }
            }
        }

        // Videos get their own shot numbering; they are renamed only in
        // normal mode and may be grouped by format or picture profile.
        var vShotIndex = ShotIndex(videos);
        foreach (var item in videos)
        {
            var rel = FolderRelative(s, item.EffectiveDate, today);
            // rel, not folder, is passed to RenameBase below, so "subfolder" renaming uses the
            // date folder name, not "Videos" or the group folder.
            var folder = s.MediaFilter == "Both" ? Path.Combine(rel, VideoSubfolder) : rel;
            var group = VideoGroupFolder(s.VideoOrganize, item.Video);
            if (group != null)
                folder = Path.Combine(folder, group);
            // Videos are renamed only in normal mode; every special mode keeps their original file
            // names.
            var baseName = s.SpecialMode == "None"
                ? RenameBase(s, item, s.RenameStart + vShotIndex[item.ShotKey], rel, today)
                : null;
            entries.Add(new PlanEntry(item, folder, baseName == null ? item.FileName : Sanitize(baseName) + item.Extension));
        }

        return new PlanResult(entries, bracket, shift);
    }

    /// <summary>
    /// Each shot is summarised by its earliest date and, for each field, the first value present
    /// among its files. Groups are ordered by shot index, so the detector sees shots in planned
    /// order.
    /// </summary>
    private static ShiftResult DetectShift(List<MediaItemViewModel> photos, Dictionary<string, int> shotIndex, ImportSettings s) =>
        ShiftDetector.Detect(
            photos.GroupBy(i => i.ShotKey)
                .OrderBy(g => shotIndex[g.Key])
                .Select(g =>
                {
                    // Files without metadata are dropped before the per-field lookups.
                    var infos = g.Select(i => i.Info).Where(i => i is not null).ToList();
                    return new ShiftShot(
                        g.Key,
                        g.Min(i => i.EffectiveDate),
                        infos.Select(i => i!.CameraModel).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)),
                        infos.Select(i => i!.ExposureSeconds).FirstOrDefault(v => v.HasValue),
                        infos.Select(i => i!.FNumber).FirstOrDefault(v => v.HasValue),
                        infos.Select(i => i!.Iso).FirstOrDefault(v => v.HasValue),
                        infos.Select(i => i!.FocalLength).FirstOrDefault(v => v.HasValue));
                })
                .ToList(),
            s.ShiftMaxGap, s.ShiftType);

    private static Dictionary<string, int> ShotIndex(List<MediaItemViewModel> ordered)
    {
        // Numbers each distinct shot key in first-seen order.
        var idx = new Dictionary<string, int>();
        // TryAdd keeps the first index for a repeated key, so keys A, A, B give A=0 and B=1.
        foreach (var item in ordered)
            idx.TryAdd(item.ShotKey, idx.Count);
        return idx;
    }

    /// <summary>
    /// Each shot's exposure bias is the first value found among its files. The grouping flag is
    /// true only for the "EV" setting.
    /// </summary>
    private static BracketResult DetectBrackets(List<MediaItemViewModel> photos, Dictionary<string, int> shotIndex, ImportSettings s) =>
        BracketDetector.Detect(
            photos.GroupBy(i => i.ShotKey)
                .OrderBy(g => shotIndex[g.Key])
                .Select(g => new BracketShot(g.Key, g.Min(i => i.EffectiveDate),
                    g.Select(i => i.Info?.ExposureBias).FirstOrDefault(e => e.HasValue)))
                .ToList(),
            s.BracketSize, s.BracketGrouping == "EV", s.BracketMaxGap);

    private static (string root, string format) SplitKey(string key)
    {
        var i = key.IndexOf(':');
        // Only the first colon splits the key, so "shot:yyyy/MM" gives ("shot", "yyyy/MM").
        return i < 0 ? (key, "yyyyMMdd") : (key[..i], key[(i + 1)..]);
    }

    /// <summary>
    /// Null and empty parts are skipped so no doubled or stray underscores appear.
    /// </summary>
    private static string Join(params string[] parts) =>
        string.Join("_", parts.Where(p => !string.IsNullOrEmpty(p)));

    public static string Sanitize(string name)
    {
        // Each character that is invalid in a file name on the running platform becomes '_', which
        // includes both path separators.
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }
}
