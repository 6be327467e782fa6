namespace ImportMediaPro.Models;

/// <summary>
/// The small media summary shown about a selected video clip, read from its
/// camera XML.
/// </summary>
public sealed class VideoMeta
{
    /// <summary>Original camera creation time — true shoot date/time.</summary>
    public DateTime? Created { get; set; }

    public int? Width { get; set; }
    public int? Height { get; set; }

    /// <summary>Capture frame rate, e.g. "23.98p".</summary>
    public string? Fps { get; set; }

    /// <summary>Clip duration in seconds.</summary>
    public double? DurationSeconds { get; set; }

    /// <summary>Capture gamma equation, e.g. S-Log3/S-Gamut3.Cine — drives the "Profile" label.</summary>
    public string? Gamma { get; set; }

    /// <summary>Start timecode decoded as HH:MM:SS:FF.</summary>
    public string? StartTimecode { get; set; }

    public string? Codec { get; set; }
    public string? Camera { get; set; }

    /// <summary>Resolution class — 8K / 4K / HD — or the raw size when smaller.</summary>
    public string ResolutionLabel
    {
        get
        {
            if (Width is int w)
            {
                // Width alone sets the class, so 3840×1600 is still 4K; below 1920 the exact size
                // is shown, e.g. 1280×720.
                var label = w >= 7680 ? "8K" : w >= 3840 ? "4K" : w >= 1920 ? "HD"
                    : Height is int h ? $"{w}×{h}" : null;
                if (label != null) return label;
            }
            // "?" appears when the width is unknown, or when a small width has no height.
            return "?";
        }
    }

    /// <summary>Colour profile — the camera gamma equation reduced to a short name.</summary>
    public string ProfileLabel
    {
        get
        {
            var g = Gamma?.ToLowerInvariant() ?? "";
            // Matching is by prefix on the lower-cased text, so "s-log3-cine" counts as S-Log3
            // before the Cine check is reached.
            if (g.StartsWith("s-log3")) return "S-Log3";
            if (g.StartsWith("s-log2")) return "S-Log2";
            if (g.StartsWith("hlg")) return "HLG";
            if (g.Contains("cine")) return "Cine";
            // Any other non-empty gamma is "Standard"; only a missing one is "Unknown".
            return g.Length > 0 ? "Standard" : "Unknown";
        }
    }

    /// <summary>One-line summary, e.g. "4K · 23.98p · S-Log3 · 0:30".</summary>
    public string Summary
    {
        get
        {
            var parts = new[]
            {
                Width is null ? null : ResolutionLabel,
                Fps,
                Gamma is null ? null : ProfileLabel,
                DurationSeconds is { } d
                    ? TimeSpan.FromSeconds(d).ToString(d >= 3600 ? @"h\:mm\:ss" : @"m\:ss")
                    : null,
            };
            // Missing parts drop out entirely, so no empty segments or doubled separators appear.
            return string.Join(" · ", parts.Where(s => !string.IsNullOrEmpty(s)));
        }
    }
}
