/*
 * Decides whether a card can be formatted after an import and writes the import's receipt files.
 * Evaluate checks every item on the card against the result's records and the import history, and
 * returns a verdict with its reasons. Write takes that verdict and renders it, together with the
 * result, into a text report, a CSV of every record and, when enabled, an MHL hash list. These go
 * under the main destination and again under the backup. ToHistory turns successful records that
 * are not side files into history entries.
 */
namespace ImportMediaPro.Services;

using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using ImportMediaPro.Models;
using ImportMediaPro.ViewModels;

/// <summary>A plain-text record of one import, stored where the files ended up.</summary>
public static class ImportReport
{
    /// <summary>
    /// Both reports go into this subfolder of each destination root, while the .mhl is written to
    /// the root itself, so its relative paths start at the root.
    /// </summary>
    public const string FolderName = "Import Reports";

    // --- Safe to format? -------------------------------------------------------------

    public static CardSafety Evaluate(ImportResult r, IReadOnlyCollection<MediaItemViewModel> cardItems)
    {
        var reasons = new List<string>();
        if (r.Cancelled)
            reasons.Add("The import was cancelled.");
        if (!r.VerifyEnabled)
            reasons.Add("Verify copies was off, so the copies were not checked against the card.");

        // An item can own several records, for example a video and its side files, so all of them
        // are judged together.
        var byItem = r.Records.GroupBy(x => x.Item).ToDictionary(g => g.Key, g => g.ToList());

        int missing = 0, failed = 0;
        foreach (var item in cardItems)
        {
            // An item with records fails if any of them is unsafe under ImportResult.IsSafe. An
            // item with no records counts as missing unless it was already imported and its
            // history entry is marked verified.
            if (byItem.TryGetValue(item, out var set))
            {
                // Every record for the item must have a safe outcome (a duplicate counts as safe).
                if (!set.All(r.IsSafe))
                    failed++;
            }
            else if (!item.AlreadyImported || (HistoryStore.Find(item.HistoryKey)?.Verified != true))
            {
                // No record and nothing verified in the history.
                missing++;
            }
        }

        if (failed > 0) reasons.Add($"{failed} file{S(failed)} failed to copy or did not verify.");
        if (missing > 0) reasons.Add($"{missing} file{S(missing)} on the card {(missing == 1 ? "was" : "were")} not imported " +
                                     $"(unchecked, filtered out, or not in the history).");

        // An empty card is never called safe, even though nothing on it is missing or failed.
        bool safe = reasons.Count == 0 && cardItems.Count > 0;
        string headline = safe
            ? (r.Deleted > 0 ? "All files verified — originals deleted from the card"
                             : "Card safe to format — every file has a verified copy")
            : "Not safe to format yet";
        return new CardSafety(safe, headline, reasons);
    }

    // --- Writing ---------------------------------------------------------------------

