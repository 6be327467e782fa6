/*
 * Drives the import pipeline end to end on fake cards that TestCard builds in fresh folders: scan,
 * plan with Naming.BuildPlan, copy with ImportService.RunAsync, then history, the card-safety
 * verdict, reports and sidecars. Each test pins one rule of that pipeline: verification of files
 * already at the destination, duplicates across cards, backups, deletion of originals only after
 * confirmation, cancellation, report formats and the space check. Tests that depend on the static
 * HistoryStore clear it first, because it is shared across tests. The fixed Today value keeps the
 * plans the same from run to run.
 */
using System.Text;
using System.Xml.Linq;
using ImportMediaPro.Models;
using ImportMediaPro.Services;
using ImportMediaPro.ViewModels;

namespace ImportMediaPro.Tests;

/// <summary>The import job: plan → copy and verify → history → card verdict → report.</summary>
public class ImportTests
{
    /// <summary>
    /// Handed to every BuildPlan call, both directly and through Import, so plans do not depend on
    /// the clock.
    /// </summary>
    private static readonly DateTime Today = new(2025, 6, 1);
    /// <summary>
    /// RDF namespace that Description uses to find the sidecar's rdf:Description element.
    /// </summary>
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";

    /// <summary>
    /// Calls the delegate synchronously inside Report, unlike Progress&lt;T&gt;, which posts to a
    /// captured context. The tests that read the last report or cancel from the callback rely on
    /// this.
    /// </summary>
    private sealed class OnReport(Action<ImportProgress> a) : IProgress<ImportProgress>
    {
        public void Report(ImportProgress p) => a(p);
    }

    /// <summary>The card's items as the program makes them.</summary>
    private static List<MediaItemViewModel> Scan(string card, string? label = null)
    {
        // The linker attaches side files such as a clip's XML, proxy and thumbnail to their clip.
        // Only the Media entries become items, and each item gets its extras from linked.Extras.
        var linked = SonyClipLinker.Link(MediaScanner.FindFiles(card, isDevice: true, default));
        return [.. linked.Media.Select(f =>
        {
            var item = new MediaItemViewModel(f.Path, f.Kind!.Value) { Extras = linked.Extras.GetValueOrDefault(f.Path), CardLabel = label };
            // Stills get EXIF. A video gets metadata parsed from its linked XML file when it has
            // one, and none otherwise.
            if (f.Kind != MediaKind.Video) item.Info = ExifReader.Read(f.Path, f.Kind.Value);
            else if (item.Extras?.Xml is { } xml) item.Video = VideoMetaReader.Parse(File.ReadAllBytes(xml.Path));
            return item;
        })];
    }

    /// <summary>
    /// Plans and runs in one step. A missing progress sink becomes a no-op reporter, and confirm is
    /// passed through for the delete-originals tests.
    /// </summary>
    private static Task<ImportResult> Import(IEnumerable<MediaItemViewModel> items, ImportSettings s,
        Func<int, ImportResult, Task<bool>>? confirm = null, IProgress<ImportProgress>? progress = null,
        CancellationToken ct = default) =>
        ImportService.RunAsync(Naming.BuildPlan(items, s, Today), s, progress ?? new OnReport(_ => { }), ct, confirm);

    private static string Dcim(string card) => Path.Combine(card, "DCIM", "100MSDCF");

    /// <summary>
    /// day sets the day of the month, which shows in the destination folder name; second keeps
    /// shots taken on the same day apart.
    /// </summary>
    private static TestCard.Shot On(int day, int second = 0) => new(new DateTime(2024, 5, day, 10, 0, second));

    /// <summary>Same name, size and write time as before, other bytes.</summary>
    private static void Spoil(string path)
    {
        var time = File.GetLastWriteTime(path);
        var bytes = File.ReadAllBytes(path);
        // Flips the low bit of the second-to-last byte and restores the write time, so only a
        // checksum can tell the file apart.
        bytes[^2] ^= 1;
        TestCard.Write(path, bytes, time);
    }

