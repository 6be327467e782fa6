using System.IO;
using ImportMediaPro.Models;

namespace ImportMediaPro.Services;

/// <summary>
/// Lists candidate files only; classification and sorting happen here, while clip linking is left
/// to callers.
/// </summary>
public static class MediaScanner
{
    private static readonly EnumerationOptions ScanOptions = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
    };

    /// <summary>
    /// Lists the files under <paramref name="root"/> (a card's DCIM and PRIVATE folders, or a
    /// folder you pick), sorted by path. Hidden and system folders are skipped, inaccessible
    /// ones are ignored; no metadata is read here.
    /// </summary>
    public static List<ScannedFile> FindFiles(string root, bool isDevice, CancellationToken ct)
    {
        var roots = new List<string>();
        if (isDevice)
        {
            foreach (var sub in new[] { "DCIM", "PRIVATE" })
            {
                var p = Path.Combine(root, sub);
                if (Directory.Exists(p)) roots.Add(p);
            }
        }
        // A device without DCIM or PRIVATE, or any non-device root, is scanned whole.
        if (roots.Count == 0) roots.Add(root);

        var all = new List<ScannedFile>();
        foreach (var r in roots)
        {
            foreach (var fi in new DirectoryInfo(r).EnumerateFiles("*", ScanOptions))
            {
                // Checked per file, so cancelling stops mid-folder, not just between roots.
                ct.ThrowIfCancellationRequested();
                // macOS metadata sidecars ("._name"): resource forks/attrs, not media
                if (fi.Name.StartsWith("._")) continue;
                all.Add(new ScannedFile(fi.FullName, fi.Length, fi.LastWriteTime, MediaTypes.Classify(fi.FullName)));
            }
        }
        // Case-insensitive ordinal sort gives a stable order regardless of enumeration order or
        // filename casing across roots.
        all.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));

        return all;
    }

    /// <summary>Paths of importable media only, for per-file callers (metadata check, tests).</summary>
    public static List<string> FindMediaFiles(string root, bool isDevice, CancellationToken ct)
        => SonyClipLinker.Link(FindFiles(root, isDevice, ct)).Media.Select(f => f.Path).ToList();
}
