using ImportMediaPro.Models;
using ImportMediaPro.ViewModels;
using System.IO;
using System.IO.Hashing;

namespace ImportMediaPro.Services;

public static class ImportService
{
    const int BufferSize = 4 * 1024 * 1024;

    // Where to read a file from, and its size and dates.
    // Disk files are read straight from the path, no device needed.
    readonly record struct Source(Func<Stream> Open, long Length, DateTime WriteUtc, DateTime CreateUtc);

    static Source FromDisk(string path)
    {
        var fi = new FileInfo(path);
        return new Source(() => new FileStream(path, FileMode.Open, FileAccess.Read,
                                               FileShare.Read, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous),
                          fi.Length, fi.LastWriteTimeUtc, fi.CreationTimeUtc);
    }

    static Source FromCamera(string mtpId, string path, long size, DateTime date)
    {
        return new Source(() => MtpService.OpenRead(mtpId, path), size, date.ToUniversalTime(), date.ToUniversalTime());
    }

    static Source SourceOf(MediaItemViewModel item)
        => item.MtpDeviceId is { } mtp ? FromCamera(mtp, item.SourcePath, item.Size, item.FileDate) : FromDisk(item.SourcePath);

    static Source SourceOf(MediaItemViewModel item, ScannedFile side)
        => item.MtpDeviceId is { } mtp ? FromCamera(mtp, side.Path, side.Size, side.Date) : FromDisk(side.Path);

    // The clip's sidecars and proxies, as wanted by the settings.
    public static IEnumerable<ScannedFile> CompanionsOf(MediaItemViewModel item, ImportSettings s)
    {
        var x = item.Extras;
        if (x == null) yield break;
        if (s.IncludeVideoXml && x.Xml != null) yield return x.Xml;
        if (s.IncludeProxies && x.Proxy != null) yield return x.Proxy;
    }

