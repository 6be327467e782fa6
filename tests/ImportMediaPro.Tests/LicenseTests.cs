/*
 * Drives LicenseManager and its licence client through a scripted HTTP handler, so no request
 * leaves the process. Each test builds a manager with Loaded, which pins the clock, resets the
 * trial clock and calls Load before any activation. The tests then check how activation replies
 * are handled: refused keys, keys for another product, and the line between transport failures and
 * 4xx answers. The handler records every request path and form body, so a test can assert both
 * what was sent and that nothing was sent.
 */
using System.Net;
using System.Net.Http;
using ImportMediaPro.Licensing;

namespace ImportMediaPro.Tests;

/// <summary>Answers each request with the next scripted reply (the last one repeats) and records what was sent.</summary>
sealed class StubHttp(params (int Status, string Body)[] replies) : HttpMessageHandler
{
    /// <summary>
    /// Path and form body of each request, in arrival order. Its count also picks the reply, so a
    /// request is appended before its reply is chosen.
    /// </summary>
    public readonly List<(string Path, string Form)> Sent = [];
    public Exception? Throws;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The request is recorded even when Throws is set, so a failed call still shows up in
        // Sent.
        Sent.Add((req.RequestUri!.AbsolutePath, req.Content is null ? "" : await req.Content.ReadAsStringAsync(ct)));
        if (Throws != null) throw Throws;
        // Sent already holds this request, so the first call reads replies[0]. With two replies,
        // the third call reads Min(3, 2) - 1 = 1, which repeats the last reply. A handler built
        // with no replies must never be asked for one, as in the first-run test.
        var (status, body) = replies[Math.Min(Sent.Count, replies.Length) - 1];
        // Any integer becomes a status code, so 4xx and 5xx replies come back as responses and are
        // not thrown.
        return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };
    }
}

/// <summary>
/// On Linux DPAPI and the registry are missing: the trial clock's writes fail silently and its reads
/// give nothing, so every Load here is a first run, and no licence is ever stored.
/// </summary>
public class LicenseTests
{
    const string Key = "NOT-A-REAL-KEY-0001";
    static readonly DateTime Now = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    static LicenseManager Loaded(StubHttp http)
    {
        // One fixed instant is shared by the trial clock and the manager, so the day count is
        // exact.
        Func<DateTime> clock = () => Now;
        var trial = new TrialClock(clock, registryKey: @"Software\Import Media Pro (tests)");
        // Clears what an earlier run stored under the test key, so Load sees a first run.
        trial.ResetForTests();
        var lm = new LicenseManager(new LemonSqueezyClient(http), trial, clock);
        // Load must run before anything reads IsFirstRun or TrialDaysLeft, or calls ActivateAsync.
        lm.Load();
        return lm;
    }

    /// <summary>
    /// Shared check that a failed activation changed nothing: the state is still Trial, no key is
    /// stored and imports are still allowed.
    /// </summary>
    static void StillTrial(LicenseManager lm)
    {
        Assert.Equal(LicenseState.Trial, lm.State);
        Assert.Null(lm.MaskedKey);
        Assert.True(lm.ImportAllowed);
    }

    [Fact]
    public void A_fresh_copy_starts_a_14_day_trial_without_going_online()
    {
        var http = new StubHttp();
        var lm = Loaded(http);

        Assert.True(lm.IsFirstRun);
        Assert.Equal(14, lm.TrialDaysLeft);
        StillTrial(lm);
        Assert.Equal("Trial — 14 days left", lm.StatusText);
        // Starting the trial is local: the handler receives no request at all.
        Assert.Empty(http.Sent);
    }