    /// <summary>
    /// Single() requires the sidecar to hold exactly one rdf:Description.
    /// </summary>
    private static XElement Description(string sidecar) => XDocument.Load(sidecar).Descendants(Rdf + "Description").Single();

    [Fact]
    public async Task ImportJob_CopiesVerifiesRemembersReportsAndJudgesTheCardSafe()
    {
        // Cleared because the loop below looks up every item in the history.
        HistoryStore.Clear();
        var card = TestCard.NewFolder();
        TestCard.Still(Dcim(card), "DSC00001.JPG", On(3));
        TestCard.Still(Dcim(card), "DSC00001.ARW", On(3));
        TestCard.Clip(card, "C0001", new DateTime(2024, 5, 4, 9, 0, 0));
        var items = Scan(card);
        var s = new ImportSettings { Location = TestCard.NewFolder() };
        ImportProgress? last = null;

        var plan = Naming.BuildPlan(items, s, Today);
        var result = await ImportService.RunAsync(plan, s, new OnReport(p => last = p), default);
        HistoryStore.Add(ImportReport.ToHistory(result));
        var safety = ImportReport.Evaluate(result, items);
        var report = ImportReport.Write(result, safety, s, "Card A");

        Assert.Equal(3, items.Count);   // proxy and thumbnail belong to the clip
        foreach (var e in plan)
        {
            // Companion records, such as the clip's XML, are filtered out so that each plan entry
            // pairs with its main record.
            var rec = result.Records.Single(r => r.Item == e.Item && !r.IsCompanion);
            Assert.Equal(Path.Combine(s.Location, e.RelativeFolder, e.FileName), rec.Destination);
            Assert.True(rec.Verified);
            Assert.Equal(File.ReadAllBytes(e.Item.SourcePath), File.ReadAllBytes(rec.Destination!));
            // Each main file must be in the history with the same destination and marked verified;
            // if Find returns null, default makes the comparison fail.
            Assert.Equal((rec.Destination, true), HistoryStore.Find(e.Item.HistoryKey) is { } h ? (h.Destination, h.Verified) : default);
        }
        // The clip's XML is copied beside the clip into the clip's own day folder.
        Assert.True(File.Exists(Path.Combine(s.Location, "20240504", "Videos", "C0001M01.XML")));
        // The final progress report has counted every byte.
        Assert.Equal(last!.BytesTotal, last.BytesDone);
        Assert.True(safety.Safe, string.Join(" ", safety.Reasons));
        Assert.Equal(Path.Combine(s.Location, "Import Reports", $"Import {result.Started:yyyy-MM-dd HHmmss}.txt"), report);
        Assert.True(File.Exists(Path.ChangeExtension(report, ".csv")));
    }

    [Fact]
    public async Task AFileAlreadyThere_IsVerifiedNotCopied_AndOneThatOnlyLooksTheSameIsAnError()
    {
        var card = TestCard.NewFolder();
        TestCard.Still(Dcim(card), "DSC00002.JPG", On(5));
        var items = Scan(card);
        var s = new ImportSettings { Location = TestCard.NewFolder() };
        string dest = (await Import(items, s)).Records[0].Destination!;

        // The same plan run again finds an identical file at the destination: it is verified in
        // place and counted as already present, with nothing copied.
        var again = await Import(items, s);
        Assert.Equal(("Already present", true, dest), (again.Records[0].Status, again.Records[0].Verified, again.Records[0].Destination));
        Assert.Equal((0, 1), (again.Copied, again.AlreadyPresent));
        Assert.True(ImportReport.Evaluate(again, items).Safe);

        // The destination now matches in name, size and time but not in bytes. The checksum
        // catches this, and the verdict names one failure.
        Spoil(dest);
        var bad = await Import(items, s);
        Assert.False(bad.Records[0].Verified);
        Assert.Contains("checksum differs", bad.Records[0].Error);
        Assert.Equal(["1 file failed to copy or did not verify."], ImportReport.Evaluate(bad, items).Reasons);

        // Another size under the same name is another file: the copy goes beside it.
        TestCard.Write(dest, [1, 2, 3], items[0].FileDate);
        var beside = await Import(items, s);
        Assert.Equal(("Copied", true), (beside.Records[0].Status, beside.Records[0].Verified));
        // A 3-byte file now holds the plain name, so the copy takes the -1 suffix before the
        // extension.
        Assert.Equal(Path.Combine(s.Location, "20240505", "DSC00002-1.JPG"), beside.Records[0].Destination);
    }

