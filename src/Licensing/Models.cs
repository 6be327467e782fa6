namespace ImportMediaPro.Licensing;

/// <summary>What the copy may do right now. Computed, never stored, so tampering with a file cannot change it.</summary>
public enum LicenseState
{
    Trial,
    TrialExpired,
    Licensed,
    LicenseInvalid,
}

/// <summary>
/// The commercial constants, in one place.
/// </summary>
public static class LicenseConfig
{
    // ---- commercial ------------------------------------------------------------

    public const int TrialDays = 14;

    /// <summary>
    /// The shown code never reads this value.
    /// </summary>
    public const long StoreId = 0;

    /// <summary>Used only to reject a key that is not ours.</summary>
    public const long ProductId = 1416788;

    public const string BuyUrl = "https://shop.example/buy";
    public const string WebsiteUrl = "https://shop.example";

    public const string ApiBase = "https://api.lemonsqueezy.com/v1/licenses/";

    /// <summary>How stale the last successful check may get before it is repeated.</summary>
    public const int RevalidateDays = 7;

    /// <summary>How long a successful check is trusted without a new one.</summary>
    public const int OfflineGraceDays = 30;
}