    [Fact]
    public async Task A_refused_key_shows_the_reason_and_leaves_the_trial()
    {
        var http = new StubHttp((400, """{"activated":false,"error":"license_key not found.","license_key":null}"""));
        var lm = Loaded(http);

        // A malformed key is rejected before any request is made, so Sent stays empty.
        Assert.Equal("That doesn't look like a license key.", await lm.ActivateAsync("  abc1234 "));
        Assert.Empty(http.Sent);

        // A 400 carrying a JSON error is an answer, not a network failure, and its error text is
        // shown as it came.
        Assert.Equal("license_key not found.", await lm.ActivateAsync(Key));
        var (path, form) = Assert.Single(http.Sent);
        Assert.Equal("/v1/licenses/activate", path);
        Assert.Contains("license_key=" + Key, form);
        StillTrial(lm);

        var full = Loaded(new StubHttp((400, """{"activated":false,"error":"This license key has reached the activation limit."}""")));
        // The activation-limit error is replaced by the app's own wording with more text after it,
        // hence StartsWith.
        Assert.StartsWith("This key is already active on the maximum number of computers.", await full.ActivateAsync(Key));

        var mute = Loaded(new StubHttp((200, """{"activated":false}""")));
        // A success status with activated false and no error text gets a generic message.
        Assert.Equal("The key was not accepted.", await mute.ActivateAsync(Key));
        StillTrial(mute);
    }

    [Fact]
    public async Task A_key_for_another_product_is_switched_off_again_and_not_kept()
    {
        var http = new StubHttp(
            (200, """
                  {"activated":true,"error":null,"license_key":{"status":"active","activation_limit":1,"activation_usage":1},
                   "instance":{"id":"inst-42"},"meta":{"store_id":1,"product_id":999,"customer_email":"a@b.c"}}
                  """),
            (200, """{"deactivated":true}"""));
        var lm = Loaded(http);

        // The server activated the key, but the reply's product id is not the app's. The manager
        // therefore deactivates the new instance with the same key and instance id, then reports
        // the key as foreign.
        Assert.Equal("This key is not an Import Media Pro license.", await lm.ActivateAsync(Key));
        Assert.Equal(["/v1/licenses/activate", "/v1/licenses/deactivate"], http.Sent.Select(s => s.Path));
        Assert.Contains("instance_id=inst-42", http.Sent[1].Form);
        Assert.Contains("license_key=" + Key, http.Sent[1].Form);
        StillTrial(lm);
        // Nothing from the rejected reply is kept, not even the customer email.
        Assert.Null(lm.Email);

        // A reply naming no product is not ours either; with no instance there is nothing to switch off.
        var bare = new StubHttp((200, """{"activated":true}"""));
        var lm2 = Loaded(bare);
        Assert.Equal("This key is not an Import Media Pro license.", await lm2.ActivateAsync(Key));
        // With no instance id in the reply, only the activation request is sent.
        Assert.Single(bare.Sent);
        StillTrial(lm2);
    }

    [Fact]
    public async Task Server_trouble_is_a_network_failure_but_a_4xx_is_an_answer()
    {
        // Calls the client directly, without LicenseManager, to see how each failure is classified
        // in LicenseReply.
        static Task<LicenseReply> Ask(StubHttp h) => new LemonSqueezyClient(h).DeactivateAsync(Key, "inst-1");

        var refused = await Ask(new StubHttp((404, """{"deactivated":false,"error":"license_key not found."}""")));
        Assert.False(refused.Ok);
        Assert.False(refused.NetworkFailure);
        Assert.Equal("license_key not found.", refused.Error);

        // A thrown HttpRequestException becomes a network failure that carries the exception's
        // message.
        var offline = await Ask(new StubHttp { Throws = new HttpRequestException("no route to host") });
        Assert.True(offline.NetworkFailure);
        Assert.Contains("no route to host", offline.Error);

        // TaskCanceledException is how HttpClient reports a timeout, and the error text names it
        // as one.
        var timedOut = await Ask(new StubHttp { Throws = new TaskCanceledException() });
        Assert.True(timedOut.NetworkFailure);
        Assert.Contains("timeout", timedOut.Error);

        // A 5xx counts as network trouble whatever its body says, and the status code appears in
        // brackets.
        var down = await Ask(new StubHttp((503, """{"error":"maintenance"}""")));
        Assert.True(down.NetworkFailure);
        Assert.Contains("(503)", down.Error);

        // A 200 whose body is not JSON is neither a success nor an answer.
        var html = await Ask(new StubHttp((200, "<html>Bad gateway</html>")));
        Assert.True(html.NetworkFailure);
        Assert.False(html.Ok);
    }
}
