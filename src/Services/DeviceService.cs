using System.IO;

namespace ImportMediaPro.Services;

/// <summary>A selectable source: a removable drive, a device that appears under This
/// PC with no drive letter (MTP phone), or a multi-select chooser that ticks named
/// cards on first use.</summary>
public sealed record SourceOption(string Label, string? RootPath, bool IsDevice,
    bool IsChooser = false, string? MtpDeviceId = null,
    IReadOnlyList<SourceOption>? Members = null)
{
    /// <summary>Two or more cards ticked together — imported as one combined
    /// session. False when a single source or the chooser is selected.</summary>
    public bool IsMulti => Members is { Count: > 1 };

    /// <summary>True when this selection has no ingestible source.</summary>
    public bool IsEmpty => RootPath == null && MtpDeviceId == null && !IsMulti;

    /// <summary>True when both options resolve to the same ingestible source:
    /// identical storage paths, and — for multi-selections — the same ticked cards
    /// or devices in the same order.</summary>
    public bool SameAs(SourceOption? o) =>
        o is not null && !IsEmpty && RootPath == o.RootPath
            && MtpDeviceId == o.MtpDeviceId
            && (Members?.Count ?? 0) == (o.Members?.Count ?? 0)
            && (Members ?? Array.Empty<SourceOption>())
                .Zip(o.Members ?? Array.Empty<SourceOption>())
                .All(p => p.First.RootPath == p.Second.RootPath && p.First.MtpDeviceId == p.Second.MtpDeviceId);

    /// <summary>Roots of the physical drives to eject once importing finishes:
    /// the selection itself for a single drive, or the distinct drives of a
    /// multi-selection. MTP members are skipped.</summary>
    public IReadOnlyList<string> EjectableDrives =>
        (IsMulti ? Members! : new[] { this })
            .Where(m => m is { IsDevice: true, MtpDeviceId: null, RootPath: not null })
            .Select(m => Path.GetPathRoot(m.RootPath!)!).Distinct().ToList();

    /// <summary>One multi-select over several named cards.</summary>
    public static SourceOption AllCards(IReadOnlyList<SourceOption> cards) =>
        new($"All cards ({cards.Count}): {string.Join(" + ", cards.Select(c => c.Label))}",
            null, IsDevice: true, Members: cards);

    public override string ToString() => Label;
}

public static class DeviceService
{
    /// <summary>Asks Windows to safely remove the device mounted at
    /// <paramref name="driveRoot"/>. Throws if the shell can't find the volume.</summary>
    public static void Eject(string driveRoot)
    {
        // Shell.Application is late-bound: not AOT-safe, fine for WPF.
        dynamic shell = Activator.CreateInstance(
            Type.GetTypeFromProgID("Shell.Application") ?? throw new IOException("Windows shell unavailable"))!;
        // The trailing backslash is normalised so "E:" and "E:\" both parse to the same item under
        // This PC.
        dynamic item = shell.NameSpace(17 /* ssfDRIVES */).ParseName(driveRoot.TrimEnd('\\') + "\\");
        // ParseName yields null when the volume has gone, for example a card already pulled before
        // eject.
        if (item == null) throw new IOException(driveRoot + " is no longer present.");
        item.InvokeVerb("Eject");
    }

    /// <summary>
    /// Lists removable drives and DCIM-bearing drives as single sources; a drive that throws while
    /// being probed is left out of the list.
    /// </summary>
    public static List<SourceOption> DetectDevices()
    {
        var removable = new List<SourceOption>();   // DCIM cameras and friends first
        var otherMedia = new List<SourceOption>();
        // Compared case-insensitively with each drive name so the Windows volume itself is never
        // offered as an import source.
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory); // e.g. "C:\"
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Reading label or type of a drive that isn't ready throws, so unready drives are
                // skipped before anything else is touched.
                if (!d.IsReady) continue;
                if (string.Equals(d.Name, systemDrive, StringComparison.OrdinalIgnoreCase)) continue;
                bool hasDcim = Directory.Exists(Path.Combine(d.Name, "DCIM"));
                // A fixed disk stays in the list only when it carries a DCIM folder, which keeps
                // cameras that mount as fixed disks.
                if (d.DriveType != DriveType.Removable && !hasDcim) continue; // skip HDDs etc
                SourceOption option = new(
                    (string.IsNullOrWhiteSpace(d.VolumeLabel) ? "Removable Disk" : d.VolumeLabel)
                    + " (" + d.Name.TrimEnd(Path.DirectorySeparatorChar) + ")", d.Name, true);
                (hasDcim ? removable : otherMedia).Add(option);
            }
            catch { }
        }
        // Drives with DCIM come before other removable media, each group in the order Windows
        // reports the drives.
        return [.. removable, .. otherMedia];
    }
}
