using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ImportMediaPro.Services;

namespace ImportMediaPro.Licensing;

/// <summary>
/// Decides what the copy can do, from the local trial clock and the stored license.
///
/// A definitive "this key is bad" (refunded, expired, wrong product) marks the license invalid;
/// an inconclusive answer (offline, server down) keeps the last known state. The last successful
/// check is trusted for 30 days, after which the user is asked to connect.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Both the license record and the trial clock live in the SecureStore folder; this name must
    /// differ from TrialClock's "trial.dat".
    /// </summary>
    private const string FileName = "license.dat";

    private readonly LemonSqueezyClient _api;
    private readonly TrialClock _trial;
    /// <summary>
    /// Every time read in this class goes through this delegate so tests can move the clock.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private StoredLicense? _license;

    /// <summary>
    /// Single instance used by the app.
    /// </summary>
    public static LicenseManager Current { get; } = new(developerBuild: IsDeveloperBuild());

    public LicenseManager(LemonSqueezyClient? api = null, TrialClock? trial = null,
                          Func<DateTime>? utcNow = null, bool developerBuild = false)
    {
        _api = api ?? new LemonSqueezyClient();
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // The trial clock shares the injected clock, so a test that shifts time moves both the
        // trial and the license checks together.
        _trial = trial ?? new TrialClock(_utcNow);
        _developerBuild = developerBuild;
    }

    // ------------------------------------------------- the record on disk

    /// <summary>
    /// Everything the app remembers about a key it accepted. Kept separate from the DTOs.
    /// </summary>
    public sealed record StoredLicense(
        string Key,
        string InstanceId,
        string? Email,
        string? Name,
        DateTime ActivatedUtc,
        DateTime LastValidatedUtc,
        string Status,
        // The product the key is for when we activated it. Absent (null) on files written before
        // this check existed — those are accepted once, and re-checked against the live reply.
        long? ProductId = null);


    // ---------------------------------------------------------------- read model

    private static bool IsDeveloperBuild() => false;

    /// <summary>True when this PC has no key and is a developer build — Start Import is allowed.</summary>
    public bool IsDeveloperLicense => _developerBuild && _license == null;

    /// <summary>
    /// With no stored key this alone makes the copy Licensed; once a key is stored, the key's own
    /// status decides.
    /// </summary>
    private readonly bool _developerBuild;

    public event Action? Changed;

    public LicenseState State { get; private set; }
    public int TrialDaysLeft => _trial.DaysLeft;
    public bool IsFirstRun => _trial.IsFirstRun;

    public string? Email => _license?.Email;
    public string? CustomerName => _license?.Name;

    /// <summary>"ABCD…WXYZ" for display; the whole key is never displayed after entry.</summary>
    public string? MaskedKey
    {
        get
        {
            var k = _license?.Key;
            // Keys of 8 characters or fewer return null, since the first four and last four would
            // show the whole key.
            if (k == null || k.Length <= 8) return null;
            return k[..4] + "…" + k[^4..];
        }
    }

    /// <summary>Set when the stored key has been judged unusable.</summary>
    public string? Problem { get; private set; }

    /// <summary>May the user start an import (or a dry run) right now?</summary>
    public bool ImportAllowed =>
        State is LicenseState.Licensed or LicenseState.Trial
        || (State == LicenseState.LicenseInvalid && !_trial.Expired);

    /// <summary>One line describing the license state.</summary>
    public string StatusText => State switch
    {
        LicenseState.Licensed =>
            IsDeveloperLicense ? "Development build — licensed"
                               : "Licensed to " + (Email ?? CustomerName ?? "you"),
        LicenseState.Trial =>
            TrialDaysLeft == 1 ? "Trial — last day" : $"Trial — {TrialDaysLeft} days left",
        LicenseState.TrialExpired => "Trial ended — buy a license to keep importing",
        _ => "License problem — " + (Problem ?? "please re-enter your key"),
    };

    // ------------------------------------------------------------------- load

    /// <summary>Read state from disk only (no network).</summary>
    public void Load()
    {
        // The trial clock is touched even when a license exists, so a later deactivation or
        // invalid key falls back to an accurate trial count.
        _trial.Touch();
        _license = SecureStore.Read<StoredLicense>(FileName);
        Evaluate();
    }

    /// <summary>
    /// Order matters: an explicit bad status is reported before staleness, so a refunded key is
    /// never described as merely offline.
    /// </summary>
    private void Evaluate()
    {
        var now = _utcNow();
        var l = _license;
        if (l != null)
        {
            if (l.Status is "expired" or "disabled")
            {
                State = LicenseState.LicenseInvalid;
                Problem = l.Status == "disabled"
                    ? "this key is no longer valid (refunded, disabled, or removed from this PC)"
                    : "this key has expired";
            }
            else if (l.Status is "wrong-product" || (l.ProductId is long p && !IsOurProduct(p)))
            {
                State = LicenseState.LicenseInvalid;
                Problem = "this key isn't for Import Media Pro (for example a test key) — please enter your license key";
            }
            else if ((now - l.LastValidatedUtc).TotalDays > LicenseConfig.OfflineGraceDays)
            {
                State = LicenseState.LicenseInvalid;
                Problem = $"the license could not be checked for {LicenseConfig.OfflineGraceDays} days — connect to the internet";
            }
            else
            {
                State = LicenseState.Licensed;
                Problem = null;
            }
        }
        else if (_developerBuild)
        {
            State = LicenseState.Licensed;
            Problem = null;
        }
        else
        {
            State = _trial.Expired ? LicenseState.TrialExpired : LicenseState.Trial;
            Problem = null;
        }

        // Raised on every evaluation, even when the state did not change.
        Changed?.Invoke();
    }

    // --------------------------------------------------------------- activate

    /// <summary>
    /// Returns null on success or a sentence that can be shown beside the field.
    /// The result is not trusted until /activate comes back with the right product id; a key that
    /// activates but is for some other Lemon Squeezy product is switched off again immediately.
    /// </summary>
    public async Task<string?> ActivateAsync(string key, CancellationToken ct = default)
    {
        key = key.Trim();
        // Keys shorter than 8 characters are rejected before any network call.
        if (key.Length < 8) return "That doesn't look like a license key.";

        var r = await _api.ActivateAsync(key, Environment.MachineName, ct);
        if (!r.Ok)
            return r.Error != null && (r.Error.Contains("activation limit", StringComparison.OrdinalIgnoreCase))
                ? "This key is already active on the maximum number of computers. Deactivate it on another PC (License window → Deactivate), then try again."
                : r.Error ?? "The key was not accepted.";

        // Deactivating the wrong-product instance frees the activation slot it just used on the
        // store.
        if (!IsOurProduct(r))
        {
            if (r.InstanceId != null)
                await _api.DeactivateAsync(key, r.InstanceId, ct);
            return "This key is not an Import Media Pro license.";
        }

        var now = _utcNow();
        // A missing instance id is stored as empty text, and a missing status as "active".
        _license = new StoredLicense(key, r.InstanceId ?? "", r.CustomerEmail, r.CustomerName, now, now,
                                     r.Status ?? "active", r.ProductId);
        SecureStore.Write(FileName, _license);
        Evaluate();
        return null;
    }

    /// <summary>Deactivates this PC; returns null on success or the error when the server could not be reached.</summary>
    public async Task<string?> DeactivateAsync(CancellationToken ct = default)
    {
        var l = _license;
        if (l == null) return null;

        var r = await _api.DeactivateAsync(l.Key, l.InstanceId, ct);
        // Only a network failure keeps the record; any definitive server reply, even an error,
        // removes the local license so the user can still clean up a dead key.
        if (!r.Ok && r.NetworkFailure)
            return r.Error; // offline: do not pretend it worked

        _license = null;
        SecureStore.Delete(FileName);
        Evaluate();
        return null;
    }

    // -------------------------------------------------------------- revalidate

    /// <summary>
    /// At most weekly, in the background.
    /// <paramref name="force"/> ignores the last check.
    /// </summary>
    public async Task RevalidateIfDueAsync(bool force = false, CancellationToken ct = default)
    {
        var l = _license;
        if (l == null) return;
        // A record with no ProductId is always re-checked, so an older file gets its product
        // confirmed on the next call.
        if (!force && l.ProductId is not null
            && (_utcNow() - l.LastValidatedUtc) < TimeSpan.FromDays(LicenseConfig.RevalidateDays))
            return;

        try
        {
            var r = await _api.ValidateAsync(l.Key, l.InstanceId, ct);
            // Evaluate still runs so the offline grace period is measured against the current
            // time.
            if (r.NetworkFailure) { Evaluate(); return; } // inconclusive — keep what we knew

            // A definitive "no" that names no other state means the key was refunded,
            // charged back, or switched off in the dashboard.
            var status = r.Ok ? (r.Status ?? "active") : (r.Status ?? "disabled");
            // A failed reply reporting null, "active" or "inactive" is treated as disabled; an
            // explicit "expired" is kept as it is.
            if (!r.Ok && r.Status is (null or "active" or "inactive"))
                status = "disabled";

            if (r.Ok && r.ProductId is long p && !IsOurProduct(p))
                status = "wrong-product";

            // LastValidatedUtc moves forward on any conclusive reply, including a negative one;
            // the stored status records the verdict.
            _license = l with
            {
                LastValidatedUtc = _utcNow(),
                Status = status,
                Email = r.CustomerEmail ?? l.Email,
                ProductId = r.ProductId ?? l.ProductId,
            };
            // Write may throw; the catch below swallows it, and Evaluate is then skipped for this
            // check.
            SecureStore.Write(FileName, _license);
            Evaluate();
        }
        catch
        {
            // a background check must never surface an error to the user.
        }
    }

    private static bool IsOurProduct(LicenseReply r) => IsOurProduct(r.ProductId);

    private static bool IsOurProduct(long? productId) => productId == LicenseConfig.ProductId;
}
