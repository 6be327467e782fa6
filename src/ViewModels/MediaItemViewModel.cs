using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ImportMediaPro.Models;
using ImportMediaPro.Services;

namespace ImportMediaPro.ViewModels;

/// <summary>One item in the file list.</summary>
public partial class MediaItemViewModel : ObservableObject
{
    /// <summary>
    /// Reads size and write time from the file system at construction, so the file must exist and
    /// be reachable, and later changes to it are not seen.
    /// </summary>
    public MediaItemViewModel(string path, MediaKind kind)
    {
        SourcePath = path;
        Kind = kind;

        var info = new FileInfo(path);
        Size = info.Length;
        FileDate = info.LastWriteTime;
    }

    /// <summary>
    /// A file that stays on the device. <see cref="SourcePath"/> is the path
    /// on that device, and size and date come from the device's listing.
    /// </summary>
    public MediaItemViewModel(
        string devicePath, MediaKind kind, long size, DateTime date, string mtpDeviceId)
    {
        SourcePath = devicePath;
        Kind = kind;
        Size = size;
        FileDate = date;
        MtpDeviceId = mtpDeviceId;
    }

    /// <summary>Which device holds this file, when it holds one - null otherwise.</summary>
    public string? MtpDeviceId { get; }

    public string SourcePath { get; }
    public MediaKind Kind { get; }
    public long Size { get; }
    public DateTime FileDate { get; }

    /// <summary>
    /// These three derive from SourcePath alone, so they work the same for device paths and local
    /// paths.
    /// </summary>
    public string FileName => Path.GetFileName(SourcePath);
    public string Extension => Path.GetExtension(SourcePath);
    public string BaseName => Path.GetFileNameWithoutExtension(SourcePath);

    /// <summary>Case-insensitive key of folder and base name, shared by files of one shot.</summary>
    public string ShotKey =>
        Path.Combine(Path.GetDirectoryName(SourcePath) ?? "", BaseName).ToUpperInvariant();

    [ObservableProperty]
    public partial bool IsChecked { get; set; } = true;

    [ObservableProperty]
    public partial ImageSource? Thumbnail { get; set; }

    [ObservableProperty]
    public partial string? GroupLabel { get; set; }

    [ObservableProperty]
    public partial bool IsIncompleteSet { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToolTip))]
    public partial bool AlreadyImported { get; set; }

    /// <summary>Star rating, shown through <see cref="Stars"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Stars))]
    public partial int Rating { get; set; }

    /// <summary>
    /// Rating of zero or less gives null, so no stars are shown; a rating of 3 gives "★★★".
    /// </summary>
    public string? Stars => Rating > 0 ? new string('★', Rating) : null;

    public string? CardLabel { get; set; }

    [ObservableProperty]
    public partial string? DuplicateBadge { get; set; }

    public List<MediaItemViewModel> Duplicates { get; } = [];

    /// <summary>The item this one duplicates, if any.</summary>
    public MediaItemViewModel? DuplicateOf { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VideoSummary), nameof(EffectiveDate), nameof(DateText), nameof(ToolTip))]
    public partial VideoMeta? Video { get; set; }

    /// <summary>Camera and capture metadata for photos and raw stills that have it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDate), nameof(DateText), nameof(ToolTip))]
    public partial MediaInfo? Info { get; set; }

    /// <summary>What arrived alongside this file.</summary>
    public ClipExtras? Extras { get; set; }

    /// <summary>
    /// An empty summary is treated like a missing one, so the tooltip never gets a blank line.
    /// </summary>
    public string? VideoSummary => Video?.Summary is { Length: > 0 } s ? s : null;

    /// <summary>
    /// The key built from name, size and date, used by
    /// <see cref="HistoryStore"/> to recognise files seen before.
    /// </summary>
    public string HistoryKey => HistoryStore.KeyFor(FileName, Size, EffectiveDate);

    /// <summary>Capture time if known, else file time.</summary>
    public DateTime EffectiveDate => Info?.ShotDate ?? Video?.Created ?? FileDate;

    /// <summary>
    /// The two spaces between date and time are deliberate formatting for display.
    /// </summary>
    public string DateText => EffectiveDate.ToString("yyyy-MM-dd  HH:mm:ss");

    public string ToolTip
    {
        get
        {
            var fields = new List<string>
            {
                FileName,
                DateText,
                $"{Size / 1048_576.0:0.0} MB"
            };

            if (Info is { } info)
            {
                if (info.CameraModel is not null)
                    fields.Add(info.CameraModel);
                // Missing exposure parts are dropped, so only present values are joined by two
                // spaces; a bias of 0 shows as "0 EV", 0.7 as "+0.7 EV".
                var exp = string.Join("  ", new[]
                {
                    info.ExposureTime,
                    info.FNumber is { } f ? $"f/{f:0.#}" : null,
                    info.Iso is { } iso ? $"ISO {iso}" : null,
                    info.ExposureBias is { } ev ? $"{ev:+0.0;-0.0;0} EV" : null
                }.Where(s => s is not null));
                // No exposure line is added when none of the four values is known.
                if (exp.Length > 0) fields.Add(exp);
            }

            if (Video is { } video)
            {
                if (VideoSummary is not null) fields.Add(VideoSummary);
                if (video.Gamma is not null) fields.Add("Gamma: " + video.Gamma);
                if (video.StartTimecode is not null) fields.Add("Timecode: " + video.StartTimecode);
                if (video.Codec is not null) fields.Add(video.Codec);
            }

            if (Extras?.Proxy is not null) fields.Add("Proxy available");
            if (AlreadyImported) fields.Add("Already imported");
            return string.Join("\n", fields);
        }
    }
}
