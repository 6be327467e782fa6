using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ImportMediaPro.Services;

/// <summary>The volume identity captured at scan time; the serial number is what proves "this is still the card we verified".</summary>
public sealed record FormatTarget(string Root, uint Serial, string FileSystem, string Label, long Size, int MediaCount)
{
    /// <summary>
    /// Root comes from Path.GetPathRoot and is never a UNC path, so its first character is the
    /// drive letter.
    /// </summary>
    public string Letter => Root[..1].ToUpperInvariant();
    public string Display => $"{Root.TrimEnd('\\')}" + (Label.Length > 0 ? $" “{Label}”" : "") + $" · {FileSystem} · {SpaceCheck.Size(Size)}";
}

/// <summary>Formatting a camera card in Import Media Pro. Deliberately narrow: there is no general "format any drive" path anywhere in
/// the app — only the exact card that was just verified, and only after a final check that it is still the same card.</summary>
public static class FormatService
{
    /// <summary>The card's identity as it is now, or null when it can't be read.</summary>
    public static FormatTarget? Capture(string driveRoot)
    {
        try
        {
            var root = Path.GetPathRoot(driveRoot);
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return null;
            var info = new DriveInfo(root);
            if (!info.IsReady || !TryGetSerial(root, out var serial)) return null;
            return new FormatTarget(root, serial, info.DriveFormat, info.VolumeLabel, info.TotalSize, CountMedia(root));
        }
        catch { return null; }
    }

    /// <summary>Null means the card may be formatted; otherwise a sentence saying why not — e.g. it is no longer available,
    /// it has changed since the import was verified, or it is the Windows, destination or backup drive.</summary>
    public static string? Problem(FormatTarget t, string destination, string backup)
    {
        DriveInfo info;
        try
        {
            info = new DriveInfo(t.Root);
            if (!info.IsReady) return $"{t.Root.TrimEnd('\\')} is no longer available.";
            // The serial is the card's identity: a different card put in the same slot fails here
            // even when letter, label and size all match.
            if (!TryGetSerial(t.Root, out var serial) || serial != t.Serial)
                return $"The card in {t.Root.TrimEnd('\\')} has changed since the import — format refused.";
            // Destination and backup may be blank; SameDrive treats a blank path as "not this
            // drive" instead of matching it.
            if (SameDrive(t.Root, Environment.SystemDirectory)) return "This is the Windows drive.";
            if (SameDrive(t.Root, destination)) return "This drive is the import destination.";
            if (SameDrive(t.Root, backup)) return "This drive holds the backup copies.";
            if (info.DriveFormat is not ("FAT32" or "exFAT" or "FAT"))
                return $"It's formatted {info.DriveFormat}, not like a camera card (FAT32/exFAT) — format it in the camera.";

            // Only top-level folder names are compared; Take(3) keeps the message short, e.g.
            // "Backup, Work, Taxes".
            var odd = Directory.EnumerateDirectories(t.Root).Select(Path.GetFileName).Where(n => n != null && !CameraFolders.Contains(n)).Take(3).ToList();
            if (odd.Count > 0)
                return $"It holds folders a camera doesn't create ({string.Join(", ", odd)}) — it may not be a camera card. Format it in the camera.";
            if (!Directory.Exists(Path.Combine(t.Root, "DCIM")) && !Directory.Exists(Path.Combine(t.Root, "PRIVATE")))
                return "No camera folders (DCIM) on it — format it in the camera.";
            var now = CountMedia(t.Root);
            // Only growth counts: fewer files than at scan time can come from deleting
            // already-imported files, but more means unimported media would be lost.
            if (now > t.MediaCount)
                return $"{now - t.MediaCount} new photo/video file(s) appeared on the card since the import.";
        }
        catch (Exception ex) { return "Could not check the card: " + ex.Message; }
        return null;
    }

    // Folders a camera, or the OS, creates on a card.
    private static readonly HashSet<string> CameraFolders = new(StringComparer.OrdinalIgnoreCase)
    { "DCIM","PRIVATE","MISC","AVF_INFO","M4ROOT","XDROOT","CLIP","MP_ROOT","AVCHD","SONY","NIKON","NCFL","CANONMSC","EOS_DIGITAL",
      "FUJI","PANA_GRP","LUMIX","OLYMPUS","OMSYSTEM","PENTAX","RICOH","LEICA","HASSELBLAD","GOPRO","DJI","INSTA360","MISC_IMG",
      "LOST.DIR","System Volume Information","$RECYCLE.BIN","RECYCLER","Recycled",".Spotlight-V100",".Trashes",".fseventsd" };