    [Fact]
    public async Task AJpegTaggedSinceItsImport_IsKnownByTheHistory_NotCopiedAgain()
    {
        var card = TestCard.NewFolder();
        TestCard.Still(Dcim(card), "DSC00006.JPG", On(6));
        var items = Scan(card);
        var s = new ImportSettings { Location = TestCard.NewFolder() };
        var first = await Import(items, s);
        // Recording the first run in the history is what lets the later run recognise the file
        // after it changes.
        HistoryStore.Add(ImportReport.ToHistory(first));
        string dest = first.Records[0].Destination!;
        // Tagging in place rewrites the JPEG: another length, the same dates.
        TestCard.Write(dest, [.. File.ReadAllBytes(dest), 0], File.GetLastWriteTime(dest));

        // The destination file no longer matches in size, yet the item is still reported as
        // already present at the same path.
        var again = await Import(items, s);
        Assert.Equal(("Already present", true, dest), (again.Records[0].Status, again.Records[0].Verified, again.Records[0].Destination));
    }

    [Fact]
    public async Task AFileGoneFromTheCardSinceTheScan_FailsAlone_AndTheRestIsCopied()
    {
        var card = TestCard.NewFolder();
        TestCard.Still(Dcim(card), "DSC00007.JPG", On(7));
        TestCard.Still(Dcim(card), "DSC00008.JPG", On(7, 1));
        var items = Scan(card);
        // Deleted after the scan, so the plan still lists it.
        File.Delete(items[0].SourcePath);

        var r = await Import(items, new ImportSettings { Location = TestCard.NewFolder() });
        // Records are looked up by item rather than by position.
        Assert.Equal(("Failed", "Copied"), (r.Records.Single(x => x.Item == items[0]).Status, r.Records.Single(x => x.Item == items[1]).Status));
    }

    [Fact]
    public async Task Evaluate_NamesWhatKeepsACardUnsafe()
    {
        HistoryStore.Clear();
        var card = TestCard.NewFolder();
        TestCard.Still(Dcim(card), "DSC00003.ARW", On(6));
        TestCard.Still(Dcim(card), "DSC00004.ARW", On(6, 1));
        var items = Scan(card);
        var s = new ImportSettings { Location = TestCard.NewFolder() };

        // An item left out counts as missing, unless the history holds a verified copy of it.
        HistoryStore.Add(ImportReport.ToHistory(await Import([items[0]], s)));
        // Only the second file goes into this run. The first is in the history from the run above,
        // but Evaluate still counts it as missing until its AlreadyImported flag is set.
        var second = await Import([items[1]], s);
        Assert.Equal(["1 file on the card was not imported (unchecked, filtered out, or not in the history)."],
                     ImportReport.Evaluate(second, items).Reasons);
        items[0].AlreadyImported = true;
        Assert.True(ImportReport.Evaluate(second, items).Safe);

        // Verify off: a reason of its own, and its history does not count as a verified copy.
        HistoryStore.Clear();
        // A fresh history and location, with this single run recorded unverified.
        var unverified = await Import([items[0]], new ImportSettings { Location = TestCard.NewFolder(), VerifyCopies = false });
        HistoryStore.Add(ImportReport.ToHistory(unverified));
        Assert.Equal(("Copied", false), (unverified.Records[0].Status, unverified.Records[0].Verified));
        Assert.Equal(["Verify copies was off, so the copies were not checked against the card."],
                     ImportReport.Evaluate(unverified, [items[0]]).Reasons);
        // items[0] still has AlreadyImported set, yet the earlier evaluation now fails, because
        // the history holds only an unverified copy of it.
        Assert.False(ImportReport.Evaluate(second, items).Safe);

        // An empty card is never safe.
        Assert.False(ImportReport.Evaluate(second, []).Safe);
    }

