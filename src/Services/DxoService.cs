using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace ImportMediaPro.Services;

/// <summary>Launches DxO PhotoLab on the folder of an image.</summary>
/// <remarks>When no PhotoLab instance runs, the start folder and import source
/// are set in its user.config before launching; otherwise, or when the config
/// can't be safely edited, the image path is passed on the command line.
/// Settings other than the start folder and import source are never
/// touched.</remarks>
public static partial class DxoService
{
    private static readonly Lazy<string?> Exe = new(Find);

    /// <summary>The newest PhotoLab executable, or null when none is
    /// installed.</summary>
    public static string? PhotoLabPath => Exe.Value;

    /// <summary>The newest PhotoLab install — "DxO PhotoLab N" folders under
    /// Program Files\DxO — by the version number in the folder name.</summary>
    private static string? Find()
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DxO");
            if (!Directory.Exists(dir)) return null;
            // Only folders that actually contain DxO.PhotoLab.exe are candidates.
            return Directory.EnumerateDirectories(dir, "DxO PhotoLab*")
                .Select(d => (Dir: d, Exe: Path.Combine(d, "DxO.PhotoLab.exe")))
                .Where(x => File.Exists(x.Exe))
                .OrderByDescending(x => VersionRx().Match(x.Dir) is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0)
                .Select(x => x.Exe).FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>Opens PhotoLab on <paramref name="imagePath"/>.</summary>
    /// <returns>True when PhotoLab was launched fresh with the image's folder as
    /// its start folder.</returns>
    public static bool Open(string imagePath)
    {
        string? exe = PhotoLabPath;
        if (exe == null) return false;
        string? dir = Path.GetDirectoryName(imagePath);
        // No instance running: set the start folder and let PhotoLab open on it.
        // Otherwise, or when that fails, hand it the exact image.
        if (Process.GetProcessesByName("DxO.PhotoLab").Length == 0 && dir != null
            && TrySetStartFolder(exe, dir))
        {
            // PhotoLab reads its start folder at launch, so it is started without arguments to
            // open on the folder just written.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
            return true;
        }
        // Either an instance is already running or the config could not be edited, so the image
        // path goes on the command line.
        Process.Start(new ProcessStartInfo(exe, $"\"{imagePath}\"") { UseShellExecute = false });
        return false;
    }

    /// <summary>
    /// Group 2 is the stored URI; groups 1 and 3 are put back unchanged so the surrounding XML
    /// keeps its exact text.
    /// </summary>
    [GeneratedRegex(@"(<setting name=""LastBrowsedPath"" serializeAs=""Xml"">\s*<value>\s*<DopUri>)([^<]*)(</DopUri>)")]
    private static partial Regex BrowsedRx();

    [GeneratedRegex(@"(<setting name=""CurrentImportPlugin"" serializeAs=""String"">\s*<value>)([^<]*)(</value>)")]
    private static partial Regex PluginRx();

