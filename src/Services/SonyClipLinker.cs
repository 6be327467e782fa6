/*
 * Splits a scanned file list into the media to show and per-clip extras. A first pass indexes XML,
 * proxy and thumbnail files by a key of the folder above their own plus the clip base name, and
 * marks proxies and all THMBNL files as hidden. A second pass keeps every other file that has a
 * Kind and attaches extras to videos in CLIP folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ImportMediaPro.Models;

namespace ImportMediaPro.Services;

// Sony clip folders: the proxy `SUB/<Clip>S01.MP4` and the thumbnails in `THMBNL/` are hidden
// from the media list; together with the `CLIP/<Clip>M01.XML` metadata they attach to the main
// video clip in `CLIP/`. Same parent folder + same clip base = same group.
public static partial class SonyClipLinker
{
    /// <summary>
    /// Media keeps input order. Extras is keyed by the main clip's path, compared
    /// case-insensitively.
    /// </summary>
    public sealed record Result(List<ScannedFile> Media, Dictionary<string, ClipExtras> Extras);

    /// <summary>
    /// The greedy base takes everything before the last M plus two digits, so C0001M01.XML gives
    /// C0001.
    /// </summary>
    [GeneratedRegex(@"^(?<base>.+)M\d\d\.XML$", RegexOptions.IgnoreCase)]
    private static partial Regex XmlRx();

    [GeneratedRegex(@"^(?<base>.+)S\d\d\.MP4$", RegexOptions.IgnoreCase)]
    private static partial Regex ProxyRx();

    [GeneratedRegex(@"^(?<base>.+)T\d\d\.JPG$", RegexOptions.IgnoreCase)]
    private static partial Regex ThumbRx();

    public static Result Link(IReadOnlyList<ScannedFile> all)
    {
        // For ".../M4ROOT/CLIP/C0001.MP4", Dir gives "CLIP" and Parent gives ".../M4ROOT", so
        // clips in different card roots never share a key.
        static string Dir(string r) => Path.GetFileName(Path.GetDirectoryName(r) ?? "").ToUpperInvariant();
        static string Parent(string s) => Path.GetDirectoryName(Path.GetDirectoryName(s) ?? "") ?? "";

        var xmlByClip = new Dictionary<string, ScannedFile>(StringComparer.OrdinalIgnoreCase);
        var proxyByClip = new Dictionary<string, ScannedFile>(StringComparer.OrdinalIgnoreCase);
        var thumbByClip = new Dictionary<string, ScannedFile>(StringComparer.OrdinalIgnoreCase);
        var grouped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var f in all)
        {
            var n = Path.GetFileName(f.Path);
            Match m;
            // TryAdd keeps the first file seen for a key. XML files are not marked as grouped, so
            // they stay in media if they have a Kind.
            if (Dir(f.Path) == "CLIP" && (m = XmlRx().Match(n)).Success) { xmlByClip.TryAdd(Parent(f.Path) + "|" + m.Groups["base"].Value, f); continue; }
            if (Dir(f.Path) == "SUB" && (m = ProxyRx().Match(n)).Success) { proxyByClip.TryAdd(Parent(f.Path) + "|" + m.Groups["base"].Value, f); grouped.Add(f.Path); continue; }
            // Every file in THMBNL is hidden, including ones whose names do not match the
            // thumbnail pattern.
            if (Dir(f.Path) == "THMBNL")
            {
                if ((m = ThumbRx().Match(n)).Success) thumbByClip.TryAdd(Parent(f.Path) + "|" + m.Groups["base"].Value, f);
                grouped.Add(f.Path);
            }
        }

        var media = new List<ScannedFile>();
        var extras = new Dictionary<string, ClipExtras>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in all)
        {
            if (f.Kind is null || grouped.Contains(f.Path)) continue;
            media.Add(f);
            if (f.Kind != MediaKind.Video || Dir(f.Path) != "CLIP") continue;
            // C0001.MP4 under M4ROOT gives the key "…M4ROOT|C0001". That matches
            // CLIP/C0001M01.XML, SUB/C0001S01.MP4 and THMBNL/C0001T01.JPG.
            var k = Parent(f.Path) + "|" + Path.GetFileNameWithoutExtension(f.Path);
            xmlByClip.TryGetValue(k, out var xml);
            proxyByClip.TryGetValue(k, out var prx);
            thumbByClip.TryGetValue(k, out var thm);
            // Only clips with at least one extra get an entry, and the parts that are missing stay
            // null.
            if (xml is not null || prx is not null || thm is not null) extras[f.Path] = new ClipExtras(xml, prx, thm);
        }
        return new Result(media, extras);
    }
}
