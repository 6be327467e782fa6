namespace ImportMediaPro.Models;

/// <summary>
/// The non-media extras stored alongside a video clip — the camera's clip XML,
/// and a proxy video and thumbnail. Each is the same path/size/date triple
/// every scanned file carries, or null when the clip has no such extra.
/// </summary>
public sealed record ClipExtras(ScannedFile? Xml, ScannedFile? Proxy, ScannedFile? Thumbnail);