    /// <summary>
    /// Only the leading number counts: "DxO PhotoLab 8" and "DxO PhotoLab 9" sort as 8 and 9, and a
    /// folder without a number sorts as 0.
    /// </summary>
    [GeneratedRegex(@"PhotoLab\s*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex VersionRx();

    /// <summary>Sets PhotoLab's start folder: the browsed path in user.config,
    /// and the import source. False for UNC folders, when no user.config exists,
    /// or when the file isn't exactly the shape expected — the caller then falls
    /// back to the file argument.</summary>
    private static bool TrySetStartFolder(string exe, string folder)
    {
        try
        {
            // UNC paths aren't written to user.config; those folders take the
            // file argument instead.
            if (folder.StartsWith(@"\\")) return false;
            string? config = FindUserConfig(exe);
            return config != null && EditUserConfig(config, folder);
        }
        catch { return false; }  // any surprise: PhotoLab still launches via the file argument
    }

    /// <summary>Rewrites the user.config text: the browsed path, and the import
    /// source switched to the local-filesystem plugin. Demanded shape: exactly one
    /// <c>LastBrowsedPath</c> and one <c>CurrentImportPlugin</c> element, otherwise
    /// nothing is changed. The BOM is kept as found; the result is swapped in via a
    /// sibling temp file, and the original is copied to user.config.importphoto.bak,
    /// overwritten each time — the manual revert for this edit.</summary>
    private static bool EditUserConfig(string config, string folder)
    {
        try
        {
            byte[] raw = File.ReadAllBytes(config);
            // A UTF-8 BOM is stripped before decoding and written back afterwards, so the file
            // keeps the encoding form it had.
            bool utf8Bom = raw is [0xEF, 0xBB, 0xBF, ..];
            string xml = new UTF8Encoding(false).GetString(raw, utf8Bom ? 3 : 0, raw.Length - (utf8Bom ? 3 : 0));
            // The URI can contain '&' between its query parts, which must become an XML entity
            // inside the element text.
            string uri = SecurityElement.Escape(FolderUri(folder))!;
            // Zero or several matches mean an unknown layout; the file is then left untouched and
            // the caller passes the file argument instead.
            if (BrowsedRx().Matches(xml).Count != 1 || PluginRx().Matches(xml).Count != 1) return false;
            // A match evaluator keeps the URI from being read as a substitution pattern.
            xml = BrowsedRx().Replace(xml, m => m.Groups[1].Value + uri + m.Groups[3].Value);
            xml = PluginRx().Replace(xml, m => m.Groups[1].Value
                + "DxO.PhotoLab.Import.FileSystem" + m.Groups[3].Value);
            // Writing the full text beside the config first means a failed write leaves the live
            // user.config intact.
            string tmp = config + ".importphoto.tmp";
            File.WriteAllText(tmp, xml, new UTF8Encoding(utf8Bom));
            // The .bak is restored by hand, not rolled back automatically.
            File.Copy(config, config + ".importphoto.bak", overwrite: true);
            // The move comes last, so the backup is already in place before the config is
            // replaced.
            File.Move(tmp, config, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>The user.config in the folder named after the exe's product
    /// version, or the newest one by modified time (folder names can't sort:
    /// 2.11.5.0 before 2.9.9.0).</summary>
    private static string? FindUserConfig(string exe)
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DxO");
        if (!Directory.Exists(root)) return null;
        // ProductVersion may carry a freeform commit suffix ("9.1.2.0+5f246a3…").
        string? version = FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0];
        var configs = Directory.EnumerateDirectories(root, "DxO.PhotoLab.exe_*")
            .SelectMany(Directory.EnumerateDirectories)
            .Select(d => Path.Combine(d, "user.config"))
            .Where(File.Exists)
            .ToList();
        // The folder name matching the exe's version wins; the most recently written config is
        // used only when none matches.
        return configs.FirstOrDefault(c => Path.GetFileName(Path.GetDirectoryName(c)) == version)
            ?? configs.OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }

    /// <summary>The <c>dopdirectorylist</c> deep link PhotoLab stores as
    /// LastBrowsedPath. Components are URL-encoded; DisplayName is the folder's
    /// own name, TreePath the "Desktop/This PC/&lt;VolumeLabel&gt; (&lt;Letter&gt;:)/…"
    /// path.</summary>
    private static string FolderUri(string folder)
    {
        static string Enc(string s) => HttpUtility.UrlEncode(s);
        // Trimming the backslash turns "E:\" into "E:", so for a drive root the root is "E:\" and
        // the rest is empty.
        folder = Path.GetFullPath(folder).TrimEnd('\\');
        string root = Path.GetPathRoot(folder)!;
        string rest = folder[root.Length..].Replace('\\', '/');
        string letter = root.TrimEnd('\\');
        string label;
        try { label = new DriveInfo(root).VolumeLabel; } catch { label = ""; }
        string vol = (string.IsNullOrWhiteSpace(label) ? "Local Disk" : label) + " (" + letter + ")";
        // A drive root has no file name, so the volume text such as "Untitled (E:)" serves as the
        // display name.
        string name = Path.GetFileName(folder) is { Length: > 0 } n ? n : vol;
        string tree = "Desktop/This PC/" + vol + (rest.Length > 0 ? "/" + rest : "");
        // For E:\DCIM the path part is "E:/DCIM", which is URL-encoded to "E%3a%2fDCIM".
        return $"dopdirectorylist://localhost/{Enc(letter + "/" + rest)}?DisplayName={Enc(name)}&TreePath={Enc(tree)}";
    }
}