    // Iterates the plan — never the card.
    // The XML and proxy files of a clip are copied next to the clip and counted into the
    // same progress.
    public static async Task<ImportResult> RunAsync(IReadOnlyList<PlanEntry> plan, ImportSettings s,
                                                    IProgress<ImportProgress> progress, CancellationToken ct,
                                                    Func<int, ImportResult, Task<bool>>? confirmDelete = null)
    {
        bool backup = s.SaveCopies && !string.IsNullOrWhiteSpace(s.CopiesLocation);
        var result = new ImportResult { VerifyEnabled = s.VerifyCopies, BackupEnabled = backup };
        var meta = MetadataRequest.From(s, s.RenameKey != "none" || s.SpecialMode != "None");

        long total = plan.Sum(p => p.Item.Size + CompanionsOf(p.Item, s).Sum(c => c.Size));
        long done = 0;

        for (int i = 0; i < plan.Count; i++)
        {
            if (ct.IsCancellationRequested) { result.Cancelled = true; break; }
            var e = plan[i];
            int index = i + 1;

            void report(string phase, string name) =>
                progress.Report(new ImportProgress(phase, index, plan.Count, name, done, total));

            void addBytes(long n) { done += n; report("Copying", e.Item.FileName); }

            try
            {
                string folder = Path.Combine(s.Location, e.RelativeFolder);
                result.FirstDestinationFolder ??= folder;

                var main = new FileRecord { Item = e.Item, Source = e.Item.SourcePath, Size = e.Item.Size };
                result.Records.Add(main);
                long before = done;
                await CopyOneAsync(main, () => SourceOf(e.Item), Path.Combine(folder, e.FileName), s, result, ct,
                                   addBytes, () => report("Verifying", e.Item.FileName),
                                   dest => {
                                       // When the plan keeps the camera's file name there is
                                       // nothing to preserve, so the original-name tag is left
                                       // out.
                                       var opts = e.FileName.Equals(e.Item.FileName, StringComparison.OrdinalIgnoreCase)
                                                    ? meta with { PreserveFilename = false }
                                                    : meta;
                                       opts = opts with { Rating = e.Item.Rating };
                                       return MetadataWriter.Apply(dest, e.Item.Kind, opts, e.Item.FileName);
                                   },
                                   backup ? e.RelativeFolder : null);
                // Progress is reset to exactly this item's size, so a skipped, failed or
                // already-present copy still advances the bar by the planned amount and never
                // drifts from the total.
                done = before + e.Item.Size;
                if (e.Item.Kind != MediaKind.Video && main.Succeeded)
                    result.FirstPhoto ??= main.Destination;

                if (main.Succeeded)
                {
                    // Second camera with the same card label: the take is on the card once,
                    // but worth having from a second card.
                    foreach (var dup in e.Item.Duplicates)
                    {
                        var rec = new FileRecord
                        {
                            Item = dup, Source = dup.SourcePath, Size = dup.Size,
                            Destination = main.Destination, Status = "Duplicate",
                            BackupDone = main.BackupDone, BackupVerified = main.BackupVerified,
                            Backup = main.Backup
                        };
                        result.Records.Add(rec);
                        if (s.VerifyCopies && main.SourceHash != null)
                        {
                            report("Checking second card", dup.FileName);
                            try
                            {
                                await using var input = SourceOf(dup).Open();
                                rec.SourceHash = await FileHasher.HashStreamAsync(input, ct);
                                // A second card only counts as verified when its bytes match and
                                // the main copy itself was verified; a matching hash against an
                                // unverified copy proves nothing.
                                rec.Verified = rec.SourceHash == main.SourceHash && main.Verified;
                                if (!rec.Verified)
                                    rec.Error = "differs from the same file on the other card — not treated as a copy";
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex) { rec.Status = "Failed"; rec.Error = $"second card: {ex.Message}"; }
                        }
                    }

                    // XML and proxies carry the clip's base name (the proxy folder keeps the
                    // camera's own name), so they follow the clip's rename either way.
                    string clipBase = e.Item.BaseName;
                    string newBase = Path.GetFileNameWithoutExtension(main.Destination);
                    foreach (var side in CompanionsOf(e.Item, s))
                    {
                        bool proxy = side == e.Item.Extras?.Proxy;
                        string rel = proxy ? Path.Combine(e.RelativeFolder, "Proxy") : e.RelativeFolder;
                        string sideName = Path.GetFileName(side.Path);
                        // Proxies take the new base name plus their own extension, while XML keeps
                        // whatever follows the clip's base name, so a clip renamed to "B" with
                        // sidecar "AM01.xml" and base "A" gives "BM01.xml".
                        string name = proxy ? newBase + Path.GetExtension(side.Path)
                                            : newBase + sideName[Math.Min(clipBase.Length, sideName.Length)..];
                        var rec = new FileRecord
                        {
                            Item = e.Item, Source = side.Path, Size = side.Size, IsCompanion = true
                        };
                        result.Records.Add(rec);
                        long sideBefore = done;
                        await CopyOneAsync(rec, () => SourceOf(e.Item, side), Path.Combine(s.Location, rel, name), s,
                                           result, ct,
                                           n => { done += n; report("Copying", sideName); },
                                           () => report("Verifying", sideName),
                                           null, backup ? rel : null);
                        // Same reset as for the main file, so companion bytes are counted exactly
                        // once whatever CopyOneAsync reported.
                        done = sideBefore + side.Size;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result.Cancelled = true;
                break;
            }
        }

        // Deletion runs after the loop, so no original is touched until every planned file has
        // been attempted; a cancelled run deletes nothing.
        await DeleteOriginalsAsync(result, s, progress, total, confirmDelete);

        result.Finished = DateTime.Now;
        return result;
    }

    static async Task CopyOneAsync(FileRecord rec, Func<Source> source, string target, ImportSettings s,
                                   ImportResult result, CancellationToken ct, Action<long> onBytes,
                                   Action onVerify, Func<string, string>? applyMetadata,
                                   string? backupRelFolder)
    {
        try
        {
            // A file gone from the card since the scan fails here, alone, like any other copy.
            var src = source();
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // Resolving before any write means an identical earlier import is recognised instead
            // of being copied again under a new suffix; the history also knows one whose JPEG was
            // tagged in place and so changed size.
            var earlier = HistoryStore.Find(rec.Item.HistoryKey);
            var (dest, present) = ResolveDestination(src, target, earlier?.Destination);
            rec.Destination = dest;

            if (present)
            {
                rec.Status = "Already present";
                if (s.VerifyCopies)
                {
                    onVerify();
                    await using (var input = src.Open())
                        rec.SourceHash = await FileHasher.HashStreamAsync(input, ct);
                    rec.DestHash = FileHasher.HashFileFromDisk(dest, ct);
                    // A copy tagged since its import can't match the card; it counts as verified
                    // when that import was, from the same card bytes.
                    rec.Verified = new FileInfo(dest).Length != src.Length
                        ? earlier is { Verified: true } && earlier.Hash == rec.SourceHash
                        : rec.SourceHash == rec.DestHash;
                    if (!rec.Verified)
                    {
                        rec.Error = "a file with this name and size is already there but its checksum differs from the card";
                        return;
                    }
                }
                // Skipped files still report their bytes so progress reaches the total.
                onBytes(src.Length);
            }
            else
            {
                rec.SourceHash = await CopyAsync(src, dest, ct, onBytes);
                rec.Status = "Copied";
                if (s.VerifyCopies)
                {
                    onVerify();
                    rec.DestHash = FileHasher.HashFileFromDisk(dest, ct);
                    rec.Verified = rec.DestHash == rec.SourceHash;
                    if (!rec.Verified)
                    {
                        rec.Error = "checksum mismatch — the copy differs from the card";
                        return;
                    }
                }
            }

            // The file is on disk before its tags are touched — a failure here leaves a
            // good verified copy in place.
            string? sidecar = null;
            // Without a tag pass, the final hash is the verified destination hash, or the source
            // hash when verification is off.
            rec.FinalHash = rec.DestHash ?? rec.SourceHash;   // correct even when no tag pass runs below
            // Files that were already present are never re-tagged, so an existing copy is not
            // modified a second time.
            if (applyMetadata != null && !present)
            {
                try
                {
                    sidecar = applyMetadata(dest);
                    // Edited JPEGs are re-hashed, since an edit can keep the length; video/audio
                    // hashes were taken before tagging
                    if (sidecar == null && rec.Item.Kind == MediaKind.Jpeg)
                        rec.FinalHash = FileHasher.HashFileFromDisk(dest, ct);
                }
                catch (Exception ex)
                {
                    // the copy itself is fine and verified — say so, don't mark the file failed
                    rec.Error = $"copied and verified, but metadata failed — {ex.Message}";
                }
            }
            else if (present && File.Exists(MetadataWriter.SidecarPath(dest)) && applyMetadata != null)
            {
                // Already present — still record the existing sidecar for the backup tree
                sidecar = MetadataWriter.SidecarPath(dest);
            }

            if (backupRelFolder != null)
            {
                string bTarget = Path.Combine(s.CopiesLocation, backupRelFolder, Path.GetFileName(dest));
                Directory.CreateDirectory(Path.GetDirectoryName(bTarget)!);
                var bSource = FromDisk(dest);
                var (bDest, bPresent) = ResolveDestination(bSource, bTarget);
                rec.Backup = bDest;
                // When the backup already exists, the expected hash is taken from the local copy,
                // so verification compares the backup against what was just written here.
                string? bHash = bPresent ? FileHasher.HashFileFromDisk(dest, ct)
                                         : await CopyAsync(bSource, bDest, ct, _ => { });
                if (s.VerifyCopies)
                {
                    rec.BackupVerified = FileHasher.HashFileFromDisk(bDest, ct) == bHash;
                    if (!rec.BackupVerified.Value)
                        rec.Error = "backup copy checksum mismatch";
                }
                // the .xml travels with the backup copy too
                if (sidecar != null)
                    File.Copy(sidecar, MetadataWriter.SidecarPath(bDest), overwrite: true);
                rec.BackupDone = true;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // FinalHash and Verified keep what they were — a failure after the bytes are
            // verified must not pretend the destination copy was verified when it wasn't
            if (rec.Status is not ("Copied" or "Already present"))
                rec.Status = "Failed";
            rec.Error = ex.Message;
        }
    }

    // Only items whose every file is safe are deleted, after confirmation; failures are
    // collected rather than swallowed.
    static async Task DeleteOriginalsAsync(ImportResult result, ImportSettings s,
                                           IProgress<ImportProgress> progress, long total,
                                           Func<int, ImportResult, Task<bool>>? confirmDelete)
    {
        if (!s.DeleteOriginals || result.Cancelled) return;

        // An item is deleted only if all its records, including duplicates and companions, pass
        // IsSafe; one unsafe record keeps the whole group on the card.
        var groups = result.Records.GroupBy(r => r.Item).Where(g => g.All(result.IsSafe)).ToList();
        if (groups.Count == 0) return;

        if (confirmDelete != null && !await confirmDelete(groups.Count, result))
        {
            result.DeleteDeclined = true;
            return;
        }

        for (int i = 0; i < groups.Count; i++)
        {
            var item = groups[i].Key;
            progress.Report(new ImportProgress("Deleting originals", i + 1, groups.Count,
                                               item.FileName, total, total));
            // sidecars and proxies first, the media file last
            foreach (var r in groups[i].OrderByDescending(r => r.IsCompanion))
            {
                var err = await DeleteWithRetryAsync(item.MtpDeviceId, r.Source);
                if (err != null)
                {
                    result.DeleteErrors.Add($"{Path.GetFileName(r.Source)}: {err}");
                    // Stopping here leaves the main media file on the card whenever a companion
                    // could not be removed.
                    break;   // don't delete a clip of which part remains
                }
                // Only main media files are counted, so the deleted count matches items, not
                // companions.
                if (!r.IsCompanion) result.Deleted++;
            }
        }
    }

    static (string Path, bool Present) ResolveDestination(Source src, string dest, string? earlier = null)
    {
        string dir = Path.GetDirectoryName(dest)!;
        string name = Path.GetFileNameWithoutExtension(dest);
        string ext = Path.GetExtension(dest);
        int n = 0;
        while (true)
        {
            string candidate = n == 0 ? dest : Path.Combine(dir, $"{name}-{n}{ext}");
            var fi = new FileInfo(candidate);
            if (!fi.Exists) return (candidate, false);

            // A name is treated as the same file when the size matches and the write times are
            // within 2 seconds, which allows for coarse timestamps on card file systems, or when
            // the history gave this very file that name, whatever its size now; anything else
            // moves on to name-1, name-2 and so on.
            if ((fi.Length == src.Length
                && Math.Abs((fi.LastWriteTimeUtc - src.WriteUtc).TotalSeconds) < 2)
                || string.Equals(candidate, earlier, StringComparison.OrdinalIgnoreCase))
                return (candidate, true);

            n++;
        }
    }

    static async Task<string> CopyAsync(Source src, string dest, CancellationToken ct, Action<long> onBytes)
    {
        // Writing to a ".part" file and moving it into place afterwards means a name without
        // ".part" only ever belongs to a complete copy, and ResolveDestination never mistakes a
        // half-written file for one already present.
        string tmp = dest + ".part";
        try
        {
            var hash = new XxHash64();
            await using (var input = src.Open())
            await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                                                     BufferSize, FileOptions.Asynchronous))
            {
                var buf = new byte[BufferSize];
                int n;
                while ((n = await input.ReadAsync(buf, ct)) > 0)
                {
                    // The hash is taken from the bytes as read from the source, so it stands for
                    // the card's contents and not for what reached the disk.
                    hash.Append(buf.AsSpan(0, n));
                    await output.WriteAsync(buf.AsMemory(0, n), ct);
                    onBytes(n);
                }
                await output.FlushAsync(ct);
                output.Flush(flushToDisk: true);   // don't leave the archive copy in a cache
            }

            if (new FileInfo(tmp).Length != src.Length)
                throw new IOException("size mismatch after copy — file not verified");

            // Timestamps are set before the move so the finished file carries the source dates,
            // which ResolveDestination compares on later runs.
            File.SetCreationTimeUtc(tmp, src.CreateUtc);
            File.SetLastWriteTimeUtc(tmp, src.WriteUtc);
            File.Move(tmp, dest);
            return FileHasher.Hex(hash.GetCurrentHashAsUInt64());
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and rethrows.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    // Card readers and cameras occasionally refuse right after the bytes are written
    // (sharing violation, thumbnail service holding the file). Retry briefly.
    static async Task<string?> DeleteWithRetryAsync(string? mtpId, string path)
    {
        string? last = null;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (mtpId != null)
                {
                    MtpService.Delete(mtpId, path);
                    return null;
                }
                if (!File.Exists(path)) return null;
                // Read-only, hidden or system attributes are cleared first, since File.Delete
                // refuses read-only files.
                if ((File.GetAttributes(path) & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                    File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                // Some card drivers report success without removing the file, so it is checked
                // again.
                if (!File.Exists(path)) return null;
                last = "file still present after delete";
            }
            catch (UnauthorizedAccessException ex) { last = "access denied (card locked or write-protected?) — " + ex.Message; }
            catch (IOException ex) { last = ex.Message; }
            // The delay grows with each attempt: 300, 600, 900, 1200 and 1500 ms, about 4.5 s over
            // all five attempts.
            await Task.Delay(300 * (attempt + 1));
        }
        return last;
    }
}
