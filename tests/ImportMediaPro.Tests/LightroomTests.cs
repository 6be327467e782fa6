/*
 * Tests LightroomService's hand-over to the catalog application: job files written to a queue
 * folder, per-import catalogs copied from a template, installing the plug-in's Lua files, and the
 * plug-in taking jobs. The plug-in tests run it under lua5.1 with the repository's run.lua. They
 * need that executable on the path, and they read its output and log. These tests share real
 * folders (queue, plug-in, template catalog, app data), so a test that needs a clean state deletes
 * it first.
 */
using System.Diagnostics;
using ImportMediaPro.Services;

/// <summary>
/// The Lightroom hand-over: job files, per-import catalogs, the plug-in's install, and the plug-in
/// itself taking jobs under the Lua stand-in for Lightroom (stubs/lightroom).
/// </summary>
public class LightroomTests
{
    static readonly string Repo = FindRepo();

    /// <summary>
    /// Walks up from the test binaries' folder to the first ancestor holding a stubs folder, and
    /// takes that as the repository root.
    /// </summary>
    static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    [Fact]
    public void QueueJob_WritesTheJobFile()
    {
        // Two files, one in bracket set HDR 1 and one with no set. The collection name contains a
        // newline.
        var job = LightroomService.QueueJob([new("/card/A.ARW", "HDR 1"), new("/card/B.JPG", null)],
            @"D:\Shoot\Shoot.lrcat", "Wedding\nParty", true);
        Assert.Equal(LightroomService.QueueFolder, Path.GetDirectoryName(job));
        Assert.EndsWith(".job", job);
        // No .tmp file remains once QueueJob returns. The plug-in treats .tmp files as unfinished,
        // as the half-written job below shows.
        Assert.False(File.Exists(job + ".tmp"));
        // One key=value per line with \n endings. The newline in the collection name becomes a
        // space, brackets on is written as 1, and each file is its path, a tab and its set name,
        // with nothing after the tab for no set.
        Assert.Equal("version=1\ncatalog=D:\\Shoot\\Shoot.lrcat\ncollectionSet=Import Media Pro\n" +
                     "collection=Wedding Party\nbrackets=1\nfile=/card/A.ARW\tHDR 1\nfile=/card/B.JPG\t\n",
            File.ReadAllText(job));
        File.Delete(job);
    }

    [Fact]
    public void CreateCatalog_CopiesTheTemplate_AndReusesAnExistingCatalog()
    {
        // With no template present, CreateCatalog must refuse.
        if (File.Exists(LightroomService.TemplateCatalog)) File.Delete(LightroomService.TemplateCatalog);
        var dir = TestCard.NewFolder();
        Assert.Throws<InvalidOperationException>(() => LightroomService.CreateCatalog(Path.Combine(dir, "Shoot")));

        var blank = Path.Combine(dir, "Blank.lrcat");
        File.WriteAllText(blank, "blank");
        LightroomService.SetTemplate(blank);
        // A path given without an extension gets .lrcat, and its missing parent folder is created.
        var catalog = LightroomService.CreateCatalog(Path.Combine(dir, "new", "Shoot"));
        Assert.Equal(Path.Combine(dir, "new", "Shoot.lrcat"), catalog);
        Assert.Equal("blank", File.ReadAllText(catalog));

        File.WriteAllText(catalog, "photos");
        // An existing catalog is returned as it is and is not overwritten by the template.
        Assert.Equal(catalog, LightroomService.CreateCatalog(catalog));
        Assert.Equal("photos", File.ReadAllText(catalog));
    }

    [Fact]
    public void InstallPlugin_WritesEveryLuaFile_AndOutdatedSeesAChange()
    {
        var installed = LightroomService.PluginFolder;
        if (Directory.Exists(installed)) Directory.Delete(installed, true);
        // Nothing installed does not count as outdated.
        Assert.False(LightroomService.PluginOutdated); // nothing installed yet

        LightroomService.InstallPlugin();
        var source = Path.Combine(Repo, "src", "LightroomPlugin", "ImportMediaPro.lrplugin");
        // The installed folder must hold exactly the source .lua files, with names compared in
        // sorted order and contents compared file by file.
        var names = Directory.GetFiles(source, "*.lua").Select(f => Path.GetFileName(f)).Order().ToList();
        Assert.Equal(names, Directory.GetFiles(installed).Select(f => Path.GetFileName(f)).Order());
        foreach (var name in names)
            Assert.Equal(File.ReadAllText(Path.Combine(source, name)), File.ReadAllText(Path.Combine(installed, name)));
        Assert.True(LightroomService.PluginInstalled);
        Assert.False(LightroomService.PluginOutdated);

        var watcher = Path.Combine(installed, "QueueWatcher.lua");
        File.AppendAllText(watcher, "-- edited\n");
        // Any change to an installed file marks the plug-in outdated, and so does a missing file.
        Assert.True(LightroomService.PluginOutdated);
        File.Delete(watcher);
        Assert.True(LightroomService.PluginOutdated);
    }

