/*
 * Tests the settings side of the program: the named import profiles, the last-used settings, the
 * update check against a stubbed HTTP feed, launch-argument parsing and the import history. Every
 * per-user path resolves under the temporary root that TestCard sets up through environment
 * variables, so these tests touch only test folders. Profile tests delete the profiles folder
 * first so that each listing reflects only their own saves.
 */
using ImportMediaPro.Models;
using ImportMediaPro.Services;

namespace ImportMediaPro.Tests;

public class SettingsTests
{
    /// <summary>
    /// APPDATA and XDG_CONFIG_HOME point at TestCard's temporary appdata folder, so this resolves
    /// there on any platform.
    /// </summary>
    static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    static readonly string Profiles = Path.Combine(AppData, "ImportMediaPro", "profiles");

    // ---- profiles

    [Fact]
    public void A_saved_profile_is_listed_loaded_and_deleted()
    {
        if (Directory.Exists(Profiles)) Directory.Delete(Profiles, true);
        var s = new ImportSettings { Location = "/photos/weddings", RenameStart = 7, VerifyCopies = false };

        ProfileStore.Save("Weddings", s);
        Assert.Equal("Weddings", s.ProfileName);
        // "Default" is listed although it was never saved, and it comes ahead of the saved names.
        Assert.Equal(["Default", "Weddings"], ProfileStore.Names());

        var back = ProfileStore.Load("Weddings")!;
        Assert.Equal(("Weddings", "/photos/weddings", 7, false), (back.ProfileName, back.Location, back.RenameStart, back.VerifyCopies));

        ProfileStore.Delete("Weddings");
        Assert.Equal(["Default"], ProfileStore.Names());
        Assert.Null(ProfileStore.Load("Weddings"));
    }

    [Fact]
    public void Default_comes_first_once_names_are_sorted_and_bad_files_load_as_null()
    {
        if (Directory.Exists(Profiles)) Directory.Delete(Profiles, true);
        Assert.Equal(["Default"], ProfileStore.Names());   // no folder yet

        // A name with slashes is stored with underscores in their place, as the next assertion
        // shows.
        foreach (var n in new[] { "beta", "Default", "Alpha", "Jobs/../../Escape" }) ProfileStore.Save(n, new ImportSettings());
        // The name is made safe for a file name, so it cannot leave the profiles folder.
        Assert.Equal(["Default", "Alpha", "beta", "Jobs_.._.._Escape"], ProfileStore.Names());
        Assert.False(File.Exists(Path.Combine(AppData, "Escape.json")));

        // Deleting "default" in lower case leaves a profile that still loads as "Default" and
        // still heads the list.
        ProfileStore.Delete("default");
        Assert.NotNull(ProfileStore.Load("Default"));
        Assert.Equal("Default", ProfileStore.Names()[0]);

        // Truncated JSON loads as null, the same result as a profile that has no file.
        File.WriteAllText(Path.Combine(Profiles, "Broken.json"), "{ \"RenameStart\": ");
        Assert.Null(ProfileStore.Load("Broken"));
        Assert.Null(ProfileStore.Load("Missing"));
    }

    [Fact]
    public void The_last_used_settings_survive_a_restart()
    {
        SettingsStore.Save(new ImportSettings { ProfileName = "Weddings", WindowWidth = 1200 });
        // WindowWidth is compared as a double, so the saved 1200 reads back as 1200.0.
        Assert.Equal(("Weddings", 1200.0), (SettingsStore.Load().ProfileName, SettingsStore.Load().WindowWidth));

        // A file holding just "null" or garbage gives fresh defaults.
        var file = Path.Combine(AppData, "ImportMediaPro", "settings.json");
        // "null" parses to no object and "{oops" fails to parse, yet both loads fall back to a
        // ProfileName of "Default".
        foreach (var text in new[] { "null", "{oops" })
        {
            File.WriteAllText(file, text);
            Assert.Equal("Default", SettingsStore.Load().ProfileName);
        }
    }

    // ---- updates

    static Task<UpdateCheck> Check(int status, string body) =>
        UpdateService.CheckAsync(new StubHttp((status, body)), new Version(1, 2, 0));