    public static bool DryRun => Environment.GetEnvironmentVariable("IMPORTMEDIAPRO_FORMAT_DRYRUN") == "1";

    /// <summary><c>Format-Volume</c>, OS-native — not a third-party tool — run elevated through a temporary script that re-checks
    /// the card right before formatting. <see cref="DryRun"/> runs the checks without elevation and without formatting.</summary>
    public static async Task<(bool ok, string message)> FormatAsync(FormatTarget t)
    {
        // A fresh GUID name per run, so two formats never share a script or result file.
        var script = Path.Combine(Path.GetTempPath(), $"imp-format-{Guid.NewGuid():N}.ps1");
        var result = script + ".txt";
        // UTF-8 with BOM so Windows PowerShell reads the em dashes in the script's messages
        // correctly.
        File.WriteAllText(script, Script, new UTF8Encoding(true));
        try
        {
            var args = $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\" -Letter {t.Letter} -FileSystem {t.FileSystem} " +
                       $"-Label \"{t.Label.Replace("\"", "")}\" -Serial {t.Serial} -Result \"{result}\"" + (DryRun ? " -DryRun" : "");
            var psi = new ProcessStartInfo("powershell.exe", args)
            { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, Verb = DryRun ? "" : "runas" };
            Process p;
            try { p = Process.Start(psi)!; }
            catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return (false, "Format cancelled (administrator permission was not given)."); }
            await p.WaitForExitAsync();
            var text = File.Exists(result) ? File.ReadAllText(result).Trim() : "";
            // The ok branch may carry a null message when the script wrote nothing, e.g. after a
            // real format, which writes no result text.
            return p.ExitCode == 0 ? (true, text.Length > 0 ? text : null!)
                                   : (false, text.Length > 0 ? text : $"Format failed (code {p.ExitCode}).");
        }
        finally { try { File.Delete(script); File.Delete(result); } catch { } }
    }

    /// <summary>
    /// Counted the same way the scanner groups files, so the Problem check compares like with like.
    /// </summary>
    private static int CountMedia(string root) => SonyClipLinker.Link(MediaScanner.FindFiles(root, true, CancellationToken.None)).Media.Count;
    private static bool SameDrive(string root, string path) =>
        !string.IsNullOrWhiteSpace(path) && string.Equals(Path.GetPathRoot(Path.GetFullPath(path)), root, StringComparison.OrdinalIgnoreCase);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string root, StringBuilder? name, int nameSize, out uint serial, out uint maxComponent, out uint flags, StringBuilder? fs, int fsSize);

    /// <summary>
    /// Null buffers with size 0 skip the name and file-system strings; only the serial is read.
    /// </summary>
    private static bool TryGetSerial(string root, out uint serial) => GetVolumeInformation(root, null, 0, out serial, out _, out _, null, 0);

    // Runs elevated via UAC; the GUI itself stays unprivileged. -DryRun runs every gate and reports without formatting.
    private const string Script = """
param([string]$Letter, [string]$FileSystem, [string]$Label, [uint32]$Serial, [string]$Result, [switch]$DryRun)
$ErrorActionPreference = 'Stop'
function Fail([int]$code, [string]$msg) { Set-Content -LiteralPath $Result -Value $msg -Encoding UTF8; exit $code }
try {
    $vol = Get-CimInstance Win32_Volume -Filter ("DriveLetter='" + $Letter + ":'")
    if (-not $vol) { Fail 2 "Drive $($Letter): is no longer available." }
    if ([uint32]$vol.SerialNumber -ne $Serial) { Fail 3 "The card in $($Letter): has changed since the import — format refused." }
    if ($vol.FileSystem -notin 'FAT32','exFAT','FAT') { Fail 4 "Drive $($Letter): isn't formatted like a camera card." }
    $disk = Get-Partition -DriveLetter $Letter | Get-Disk
    if ($disk.IsBoot -or $disk.IsSystem) { Fail 5 "Drive $($Letter): is on a boot/system disk — format refused." }
    if ([string]$disk.BusType -notin 'USB','SD','MMC') { Fail 6 "Drive $($Letter): is connected by $($disk.BusType), not a card reader — format it in the camera." }
    if ($DryRun) { Fail 0 "dry run: all checks passed for $($Letter): ($FileSystem, bus $($disk.BusType))" }
    Format-Volume -DriveLetter $Letter -FileSystem $FileSystem -NewFileSystemLabel $Label -Force -Confirm:$false | Out-Null
    exit 0
} catch { Fail 9 ("Format failed: " + $_.Exception.Message) }
""";
}
