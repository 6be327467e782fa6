using System.Net.Http;
using System.Net.Http.Headers;

namespace ImportMediaPro.Services;

/// <summary>
/// Checks the update feed for a newer version. Read-and-prompt only: it never
/// downloads or installs anything — the download stays a manual, user-driven step.
///
/// The feed is a small static JSON file:
/// <code>
/// { "version": "1.2.0", "notes": "optional release notes" }
/// </code>
/// Any failure — no network, a missing URL, malformed JSON — is treated as "no update" so a
/// check never surfaces an error to the user. The download page is always the static
/// <see cref="DownloadUrl"/>.
/// </summary>
public static class UpdateService
{
    /// <summary>The page the user is sent to when they take the update.</summary>
    public static string DownloadUrl => "https://updates.example/download/";

    private static string FeedUrl => "https://updates.example/version.json";

    /// <summary>The running assembly version (Major.Minor.Build), for comparison.</summary>
    public static Version Current =>
        Normalize(typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>
    /// Checks the update feed for a newer version. <paramref name="current"/>/<paramref name="handler"/>
    /// exist only so tests can inject a deterministic version and a stubbed HTTP response.
    /// </summary>
    public static async Task<UpdateCheck> CheckAsync(
        HttpMessageHandler? handler = null, Version? current = null)
    {
        // Every failure path, including a thrown exception, returns the same all-false result, so
        // callers cannot tell "offline" from "up to date" and never see an error.
        try
        {
            // A new client per check keeps the injected handler's lifetime scoped to this call;
            // the 15-second timeout surfaces as an exception and so as no update.
            using var http = new HttpClient(handler ?? new HttpClientHandler())
            {
                Timeout = TimeSpan.FromSeconds(15),
            };
            // Fetch the feed fresh every time.
            using var req = new HttpRequestMessage(HttpMethod.Get, FeedUrl);
            // No-cache asks intermediaries to revalidate, so a freshly published version is seen
            // on the next check rather than after a cache expires.
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var resp = await http.SendAsync(req);
            // A non-success status such as 404 is reported as "no update", not as a failed check.
            if (!resp.IsSuccessStatusCode) return new UpdateCheck(false, false, null, null);

            using var doc = System.Text.Json.JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync());
            // A missing "version" key, a non-string value or an unparsable string all count as no
            // update; a non-string value throws in GetString and lands in the catch.
            if (!doc.RootElement.TryGetProperty("version", out var verEl) ||
                !Version.TryParse(verEl.GetString(), out var latest))
                return new UpdateCheck(false, false, null, null);

            // Notes are optional; a present but non-string "notes" is ignored rather than failing
            // the whole check.
            string? notes = doc.RootElement.TryGetProperty("notes", out var notesEl) &&
                            notesEl.ValueKind == System.Text.Json.JsonValueKind.String
                ? notesEl.GetString() : null;

            latest = Normalize(latest);
            return new UpdateCheck(true, latest > (current ?? Current), latest, notes);
        }
        catch
        {
            return new UpdateCheck(false, false, null, null);
        }
    }

    /// <summary>Normalize to 3 parts so 1.1.13 compares equal to 1.1.13.0.</summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