    [Fact]
    public async Task A_newer_version_on_the_feed_is_offered_with_its_notes()
    {
        // StubHttp answers with the given status and body and records each request in Sent.
        var http = new StubHttp((200, """{"version":"1.3.0","notes":"Faster imports"}"""));
        var c = await UpdateService.CheckAsync(http, new Version(1, 2, 0));

        Assert.Equal(new UpdateCheck(true, true, new Version(1, 3, 0), "Faster imports"), c);
        // The request path is appended to the feed host, giving /version.json.
        Assert.Equal("https://updates.example/version.json", "https://updates.example" + http.Sent[0].Path);

        // "1.2" is the running 1.2.0; notes that are not text are dropped.
        Assert.Equal(new UpdateCheck(true, false, new Version(1, 2, 0), null), await Check(200, """{"version":"1.2","notes":5}"""));
    }

    [Fact]
    public async Task A_bad_or_missing_feed_is_no_update()
    {
        var none = new UpdateCheck(false, false, null, null);
        // A 404 gives no update, even though its body names a newer version.
        Assert.Equal(none, await Check(404, """{"version":"9.0.0"}"""));
        Assert.Equal(none, await Check(200, "<html>not json</html>"));
        Assert.Equal(none, await Check(200, """{"notes":"no version"}"""));
        Assert.Equal(none, await Check(200, """{"version":9}"""));
        Assert.Equal(none, await Check(200, """{"version":"soon"}"""));
        // A request that throws gives the same empty result instead of an exception.
        Assert.Equal(none, await UpdateService.CheckAsync(new StubHttp { Throws = new HttpRequestException("offline") }));
    }

    // ---- launch arguments (AutoPlay)

    [Fact]
    public void An_autoplay_launch_opens_the_card_it_names()
    {
        var card = TestCard.NewFolder();
        // The quotes around the --source value are stripped before the folder is checked.
        Assert.Equal(new LaunchArgs(card, true), LaunchArgs.Parse(["--autoplay", "--source", $"\"{card}\""]));
    }

    [Fact]
    public void Launch_arguments_take_the_first_real_folder()
    {
        string a = TestCard.NewFolder(), b = TestCard.NewFolder();

        // Outer spaces and quotes are trimmed, the first existing folder wins and an unknown flag
        // is ignored.
        Assert.Equal(new LaunchArgs(a, false), LaunchArgs.Parse([$" \"{a}\" ", b, "--verbose"]));
        // --SOURCE matches regardless of case, and the folder it names is taken over the earlier
        // bare one.
        Assert.Equal(new LaunchArgs(b, false), LaunchArgs.Parse([a, "--SOURCE", b]));
        // The AutoPlay flag holds even when no listed folder exists.
        Assert.Equal(new LaunchArgs(null, true), LaunchArgs.Parse(["--AutoPlay", Path.Combine(a, "gone")]));
        Assert.Equal(new LaunchArgs(null, false), LaunchArgs.Parse(["--source"]));
        // A root (a drive root on Windows, "/" here) counts as an AutoPlay launch.
        Assert.True(LaunchArgs.Parse([Path.GetPathRoot(a)!]).FromAutoPlay);
    }

    // ---- history

    [Fact]
    public void History_counts_what_was_imported_and_clears()
    {
        HistoryStore.Clear();
        var t = new DateTime(2024, 3, 5, 14, 7, 9);
        // Keys take the form name|size|yyyyMMddHHmmss; here that is
        // "IMG_0001.JPG|100|20240305140709".
        HistoryRecord Rec(string name, string dest) => new(HistoryStore.KeyFor(name, 100, t), "/card/" + name, dest, "ab12", true, t);

        HistoryStore.Add([Rec("img_0001.jpg", "/a"), Rec("IMG_0002.JPG", "/a")]);
        HistoryStore.Add([Rec("IMG_0001.JPG", "/b")]);   // the same file again: the later import wins
        // The lower-case and upper-case names share a key, so three records leave two entries.
        Assert.Equal(2, HistoryStore.Count);
        Assert.Equal("/b", HistoryStore.Find("IMG_0001.JPG|100|20240305140709")?.Destination);
        var file = Environment.GetEnvironmentVariable("IMPORTMEDIAPRO_HISTORY")!;
        // The file keeps one line per added record, the superseded one included, so it has 3 lines
        // while Count is 2.
        Assert.Equal(3, File.ReadAllLines(file).Length);

        HistoryStore.Clear();
        Assert.Equal(0, HistoryStore.Count);
        // Clear removes the history file as well as the entries in memory.
        Assert.False(File.Exists(file));
        Assert.Null(HistoryStore.Find(Rec("IMG_0002.JPG", "/a").Key));
    }
}