    [Fact]
    public void Plugin_TakesAQueuedJob_IntoItsCollections()
    {
        ClearQueue();
        var card = TestCard.NewFolder();
        var (a, b, c) = (Photo(card, "A.ARW"), Photo(card, "B.ARW"), Photo(card, "C.JPG"));
        // No catalog is named, so the job goes to whichever catalog is open. Bracket sets are on.
        var job = LightroomService.QueueJob([new(a, "HDR 1"), new(b, "HDR 1"), new(c, null)], null, "Wedding", true);

        var (output, _) = RunPlugin();
        // The run prints each added photo, then each collection path with its members indented. A
        // bracket set becomes a collection under the collection name plus " brackets".
        Assert.Equal($"""
            photo {a}
            photo {b}
            photo {c}
            collection Import Media Pro/Wedding
              {a}
              {b}
              {c}
            collection Import Media Pro/Wedding brackets/HDR 1
              {a}
              {b}
            """, output.TrimEnd('\n'));
        // A job that has been taken is removed from the queue.
        Assert.False(File.Exists(job));
    }

    [Fact]
    public void Plugin_LeavesJobsForAnotherCatalog_FailedJobs_AndHalfWrittenOnes()
    {
        ClearQueue();
        var dir = TestCard.NewFolder();
        var open = Path.Combine(dir, "Shoot.lrcat");
        var photo = Photo(dir, "A.JPG");
        // The open catalog written another way (case, backslashes); bracket sets off.
        var mine = LightroomService.QueueJob([new(photo, "HDR 1")], open.ToUpperInvariant().Replace('/', '\\'), "Mine", false);
        Thread.Sleep(5); // job names carry the millisecond
        var other = LightroomService.QueueJob([new(photo, null)], Path.Combine(dir, "Other.lrcat"), "Other", false);
        Thread.Sleep(5);
        // This job names a missing photo, so it fails. It stays queued and the file name appears
        // in the log.
        var broken = LightroomService.QueueJob([new(Path.Combine(dir, "gone.JPG"), null)], null, "Broken", false);
        var half = Path.Combine(LightroomService.QueueFolder, "import-half.job.tmp"); // not a job yet
        File.WriteAllText(half, "version=1\ncatalog=\ncollectionSet=Import Media Pro\ncollection=Half\nbrackets=0\n");

        // The open catalog is passed to the run, so the job for Other.lrcat is left alone.
        var (output, log) = RunPlugin(open);
        Assert.StartsWith($"photo {photo}\ncollection Import Media Pro/Mine\n  {photo}\n", output);
        // Bracket sets were off for this job, so no brackets collection is made even though the
        // photo has a set name.
        Assert.DoesNotContain("brackets", output);
        Assert.False(File.Exists(mine));
        Assert.True(File.Exists(other));
        Assert.True(File.Exists(broken));
        Assert.True(File.Exists(half));
        Assert.Contains("gone.JPG", log);
    }

    static void ClearQueue()
    {
        if (Directory.Exists(LightroomService.QueueFolder)) Directory.Delete(LightroomService.QueueFolder, true);
    }

    /// <summary>
    /// Writes a tiny file through TestCard, stamped with the current time, and returns its path.
    /// </summary>
    static string Photo(string dir, string name) => TestCard.Write(Path.Combine(dir, name), [0xFF, 0xD8, 0xFF, 0xD9], DateTime.Now);

    /// <summary>One pass of the plug-in over the app-data folder: the stand-in's catalog, and its log.</summary>
    static (string Output, string Log) RunPlugin(string? openCatalog = null)
    {
        // Both pipes are redirected. Stderr is read asynchronously while stdout is read to the
        // end, so neither pipe can fill up and stall the process.
        var psi = new ProcessStartInfo("lua5.1") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(Repo, "stubs", "lightroom", "run.lua"));
        // The plug-in is pointed at the app-data folder, where it looks for the queue.
        psi.ArgumentList.Add(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        if (openCatalog != null) psi.ArgumentList.Add(openCatalog);
        using var lua = Process.Start(psi)!;
        var log = lua.StandardError.ReadToEndAsync();
        var output = lua.StandardOutput.ReadToEnd();
        lua.WaitForExit();
        // A nonzero exit fails the test, with the plug-in's log as the message.
        Assert.True(lua.ExitCode == 0, log.Result);
        return (output, log.Result);
    }
}
