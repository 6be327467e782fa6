using System;
using System.Linq;
using Microsoft.Win32;

namespace ImportMediaPro.Licensing;

/// <summary>
/// Counts trial days against a record stored in two places — an encrypted file and a registry value.
///
/// The earliest first-run and the latest last-seen time known to either copy win, and the clock
/// never goes backwards, so deleting one copy or winding the system clock back does not extend
/// the trial.
/// </summary>
public sealed class TrialClock
{
    public DateTime FirstRunUtc { get; private set; }
    public DateTime NowUtc { get; private set; }
    public bool IsFirstRun { get; private set; }
    /// <summary>
    /// Whole elapsed days are subtracted. Example: 14 days with 3.9 days elapsed floors to 3,
    /// leaving 11; at 14.0 days elapsed, 0 days are left and the trial is expired.
    /// </summary>
    public int DaysLeft => Math.Max(0, LicenseConfig.TrialDays - (int)Math.Floor((NowUtc - FirstRunUtc).TotalDays));
    public bool Expired => DaysLeft <= 0;

    private const string FileName = "trial.dat";
    private const string RegKey = @"Software\Import Media Pro";
    private const string RegValue = "Trial";
    private readonly Func<DateTime> _utcNow;
    private readonly string _regKey;

    public TrialClock(Func<DateTime>? utcNow = null, string? registryKey = null)
    {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // A test data folder also selects a separate registry key, so tests leave the real trial
        // untouched.
        _regKey = registryKey ?? (Environment.GetEnvironmentVariable("IMPORTMEDIAPRO_DATA") is { Length: > 0 }
            ? RegKey + " (test)"
            : RegKey + (SecureStore.DevSuffix.Length > 0 ? " (dev)" : ""));
    }

    /// <summary>
    /// Records this run: creates the clock on first launch, otherwise picks the dates
    /// known by either copy and writes both. Never throws.
    /// </summary>
    public void Touch()
    {
        var now = _utcNow();
        var file = SecureStore.Read<TrialData>(FileName);
        var reg = ReadRegistry();

        // Copies that are missing or unreadable are dropped; with none left the trial starts now.
        var candidates = new[] { file, reg }.Where(d => d != null).Cast<TrialData>().ToList();
        IsFirstRun = candidates.Count == 0;
        var first = candidates.Count == 0 ? now : candidates.Min(d => d.FirstRunUtc);
        var seen = candidates.Count == 0 ? now : candidates.Max(d => d.LastSeenUtc);

        // Example: if the last-seen time is the 10th and the clock reads the 5th, now is taken as
        // the 10th.
        NowUtc = now < seen ? seen : now;                       // never let the clock go backwards
        // A first-run time later than now is pulled back to now, so days elapsed never goes
        // negative.
        FirstRunUtc = first > NowUtc ? NowUtc : first;          // never let either future-date it

        var data = new TrialData(FirstRunUtc, NowUtc);
        // The registry copy is still written even if the file write fails.
        try { SecureStore.Write(FileName, data); } catch { }
        WriteRegistry(data);
    }

    private TrialData? ReadRegistry()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(_regKey);
            var raw = SecureStore.Unprotect(k?.GetValue(RegValue) as byte[]);
            if (raw is null) return null;
            var parts = raw.Split('|');
            // The round-trip "O" format written below parses back to the exact UTC value; a
            // malformed value throws and returns null.
            return new TrialData(DateTime.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
                                 DateTime.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind));
        }
        catch { return null; }
    }

    private void WriteRegistry(TrialData d)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(_regKey);
            k?.SetValue(RegValue, SecureStore.Protect($"{d.FirstRunUtc:O}|{d.LastSeenUtc:O}")!, RegistryValueKind.Binary);
        }
        catch { }
    }

    /// <summary>For tests: forget everything so the next Touch starts a new trial.</summary>
    public void ResetForTests()
    {
        SecureStore.Delete(FileName);
        try { Registry.CurrentUser.DeleteSubKeyTree(_regKey, throwOnMissingSubKey: false); } catch { }
    }

    private sealed record TrialData(DateTime FirstRunUtc, DateTime LastSeenUtc);
}
