namespace ImportMediaPro.Services;

using ImportMediaPro.ViewModels;

/// <summary>One file's copy operation and what became of it.</summary>
public sealed class FileRecord
{
    public required MediaItemViewModel Item { get; init; }

    /// <summary>The full source path.</summary>
    public required string Source { get; init; }

    /// <summary>True for a side file that travels with its video.</summary>
    public bool IsCompanion { get; init; }

    public long Size { get; init; }

    /// <summary>Where it ended up; null when it could not be copied.</summary>
    public string? Destination { get; set; }

    /// <summary>
    /// "Copied", "Already present", "Duplicate", "Cancelled", "Failed".
    /// A Duplicate counts as a success.
    /// </summary>
    public string Status { get; set; } = "Failed";

    /// <summary>
    /// SourceHash is what the report and CSV show; FinalHash is what goes into the hash list, and a
    /// record with no FinalHash is left out of it.
    /// </summary>
    public string? SourceHash { get; set; }
    public string? DestHash { get; set; }

    /// <summary>The hash of the finished file on disk, as written into the hash list.</summary>
    public string? FinalHash { get; set; }

    /// <summary>True once the bytes read back from the destination matched the source.</summary>
    public bool Verified { get; set; }

    /// <summary>The same copy on a backup destination (null when there is none).</summary>
    public string? Backup { get; set; }

    /// <summary>Whether the backup copy was made at all.</summary>
    public bool BackupDone { get; set; }

    /// <summary>
    /// Null means the backup was not checked; false means a check ran and failed, which keeps the
    /// file out of the backup hash list.
    /// </summary>
    public bool? BackupVerified { get; set; }

    public string? Error { get; set; }

    public bool Succeeded => Status is "Copied" or "Already present" or "Duplicate";
}

/// <summary>Everything that happened in one pass, plus the record of where things stand.</summary>
public sealed class ImportResult
{
    /// <summary>
    /// Set when the result is constructed, in local time; the reports name and date themselves by
    /// it.
    /// </summary>
    public DateTime Started { get; } = DateTime.Now;
    public DateTime Finished { get; set; }

    public bool VerifyEnabled { get; init; }
    public bool BackupEnabled { get; init; }

    public List<FileRecord> Records { get; } = [];
    public List<string> DeleteErrors { get; } = [];

    /// <summary>
    /// Copied and AlreadyPresent leave side files out; those are counted only in CompanionsCopied.
    /// VerifiedCount includes them.
    /// </summary>
    public int Copied => Records.Count(r => !r.IsCompanion && r.Status == "Copied");
    public int AlreadyPresent => Records.Count(r => !r.IsCompanion && r.Status == "Already present");
    public int CompanionsCopied => Records.Count(r => r.IsCompanion && r.Succeeded);
    public int VerifiedCount => Records.Count(r => r.Verified);

    /// <summary>
    /// Any record with an error is listed, including one whose status still counts as a success.
    /// </summary>
    public IEnumerable<FileRecord> Problems => Records.Where(r => r.Error is not null);

    /// <summary>A record is safe when it succeeded and every required copy and check passed.</summary>
    public bool IsSafe(FileRecord r)
    {
        if (!r.Succeeded) return false;
        // With backup on, a missing backup copy fails the record even when verification is off.
        if (BackupEnabled && !r.BackupDone) return false;
        // With verification off, success plus any required backup copy is enough; no check results
        // are looked at.
        if (!VerifyEnabled) return true;
        if (!r.Verified) return false;
        // With both on, the backup must have been checked and matched; an unchecked backup (null)
        // fails.
        return !BackupEnabled || r.BackupVerified == true;
    }

    /// <summary>First destination folder, used to open the result afterwards.</summary>
    public string? FirstDestinationFolder { get; set; }

    /// <summary>The first still image that made it across, if any.</summary>
    public string? FirstPhoto { get; set; }

    public int Deleted { get; set; }
    public bool Cancelled { get; set; }
    public bool DeleteDeclined { get; set; }
}

/// <summary>Progress callback data.</summary>
public sealed record ImportProgress(string Phase, int Index, int Total,
                                    string FileName, long BytesDone, long BytesTotal);
