using ImportMediaPro.Models;

namespace ImportMediaPro.Services;

/// <summary>A bracketed exposure set and whether it is complete.</summary>
/// <param name="Problem">What was off, when <paramref name="Complete"/> is false.</param>
public sealed record BracketSet(
    IReadOnlyList<BracketShot> Shots,
    bool Complete,
    string? Problem);

/// <summary>
/// Ev is null when a shot's exposure bias is unknown; Key identifies the shot within the set.
/// </summary>
public sealed record BracketShot(string Key, DateTime Time, double? Ev);