    /// <summary>
    /// Writes the report into "Import Reports" under the destination and the backup destination,
    /// as a readable text file and a CSV of every file. Returns the main report's path.
    /// </summary>
    public static string? Write(ImportResult r, CardSafety safety, ImportSettings s, string sourceLabel)
    {
        // The time is written without colons because Windows file names cannot contain them; the
        // txt, csv and mhl files in both roots share this stamp.
        string stamp = $"Import {r.Started:yyyy-MM-dd HHmmss}";
        string? first = null;

        // Always where the files went; mirrored to the backup so a lost drive does not lose the record.
        foreach (var root in new[] { s.Location, r.BackupEnabled ? s.CopiesLocation : null })
        {
            // The backup slot is null when backup is off, so only the main root is written.
            if (string.IsNullOrWhiteSpace(root)) continue;
            try
            {
                // CreateDirectory does nothing if the folder already exists, and FullName gives
                // the absolute path used for both report files.
                var dir = Directory.CreateDirectory(Path.Combine(root, FolderName)).FullName;
                string txt = Path.Combine(dir, stamp + ".txt");
                File.WriteAllText(txt, Text(r, safety, s, sourceLabel), Encoding.UTF8);
                File.WriteAllText(Path.Combine(dir, stamp + ".csv"), Csv(r), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                if (s.WriteMhl)
                {
                    // This is true only for a backup root whose path differs from the main
                    // location, ignoring case. The manifest then lists the backup paths and skips
                    // backup copies that failed verification.
                    bool mirror = !string.Equals(root, s.Location, StringComparison.OrdinalIgnoreCase);
                    File.WriteAllText(Path.Combine(root, stamp + ".mhl"), Mhl(r, root, mirror),
                                      new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                }
                // The main root's report is preferred; if its write threw, the backup's path is
                // returned, and null if neither was written.
                first ??= txt;
            }
            catch { /* the report is a receipt; a locked folder must never fail an otherwise good import */ }
        }
        return first;
    }

    /// <summary>
    /// A Media Hash List (.mhl). One &lt;hash&gt; is written per file, under a path relative
    /// to the root the manifest is written into.
    /// </summary>
    private static string Mhl(ImportResult r, string root, bool backup)
    {
        // Record times are local, so they are converted to UTC with a Z suffix; the invariant
        // culture keeps the digits and separators fixed.
        static string Utc(DateTime d) =>
            d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        var x = new StringBuilder();
        x.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        x.Append("<hashlist version=\"1.1\">\n");
        x.Append("  <creatorinfo>\n");
        x.Append($"    <name>{Esc(Environment.UserName)}</name>\n");
        x.Append($"    <username>{Esc(Environment.UserName)}</username>\n");
        x.Append($"    <hostname>{Esc(Environment.MachineName)}</hostname>\n");
        // ToString(3) gives major.minor.build; a null version leaves the tool name followed by a
        // blank.
        x.Append($"    <tool>Import Media Pro {typeof(ImportReport).Assembly.GetName().Version?.ToString(3)}</tool>\n");
        x.Append($"    <startdate>{Utc(r.Started)}</startdate>\n");
        x.Append($"    <finishdate>{Utc(r.Finished)}</finishdate>\n");
        x.Append("  </creatorinfo>\n");

        foreach (var rec in r.Records)
        {
            // Each manifest describes only the copies under its own root.
            string? path = backup ? rec.Backup : rec.Destination;
            string? hash = rec.FinalHash;
            // Side files are included, but failed records, duplicates, records without a final
            // hash and files no longer on disk are left out.
            if (path is null || hash is null || !rec.Succeeded || rec.Status == "Duplicate" || !File.Exists(path))
                continue;
            // A null BackupVerified, meaning verification was off, is still listed; only an
            // explicit failure is excluded.
            if (backup && rec.BackupVerified == false)
                continue;                       // not a sound copy; the hash would be untrue

            var fi = new FileInfo(path);
            x.Append("  <hash>\n");
            // For example, root D:\Shoots and path D:\Shoots\A\clip.mp4 give A/clip.mp4.
            x.Append($"    <file>{Esc(Path.GetRelativePath(root, path).Replace('\\', '/'))}</file>\n");
            x.Append($"    <size>{fi.Length}</size>\n");
            // Size and modification time are read from the file now, not taken from the record.
            x.Append($"    <lastmodificationdate>{Utc(fi.LastWriteTime)}</lastmodificationdate>\n");
            x.Append($"    <xxhash64be>{hash}</xxhash64be>\n");
            x.Append($"    <hashdate>{Utc(r.Finished)}</hashdate>\n");
            x.Append("  </hash>\n");
        }
        x.Append("</hashlist>\n");
        return x.ToString();
    }

    /// <summary>
    /// SecurityElement.Escape returns null for null input, which becomes an empty element.
    /// </summary>
    private static string Esc(string? s) => SecurityElement.Escape(s) ?? "";

    private static string Text(ImportResult r, CardSafety safety, ImportSettings s, string sourceLabel)
    {
        var sb = new StringBuilder();
        sb.AppendLine("IMPORT MEDIA PRO — IMPORT REPORT");
        sb.AppendLine(new string('=', 60));
        sb.AppendLine($"Started      {r.Started:yyyy-MM-dd HH:mm:ss}");
        // A TimeSpan custom format needs the colons escaped.
        sb.AppendLine($"Finished     {r.Finished:yyyy-MM-dd HH:mm:ss}  ({r.Finished - r.Started:hh\\:mm\\:ss})");
        sb.AppendLine($"Source       {sourceLabel}");
        sb.AppendLine($"Destination  {s.Location}");
        if (r.BackupEnabled)
            sb.AppendLine($"Backup       {s.CopiesLocation}");
        sb.AppendLine($"Verification {(r.VerifyEnabled ? "xxHash64 — card vs. copy read back from disk (cache bypassed)" : "OFF")}");
        sb.AppendLine();
        sb.AppendLine((safety.Safe ? "✔ " : "✖ ") + safety.Headline.ToUpperInvariant());
        foreach (var reason in safety.Reasons)
            sb.AppendLine("  - " + reason);

        sb.AppendLine();
        sb.AppendLine($"Copied            {r.Copied}");
        sb.AppendLine($"Already present   {r.AlreadyPresent}");
        sb.AppendLine($"Side files        {r.CompanionsCopied} (Sony XML / proxies)");
        // The total counts every record, side files included.
        sb.AppendLine($"Verified          {r.VerifiedCount} of {r.Records.Count}");
        sb.AppendLine($"Originals deleted {r.Deleted}{(r.DeleteDeclined ? " (deletion declined)" : "")}");
        // Only succeeded records are summed, including already-present files and side files.
        sb.AppendLine($"Total size        {SpaceCheck.Size(r.Records.Where(x => x.Succeeded).Sum(x => x.Size))}");

        var problems = r.Problems.ToList();
        // A problem is any record with an Error, whatever its Status.
        if (problems.Count > 0 || r.DeleteErrors.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("PROBLEMS");
            foreach (var p in problems)
                sb.AppendLine($"  {Path.GetFileName(p.Source)}: {p.Error}");
            foreach (var e in r.DeleteErrors)
                sb.AppendLine($"  delete {e}");
        }

        sb.AppendLine();
        sb.AppendLine("FILES");
        sb.AppendLine($"  {"Status",-16} {"OK",-3} {"xxHash64",-16}  {"Size",10}  Source -> Destination (under {s.Location})");
        foreach (var rec in r.Records)
        {
            // Paths are shown relative to the main location, and the backup only gets a status
            // mark.
            string d = rec.Destination is null
                ? "(not copied)"
                : Path.GetRelativePath(s.Location, rec.Destination);
            // ✔ means verified, ✖ means verification ran but did not match, and - means
            // verification was off.
            string verified = rec.Verified ? "✔" : r.VerifyEnabled ? "✖" : "-";
            string backup = rec.Backup is null ? "" : $"  [backup {(rec.BackupVerified == true ? "✔" : rec.BackupVerified == false ? "✖" : "-")}]";
            sb.AppendLine($"  {rec.Status,-16} {verified,-3} {rec.SourceHash ?? "",-16}  {rec.Size,10}  {rec.Source} -> {d}{backup}");
        }
        return sb.ToString();
    }

    private static string Csv(ImportResult r)
    {
        var sb = new StringBuilder();
        // Rows end in CRLF, and the file is written with a byte order mark.
        sb.Append("Status,Verified,xxHash64,Size,Source,Destination,Backup,BackupVerified,SideFile,Error\r\n");
        foreach (var rec in r.Records)
        {
            // Every text field is quoted by Q, so a null becomes an empty quoted field, while
            // numbers and yes/no flags stay bare.
            string[] f =
            [
                Q(rec.Status), rec.Verified ? "yes" : "no", Q(rec.SourceHash),
                rec.Size.ToString(CultureInfo.InvariantCulture),
                Q(rec.Source), Q(rec.Destination), Q(rec.Backup),
                rec.BackupVerified is not bool ? "" : rec.BackupVerified.Value ? "yes" : "no",
                rec.IsCompanion ? "yes" : "no", Q(rec.Error)
            ];
            sb.Append(string.Join(",", f)).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Embedded quotes are doubled, so say "hi" becomes "say ""hi""".
    /// </summary>
    internal static string Q(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>Convert an import's outcomes into history records to remember.</summary>
    public static IEnumerable<HistoryRecord> ToHistory(ImportResult r) =>
        r.Records.Where(x => !x.IsCompanion && x.Succeeded && x.Destination is not null)
                 .Select(x => new HistoryRecord(x.Item.HistoryKey, x.Source, x.Destination!,
                                                x.SourceHash, r.VerifyEnabled && r.IsSafe(x), DateTime.Now));

    /// <summary>
    /// 1 gives "" and any other count, including 0, gives "s".
    /// </summary>
    private static string S(int n) => n == 1 ? "" : "s";
}
