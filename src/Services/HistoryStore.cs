using System.IO;
using System.Text.Json;

namespace ImportMediaPro.Services;

/// <summary>One import, remembered forever — like Lightroom Classic's catalog, so a photo imported in January is still recognised
/// as a duplicate next January, and the original destination survives the drive it was copied to being ejected.</summary>
public sealed record HistoryRecord(string Key, string Source, string Destination, string Hash, bool Verified, DateTime ImportedAt);

/// <summary><c>%AppData%\ImportMediaPro\history.jsonl</c> — plain append-only JSON, indexed by name+size+captured so the scanner can
/// tell an already-imported file from a genuinely new one without hashing it (which would mean re-reading the whole card).</summary>
public static class HistoryStore
{
    /// <summary>Override for tests and portable installs.</summary>
    private static readonly string FilePath =
        Environment.GetEnvironmentVariable("IMPORTMEDIAPRO_HISTORY") is { Length: > 0 } p
        ? p
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ImportMediaPro", "history.jsonl");

    private static readonly object Gate = new();
    private static Dictionary<string, HistoryRecord>? _index;

    /// <summary>
    /// Name uppercased and capture time to the second, e.g. "img_0001.jpg", 8123456 bytes,
    /// 2024-03-05 14:07:09 gives "IMG_0001.JPG|8123456|20240305140709".
    /// </summary>
    public static string KeyFor(string originalName, long size, DateTime captured) =>
        $"{originalName.ToUpperInvariant()}|{size}|{captured:yyyyMMddHHmmss}";

    private static Dictionary<string, HistoryRecord> Index
    {
        get
        {
            lock (Gate)
            {
                // Loaded once on first use; later calls reuse the in-memory dictionary until
                // Clear.
                if (_index is not null) return _index;
                _index = [];
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var line in File.ReadLines(FilePath))
                        {
                            // A damaged or half-written line is skipped alone, so one bad record
                            // never hides the rest of the history.
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            try
                            {
                                var r = JsonSerializer.Deserialize<HistoryRecord>(line);
                                // When a key appears again, the later line wins, since the file is
                                // only ever appended to.
                                if (r is not null) _index[r.Key] = r;
                            }
                            catch { }
                        }
                }
                catch { }
                return _index;
            }
        }
    }

    /// <summary>The earlier import of this exact file, or null.</summary>
    public static HistoryRecord? Find(string key)
    {
        // Index takes Gate itself, so it is fetched before locking here; Monitor locks are
        // re-entrant either way.
        var index = Index;
        lock (Gate) return index.TryGetValue(key, out var r) ? r : null;
    }

    public static int Count { get { var i = Index; lock (Gate) return i.Count; } }

    /// <summary>Returns why the file could not be written, or null.</summary>
    public static string? Add(IEnumerable<HistoryRecord> records)
    {
        var list = records.ToList();
        if (list.Count == 0) return null;
        var index = Index;
        lock (Gate)
        {
            // The in-memory index is updated even if the disk write below fails, so duplicates are
            // still spotted for the rest of this session.
            foreach (var r in list) index[r.Key] = r;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Appends one JSON object per line, never rewriting the file, so existing history
                // stays intact.
                File.AppendAllLines(FilePath, list.Select(r => JsonSerializer.Serialize(r)));
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

    public static void Clear()
    {
        // A fresh empty index replaces the old one rather than forcing a reload, so the deleted
        // file is not read back.
        // The index is emptied only once the file is gone, so a locked file keeps both.
        lock (Gate) { try { File.Delete(FilePath); _index = []; } catch { } }
    }
}