    [Fact]
    public async Task Backup_IsCopiedAndChecked_AndABadBackupKeepsTheCardUnsafe()
    {
        var card = TestCard.NewFolder();
        TestCard.Still(Dcim(card), "DSC00005.ARW", On(7));
        var items = Scan(card);
        var s = new ImportSettings { Location = TestCard.NewFolder(), SaveCopies = true, CopiesLocation = TestCard.NewFolder() };

        var rec = (await Import(items, s)).Records.Single();
        // The backup mirrors the main layout: the same day folder and file name under
        // CopiesLocation.
        Assert.Equal((Path.Combine(s.CopiesLocation, "20240507", "DSC00005.ARW"), true), (rec.Backup, rec.BackupVerified));
        Assert.Equal(File.ReadAllBytes(items[0].SourcePath), File.ReadAllBytes(rec.Backup!));

        // A backup with the same name, size and time but other bytes fails its check.
        Spoil(rec.Backup!);
        // A fresh main location with the same backup folder, so the main copy is new and verifies
        // while the spoilt backup already there fails.
        var bad = await Import(items, new ImportSettings { Location = TestCard.NewFolder(), SaveCopies = true, CopiesLocation = s.CopiesLocation });
        var b = bad.Records.Single();
        Assert.Equal((true, false, "backup copy checksum mismatch"), (b.Verified, b.BackupVerified, b.Error));
        Assert.False(ImportReport.Evaluate(bad, items).Safe);
    }

    [Fact]
    public async Task SonyXmlAndProxy_FollowTheirClipsNewName()
    {
        var card = TestCard.NewFolder();
        TestCard.Clip(card, "C0007", new DateTime(2024, 5, 8, 9, 0, 0));
        // The custom rename with text Trip names the clip Trip_0001, and IncludeProxies brings the
        // proxy along.
        var s = new ImportSettings { Location = TestCard.NewFolder(), RenameKey = "custom", RenameText = "Trip", IncludeProxies = true };

        var r = await Import(Scan(card), s);
        var videos = Path.Combine(s.Location, "20240508", "Videos");
        // The XML keeps its M01 suffix after the new base name, and the proxy goes into a Proxy
        // subfolder under the clip's new name. The records come in that order.
        Assert.Equal([Path.Combine(videos, "Trip_0001.MP4"), Path.Combine(videos, "Trip_0001M01.XML"), Path.Combine(videos, "Proxy", "Trip_0001.MP4")],
                     r.Records.Select(x => x.Destination!));
        Assert.All(r.Records, x => Assert.True(x.Verified));
        // The two companions are counted apart from the single main copy.
        Assert.Equal((1, 2), (r.Copied, r.CompanionsCopied));
        Assert.Empty(Directory.EnumerateFiles(s.Location, "*.JPG", SearchOption.AllDirectories));   // the thumbnail stays
    }

