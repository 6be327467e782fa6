namespace ImportMediaPro.Services;

public sealed record LaunchArgs(string? SourcePath, bool FromAutoPlay)
{
    public static LaunchArgs Parse(IReadOnlyList<string> args)
    {
        string? source = null;
        bool auto = false;
        for (int i = 0; i < args.Count; i++)
        {
            string a = args[i];
            // Only the first bare argument is taken as the source; later bare arguments are
            // ignored, but "--source" always overrides an earlier value.
            if (a.Equals("--autoplay", StringComparison.OrdinalIgnoreCase))
                auto = true;
            else if (a.Equals("--source", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Count)
                source = Clean(args[++i]);
            else if (!a.StartsWith("--") && source == null)
                source = Clean(a);
        }
        // only an existing directory is a source; a drive root counts as an AutoPlay launch
        if (source != null && !Directory.Exists(source)) source = null;
        // A drive root given as the source counts as an AutoPlay launch even without "--autoplay".
        return new LaunchArgs(source, auto || (source != null && IsDriveRoot(source)));
    }

    static string Clean(string p)
    {
        p = p.Trim().Trim('"');
        // For example, "D:" becomes "D:\", which is the drive root rather than the current
        // directory on that drive.
        if (p.Length == 2 && p[1] == ':') p += @"\";   // Drive(D:) is not a path GetFiles can use
        return p;
    }

    static bool IsDriveRoot(string p) => Path.GetPathRoot(p)?.TrimEnd('\\') == p.TrimEnd('\\');
}
