/*
 * Imports three bracketed raw shots and one clip into a fresh folder, then checks what
 * MainViewModel.HandToLightroom returns and queues. The queue folder is redirected through the
 * IMPORTMEDIAPRO_LRQUEUE environment variable for this test only and reset in finally, so later
 * tests see no override. In current-catalog mode one job file is expected, listing each imported
 * file and, for the raws, the bracket set name. Switching to a catalog by name with no blank
 * catalog present must only return a note and add no job.
 */
using ImportMediaPro.Models;
using ImportMediaPro.Services;
using ImportMediaPro.ViewModels;

/// <summary>What follows an import in the main view model: the hand-off to Lightroom.</summary>
public class HandOffTests
{
    [Fact]
    public async Task An_import_is_queued_for_Lightroom_with_its_bracket_sets()
    {
        var t = new DateTime(2024, 3, 15, 10, 0, 0);
        var card = TestCard.NewFolder();
        TestCard.Still(Path.Combine(card, "DCIM"), "DSC00001.ARW", new(t));
        // These three shots, a second apart with differing exposure offsets, are the ones the
        // assertions below expect to land in one bracket folder.
        TestCard.Still(Path.Combine(card, "DCIM"), "DSC00002.ARW", new(t.AddSeconds(1), Ev: -1));
        TestCard.Still(Path.Combine(card, "DCIM"), "DSC00003.ARW", new(t.AddSeconds(2), Ev: 1));
        TestCard.Clip(card, "C0001", t);
        var items = MainViewModel.ListItems(new SourceOption("Card", card, true), CancellationToken.None);
        items.ForEach(MainViewModel.ReadMetadata);
        var s = new ImportSettings { Location = TestCard.NewFolder(), SpecialMode = "Bracket", LightroomMode = "CurrentCatalog" };
        var plan = Naming.BuildPlan(items, s, t);
        var result = await ImportService.RunAsync(plan, s, new Progress<ImportProgress>(), CancellationToken.None);
        var queue = TestCard.NewFolder();
        Environment.SetEnvironmentVariable("IMPORTMEDIAPRO_LRQUEUE", queue);
        try
        {
            var notes = MainViewModel.HandToLightroom(result, plan, s, "Card");

            // Four files are the three raws plus the clip. The second note reports that the
            // application itself was not found, yet the job file is still written.
            Assert.Equal(["Lightroom: 4 files queued for the open catalog.", "Lightroom: Lightroom Classic was not found."], notes);
            Assert.True(LightroomService.PluginInstalled);
            var job = File.ReadAllLines(Directory.GetFiles(queue, "*.job").Single());
            Assert.Contains("catalog=", job);
            Assert.Contains($"collection={result.Started:yyyy-MM-dd} Card", job);
            var raw = Path.Combine(s.Location, "20240315", "BRACKET", "BRACKET1001", "1001BRACKET1.ARW");
            // Job file lines are tab-separated: the file path, then the bracket set name, which
            // stays empty for the clip checked next.
            Assert.Contains($"file={raw}\tBRACKET1001", job);
            Assert.Contains($"file={Path.Combine(s.Location, "20240315", "Videos", "C0001.MP4")}\t", job);

            // A catalog by name needs the blank catalog first; saying so is all that happens.
            if (LightroomService.HasTemplate) File.Delete(LightroomService.TemplateCatalog);
            // The template is deleted above, so this mode has no blank catalog to start from.
            s.LightroomMode = "ByCatalogName";
            s.LightroomCatalogName = "Shoot";
            Assert.Equal(["Lightroom: Set up the blank catalog first (Lightroom panel)."], MainViewModel.HandToLightroom(result, plan, s, "Card"));
            // Still a single job: the named-catalog call added nothing to the queue.
            Assert.Single(Directory.GetFiles(queue, "*.job"));
        }
        finally { Environment.SetEnvironmentVariable("IMPORTMEDIAPRO_LRQUEUE", null); }
    }
}
