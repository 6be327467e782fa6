/*
 * Calls the Lemon Squeezy license API to activate, validate or deactivate a key and turns each
 * reply into a flat LicenseReply. The three public methods differ only in endpoint, form fields
 * and which JSON flag means success, and all of them share one PostAsync path. Transport failures,
 * server errors and unparseable bodies never throw to the caller; they come back as a failed reply
 * with NetworkFailure set, while API-level refusals keep NetworkFailure false.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ImportMediaPro.Licensing;

/// <summary>Parsed reply from the Lemon Squeezy license API.</summary>
public sealed record LicenseReply(
    bool Ok,                  // valid / activated / deactivated flag from the API
    string? Error,            // human-readable reason when !Ok
    string? Status,
    string? InstanceId,
    string? CustomerEmail,
    string? CustomerName,
    long? StoreId,
    long? ProductId,
    int? ActivationLimit,
    int? ActivationUsage,
    bool NetworkFailure = false);   // true if no usable answer came back from the server

/// <summary>
/// Thin client for https://docs.lemonsqueezy.com/api/license-api — activate, validate,
/// deactivate a license key. No API KEY needed: the license key itself is the credential.
/// </summary>
public sealed class LemonSqueezyClient
{
    /// <summary>
    /// The base address ends in a slash, so a relative action such as "activate" resolves under
    /// /v1/licenses/ instead of replacing its last segment.
    /// </summary>
    private readonly HttpClient _http;

    // handler is injectable so tests can stub the HTTP layer.
    public LemonSqueezyClient(HttpMessageHandler? handler = null)
    {
        _http = new HttpClient(handler ?? new HttpClientHandler())
        {
            BaseAddress = new Uri("https://api.lemonsqueezy.com/v1/licenses/"),
            Timeout     = TimeSpan.FromSeconds(20),
        };
    }

    /// <summary>
    /// Activation sends an instance name; validate and deactivate instead send the instance id that
    /// activation returned in InstanceId.
    /// </summary>
    public Task<LicenseReply> ActivateAsync(string key, string instanceName, CancellationToken ct = default)
        => PostAsync("activate",
            new() { ["license_key"] = key, ["instance_name"] = instanceName },
            okField: "activated", ct);

    public Task<LicenseReply> ValidateAsync(string key, string instanceId, CancellationToken ct = default)
        => PostAsync("validate",
            new() { ["license_key"] = key, ["instance_id"] = instanceId },
            okField: "valid", ct);

    public Task<LicenseReply> DeactivateAsync(string key, string instanceId, CancellationToken ct = default)
        => PostAsync("deactivate",
            new() { ["license_key"] = key, ["instance_id"] = instanceId },
            okField: "deactivated", ct);

    private async Task<LicenseReply> PostAsync(
        string action, Dictionary<string, string> form, string okField, CancellationToken ct)
    {
        // Every catch below returns, so body is always assigned once control reaches the parse.
        string body;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, action)
            {
                Content = new FormUrlEncodedContent(form),
            };
            req.Headers.Accept.ParseAdd("application/json");
            using var resp = await _http.SendAsync(req, ct);
            // The body is read before the status check so that 4xx replies, which still carry a
            // JSON error, fall through to normal parsing with NetworkFailure false.
            body = await resp.Content.ReadAsStringAsync(ct);
            if ((int)resp.StatusCode >= 500)
                return Fail($"The license server had a problem ({(int)resp.StatusCode}). Please try again later.", network: true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not request comes from the 20-second client timeout; a
            // requested cancellation is not caught and propagates.
            return Fail("The license server did not answer (timeout).", network: true);
        }
        catch (HttpRequestException ex)
        {
            return Fail("Could not reach the license server — check the internet connection. (" + ex.Message + ")", network: true);
        }

        try
        {
            // An empty or non-JSON body throws JsonException here and is reported as a network
            // failure.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Only a JSON literal true counts; a missing field, false or the string "true" all
            // give Ok false.
            bool okFlag = root.TryGetProperty(okField, out var okEl)
                && okEl.ValueKind == JsonValueKind.True;
            string? error = root.TryGetProperty("error", out var errEl)
                && errEl.ValueKind == JsonValueKind.String ? errEl.GetString() : null;

            // Each section is kept only if it is a JSON object, so a missing or null section makes
            // every field read from it null.
            var licKey = root.TryGetProperty("license_key", out var lk) && lk.ValueKind == JsonValueKind.Object ? lk : (JsonElement?)null;
            var instance = root.TryGetProperty("instance", out var inst) && inst.ValueKind == JsonValueKind.Object ? inst : (JsonElement?)null;
            var meta = root.TryGetProperty("meta", out var mt) && mt.ValueKind == JsonValueKind.Object ? mt : (JsonElement?)null;

            return new LicenseReply(
                Ok:              okFlag,
                Error:           error,
                Status:          Str(licKey, "status"),
                InstanceId:      Str(instance, "id"),
                CustomerEmail:   Str(meta, "customer_email"),
                CustomerName:    Str(meta, "customer_name"),
                StoreId:         Num(meta, "store_id"),
                ProductId:       Num(meta, "product_id"),
                ActivationLimit: (int?)Num(licKey, "activation_limit"),
                ActivationUsage: (int?)Num(licKey, "activation_usage"));
        }
        catch (JsonException)
        {
            return Fail("Unexpected answer from the license server.", network: true);
        }
    }

    /// <summary>
    /// A failure reply carries only the message and the network flag; every data field is null.
    /// </summary>
    private static LicenseReply Fail(string msg, bool network)
        => new(false, msg, null, null, null, null, null, null, null, null, network);

    /// <summary>
    /// Returns null unless the value is a JSON string, so an id sent as a number, for example "id":
    /// 5, yields null.
    /// </summary>
    private static string? Str(JsonElement? o, string name)
        => o is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only whole numbers that fit in a long are returned; 1.5 or an out-of-range value gives null.
    /// </summary>
    private static long? Num(JsonElement? o, string name)
        => o is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
}
