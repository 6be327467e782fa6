namespace ImportMediaPro.Services;

/// <summary>
/// One file in a Lightroom import job. <paramref name="BracketSet"/>
/// (null when the file is standalone) is the collection the job files it
/// under.
/// </summary>
public sealed record LightroomFile(string Path, string? BracketSet);