    [Fact]
    public async Task ATakeOnTwoCards_IsCopiedOnce_AndTheSecondCardCheckedAgainstIt()
    {
        var (a, b) = (TestCard.NewFolder(), TestCard.NewFolder());
        TestCard.Still(Dcim(a), "DSC00008.ARW", On(9));
        TestCard.Still(Dcim(b), "DSC00008.ARW", On(9));
        // The same file name and shot on both cards, labelled A and B, scanned A first.
        var items = Scan(a, "A").Concat(Scan(b, "B")).ToList();
        // Merge reports 1 here, and afterwards only the card A item lacks DuplicateOf, so that
        // item alone is shown and planned.
        Assert.Equal(1, CardMerge.Merge(items));
        var shown = items.Where(i => i.DuplicateOf == null).ToList();

        var r = await Import(shown, new ImportSettings { Location = TestCard.NewFolder() });
        Assert.Equal(["Copied", "Duplicate"], r.Records.Select(x => x.Status));
        // The duplicate record carries the card B item, points at the copied file's destination
        // and is verified against it.
        Assert.Equal((r.Records[0].Destination, true, items[1]), (r.Records[1].Destination, r.Records[1].Verified, r.Records[1].Item));
        Assert.True(ImportReport.Evaluate(r, items).Safe);

        // Spoiling card B's file makes the duplicate's bytes differ from the copied take, which
        // fails the duplicate and the card.
        Spoil(items[1].SourcePath);
        var differs = await Import(shown, new ImportSettings { Location = TestCard.NewFolder() });
        Assert.False(differs.Records[1].Verified);
        Assert.Contains("differs from the same file on the other card", differs.Records[1].Error);
        Assert.False(ImportReport.Evaluate(differs, items).Safe);
    }

    [Fact]
    public async Task DeleteOriginals_OnlyWhenConfirmed_AndNeverPartOfAnUnsafeClip()
    {
        var card = TestCard.NewFolder();
        var still = TestCard.Still(Dcim(card), "DSC00010.ARW", On(10));
        var clip = TestCard.Clip(card, "C0010", new DateTime(2024, 5, 10, 9, 0, 0));
        var xml = Path.ChangeExtension(clip, null) + "M01.XML";
        // The clip's proxy, which is not imported here because IncludeProxies stays off.
        var proxy = Path.Combine(card, "PRIVATE", "M4ROOT", "SUB", "C0010S03.MP4");
        var items = Scan(card);
        var s = new ImportSettings { Location = TestCard.NewFolder(), DeleteOriginals = true };

        // The confirmation returns false, so nothing is deleted and DeleteDeclined is set.
        var declined = await Import(items, s, (_, _) => Task.FromResult(false));
        Assert.Equal((true, 0), (declined.DeleteDeclined, declined.Deleted));
        Assert.All([still, clip, xml], f => Assert.True(File.Exists(f)));

        // The clip's XML is already there with other bytes: the clip and its XML stay, the still goes.
        var destXml = declined.Records.Single(x => x.Source == xml).Destination!;
        // Spoiling the XML's destination copy makes its check fail on the next run.
        Spoil(destXml);
        int asked = 0;
        // The callback records the count it is asked to confirm. That count is 1, the still alone,
        // because the clip and its XML are held back together.
        var r = await Import(items, s, (n, _) => Task.FromResult((asked = n) > 0));
        Assert.Equal((1, 1), (asked, r.Deleted));
        Assert.False(File.Exists(still));
        Assert.All([clip, xml], f => Assert.True(File.Exists(f)));

        // Restores a good copy with the source's write time, so the next run verifies the XML and
        // the clip may go.
        File.Copy(xml, destXml, overwrite: true);
        File.SetLastWriteTime(destXml, File.GetLastWriteTime(xml));
        var clipItem = items.Single(i => i.Kind == MediaKind.Video);
        var done = await Import([clipItem], s, (_, _) => Task.FromResult(true));
        Assert.All([clip, xml], f => Assert.False(File.Exists(f)));
        Assert.True(File.Exists(proxy));   // proxies were not imported, so they stay
        // Only the clip is evaluated, and it was deleted after verifying, which gives this
        // headline.
        Assert.Equal("All files verified — originals deleted from the card", ImportReport.Evaluate(done, [clipItem]).Headline);
    }

