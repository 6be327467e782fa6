/*
 * Two small records: a keyed naming choice, and where one media item is planned to go.
 */
using ImportMediaPro.ViewModels;

namespace ImportMediaPro.Services;

/// <summary>
/// ToString returns Label, so list controls show the label text.
/// </summary>
public sealed record NameOption(string Key, string Label) { public override string ToString() => Label; }

public sealed record PlanEntry(MediaItemViewModel Item, string RelativeFolder, string FileName, string? GroupLabel = null, bool IncompleteSet = false, string? SetProblem = null);
