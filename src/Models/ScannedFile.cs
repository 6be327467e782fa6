namespace ImportMediaPro.Models;

/// <summary>
/// One file a scan found, with its size, date and classification.
/// </summary>
/// <param name="Path">Full path of the file.</param>
/// <param name="Size">Length in bytes, read at enumeration time.</param>
/// <param name="Date">Last-write timestamp, read at enumeration time.</param>
/// <param name="Kind">Classification; null when no extension table claims the file.</param>
public sealed record ScannedFile(string Path, long Size, DateTime Date, MediaKind? Kind);