    [Fact]
    public async Task Cancelling_StopsTheRun_AndDeletesNothing()
    {
        var card = TestCard.NewFolder();
        var files = Enumerable.Range(0, 3).Select(i => TestCard.Still(Dcim(card), $"DSC0001{i}.ARW", On(11, i))).ToList();
        var items = Scan(card);
        var s = new ImportSettings { Location = TestCard.NewFolder(), DeleteOriginals = true };
        using var cts = new CancellationTokenSource();
        bool asked = false;

        // Cancels once a report carries Index 2. OnReport runs the delegate immediately, so the
        // token is set before the run moves on.
        var r = await Import(items, s, (_, _) => Task.FromResult(asked = true),
                             new OnReport(p => { if (p.Index == 2) cts.Cancel(); }), cts.Token);
        Assert.True(r.Cancelled);
        Assert.Equal(2, r.Records.Count);   // the third file was never started
        Assert.True(r.Records[0].Verified);
        // The cancelled run never asks to confirm deletion.
        Assert.False(asked);
        Assert.All(files, f => Assert.True(File.Exists(f)));
        // No .part files may remain anywhere under the destination after cancelling.
        Assert.Empty(Directory.EnumerateFiles(s.Location, "*.part", SearchOption.AllDirectories));
        Assert.Contains("The import was cancelled.", ImportReport.Evaluate(r, items).Reasons);
    }

    [Fact]
    public async Task Report_TextCsvAndMhl_OnBothDestinations()
    {
        var card = TestCard.NewFolder();
        var good = TestCard.Still(Dcim(card), "DSC00014.ARW", On(12));
        var spoilt = TestCard.Still(Dcim(card), "DSC00015.ARW", On(12, 1));
        var s = new ImportSettings { Location = TestCard.NewFolder(), SaveCopies = true, CopiesLocation = TestCard.NewFolder(), WriteMhl = true };
        // A backup placed in advance for the second shot, with the same name, size and time but
        // spoilt bytes, so only that shot's backup check fails.
        var badBackup = Path.Combine(s.CopiesLocation, "20240512", "DSC00015.ARW");
        TestCard.Write(badBackup, File.ReadAllBytes(spoilt), File.GetLastWriteTime(spoilt));
        Spoil(badBackup);
        var items = Scan(card);

        var r = await Import(items, s);
        var safety = ImportReport.Evaluate(r, items);
        var txt = ImportReport.Write(r, safety, s, "Card A")!;
        // Base name shared by the report's .txt, .csv and .mhl files and by the report copy under
        // CopiesLocation.
        string stamp = Path.GetFileNameWithoutExtension(txt);

        var text = File.ReadAllText(txt);
        Assert.Contains("Source       Card A", text);
        // ReplaceLineEndings makes the match independent of the platform's newline.
        Assert.Contains("✖ NOT SAFE TO FORMAT YET\n  - 1 file failed to copy or did not verify.", text.ReplaceLineEndings("\n"));
        Assert.Contains("PROBLEMS\n  DSC00015.ARW: backup copy checksum mismatch", text.ReplaceLineEndings("\n"));
        Assert.True(File.Exists(Path.Combine(s.CopiesLocation, "Import Reports", stamp + ".txt")));

        var rec = r.Records[0];
        var csv = File.ReadAllBytes(Path.ChangeExtension(txt, ".csv"));
        // The CSV starts with the UTF-8 byte order mark and separates rows with CRLF.
        Assert.Equal([0xEF, 0xBB, 0xBF], csv[..3]);
        var rows = Encoding.UTF8.GetString(csv[3..]).Split("\r\n");
        Assert.Equal("Status,Verified,xxHash64,Size,Source,Destination,Backup,BackupVerified,SideFile,Error", rows[0]);
        // Text fields are quoted and flags are written yes/no; the row ends with SideFile no and
        // an empty Error.
        Assert.Equal($"\"Copied\",yes,\"{rec.SourceHash}\",{rec.Size},\"{good}\",\"{rec.Destination}\",\"{rec.Backup}\",yes,no,\"\"", rows[1]);

        // Each hash list sits in its root and lists the copies beside it; the bad backup is left out.
        static string[] Listed(string root, string stamp) =>
            [.. XDocument.Load(Path.Combine(root, stamp + ".mhl")).Descendants("hash")
                .Select(h => $"{h.Element("file")!.Value} {h.Element("size")!.Value} {h.Element("xxhash64be")!.Value}")];
        // An expected entry holds the path relative to the root with a forward slash, then the
        // size and the final hash.
        string Line(FileRecord x) => $"20240512/{Path.GetFileName(x.Source)} {x.Size} {x.FinalHash}";
        Assert.Equal([Line(r.Records[0]), Line(r.Records[1])], Listed(s.Location, stamp));
        // The backup root lists only the good shot, because the other's backup failed its check.
        Assert.Equal([Line(r.Records[0])], Listed(s.CopiesLocation, stamp));
    }

    [Fact]
    public async Task RawFiles_GetAnXmpSidecar_WithRatingCreatorAndTheOriginalName()
    {
        var card = TestCard.NewFolder();
        TestCard.Still(Dcim(card), "DSC00016.ARW", On(14));
        var items = Scan(card);
        items[0].Rating = 3;
        var s = new ImportSettings
        {
            Location = TestCard.NewFolder(), RenameKey = "custom", RenameText = "Shoot", MetadataTemplate = "Basic Metadata",
            Creator = " Ann Lee ", SaveCopies = true, CopiesLocation = TestCard.NewFolder()
        };

        var rec = (await Import(items, s)).Records.Single();
        var dest = rec.Destination!;
        Assert.Equal(Path.Combine(s.Location, "20240514", "Shoot_0001.ARW"), dest);
        Assert.Equal(File.ReadAllBytes(items[0].SourcePath), File.ReadAllBytes(dest));   // the raw itself is untouched
        // The metadata goes into a sidecar beside the raw, which stays byte-identical.
        var d = Description(MetadataWriter.SidecarPath(dest));
        XNamespace mm = "http://ns.adobe.com/xap/1.0/mm/", xmp = "http://ns.adobe.com/xap/1.0/", dc = "http://purl.org/dc/elements/1.1/";
        Assert.Equal(("DSC00016.ARW", "3", "Ann Lee"),
                     ((string?)d.Attribute(mm + "PreservedFileName"), (string?)d.Attribute(xmp + "Rating"), d.Element(dc + "creator")?.Value));
        // The backup copy gets its own sidecar too.
        Assert.True(File.Exists(MetadataWriter.SidecarPath(rec.Backup!)));

        // A rename that keeps the camera's name has no original name to preserve.
        var same = await Import(items, new ImportSettings { Location = TestCard.NewFolder(), RenameKey = "advanced", AdvancedPattern = "{Original}" });
        // PreservedFileName is absent when the name is unchanged, yet the sidecar exists because
        // the rating is still 3.
        Assert.Null(Description(MetadataWriter.SidecarPath(same.Records[0].Destination!)).Attribute(mm + "PreservedFileName"));

        // Nothing to write, no sidecar.
        items[0].Rating = 0;
        var plain = await Import(items, new ImportSettings { Location = TestCard.NewFolder() });
        Assert.False(File.Exists(MetadataWriter.SidecarPath(plain.Records[0].Destination!)));
    }

    [Fact]
    public void SpaceCheck_AddsUpTargetsPerDrive_AndKeepsAGibibyteSpare()
    {
        // The two folders sit on the test drive, so 100 + 50 = 150. The empty-path entry of 7
        // yields no drive, so Single() sees one.
        var need = SpaceCheck.Compute([(TestCard.NewFolder(), 100), (TestCard.NewFolder(), 50), ("", 7)]).Single();
        Assert.Equal((Path.GetPathRoot(TestCard.Root), 150L), (need.Drive, need.Needed));
        // Enough requires free space of at least the need plus 1 GiB (1L << 30): 10 + 2^30 free
        // passes for a need of 10, and 9 + 2^30 fails.
        Assert.True(new SpaceCheck.DriveNeed("D:\\", 10, 10 + (1L << 30)).Enough);
        Assert.False(new SpaceCheck.DriveNeed("D:\\", 10, 9 + (1L << 30)).Enough);
    }
}
