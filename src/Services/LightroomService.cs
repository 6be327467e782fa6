using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ImportMediaPro.Services;

/// <summary>
/// Drives Lightroom Classic. Two jobs only: make sure the import plugin is
/// installed, and leave import jobs for it to pick up.
///
/// The plugin ships as embedded resources and is written into Lightroom's
/// Modules folder. Jobs are files in the plugin's queue folder.
/// </summary>
public static partial class LightroomService
{
    private const string PluginFolderName = "ImportMediaPro.lrplugin";
    private const string ResourcePrefix = "ImportMediaPro.LightroomPlugin.";

    // Resolved once: the default "Adobe Lightroom Classic" install folder
    // first, then Registry App Paths as the fallback for non-default
    // install locations.
    private static readonly Lazy<string?> Exe = new(() =>
    {
        foreach (Environment.SpecialFolder root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            // Program Files is checked before Program Files (x86); the first existing
            // Lightroom.exe wins.
            var p = Path.Combine(Environment.GetFolderPath(root), "Adobe", "Adobe Lightroom Classic", "Lightroom.exe");
            if (File.Exists(p)) return p;
        }
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\lightroom.exe");
            // App Paths values may be quoted, so quotes are trimmed both for the existence check
            // and for the returned path.
            if (key?.GetValue(null) is string s && File.Exists(s.Trim('"'))) return s.Trim('"');
        }
        catch { }
        return null;
    });

    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>%APPDATA%\Adobe\Lightroom\Modules (shared by all installed Lightroom Classic versions).</summary>
    public static string ModulesFolder => Path.Combine(AppData, "Adobe", "Lightroom", "Modules");
    public static string PluginFolder => Path.Combine(ModulesFolder, PluginFolderName);

    /// <summary>
    /// Job drop folder. The IMPORTMEDIAPRO_LRQUEUE environment variable
    /// overrides the default location.
    /// </summary>
    public static string QueueFolder
    {
        get
        {
            var folder = Environment.GetEnvironmentVariable("IMPORTMEDIAPRO_LRQUEUE");
            // An empty variable is treated like an unset one, so the default folder is used.
            return string.IsNullOrEmpty(folder)
                ? Path.Combine(AppData, "ImportMediaPro", "lightroom-queue")
                : folder;
        }
    }

    /// <summary>Our managed copy of the Blank catalog (see SetTemplate).</summary>
    public static string TemplateCatalog => Path.Combine(AppData, "ImportMediaPro", "lightroom", "Blank catalog.lrcat");

    /// <summary>
    /// Captures the quoted value, allowing backslash escapes inside it, so an escaped quote does
    /// not end the match early.
    /// </summary>
    [GeneratedRegex(@"libraryToLoad20\s*=\s*""((?:[^""\\]|\\.)*)""")]
    private static partial Regex LastCatalogRx();

    /// <summary>
    /// Reads Lightroom's own last-opened catalog from its preferences
    /// (%APPDATA%\Adobe\Lightroom\Preferences\Lightroom Classic CC 7
    /// Preferences.agprefs). Plain text: a "...libraryToLoad20" key with a
    /// double-backslash-escaped path.
    /// </summary>
    public static string? LastCatalog
    {
        get
        {
            try
            {
                var pref = Path.Combine(AppData, "Adobe", "Lightroom", "Preferences", "Lightroom Classic CC 7 Preferences.agprefs");
                if (!File.Exists(pref)) return null;
                var m = LastCatalogRx().Match(File.ReadAllText(pref));
                // Only doubled backslashes are unescaped; other escape sequences stay as written
                // in the file.
                return m.Success ? m.Groups[1].Value.Replace("\\\\", "\\") : null;
            }
            catch { return null; }
        }
    }

    // The plugin ships as embedded resources so the program stays a
    // single file (no loose plugin folder next to the exe to keep in
    // sync or go missing); InstallPlugin writes them out.

    private static IEnumerable<(string RelPath, string Resource)> PluginResources =>
        typeof(LightroomService).Assembly.GetManifestResourceNames()
            .Where(r => r.StartsWith(ResourcePrefix, StringComparison.Ordinal) && r.EndsWith(".lua", StringComparison.Ordinal))
            .Select(r => (r[(ResourcePrefix + PluginFolderName + ".").Length..], r));

    // ---- Plugin ---------------------------------------------------------

    public static bool PluginInstalled => File.Exists(Path.Combine(PluginFolder, "Info.lua"));

    /// <summary>
    /// True when any installed plugin file differs from this build's
    /// embedded copy (content comparison, file by file). Only meaningful
    /// when <see cref="PluginInstalled"/>; files the current build no
    /// longer ships are ignored.
    /// </summary>
    public static bool PluginOutdated
    {
        get
        {
            // Reports false when the plugin is absent, so callers must check PluginInstalled
            // separately to decide on a first install.
            if (!PluginInstalled) return false;
            foreach (var (rel, resource) in PluginResources)
            {
                var installed = Path.Combine(PluginFolder, rel);
                // A file this build ships but the installed copy lacks also counts as outdated.
                if (!File.Exists(installed) || File.ReadAllText(installed) != ReadResource(resource))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Writes the plugin files into Adobe's own Modules folder.
    /// </summary>
    public static void InstallPlugin()
    {
        // Creates the Modules path too when Lightroom has never created it.
        Directory.CreateDirectory(PluginFolder);
        foreach (var (rel, resource) in PluginResources)
            File.WriteAllText(Path.Combine(PluginFolder, rel), ReadResource(resource), new UTF8Encoding(false));
    }

    /// <summary>Reads an embedded resource's text.</summary>
    private static string ReadResource(string name)
    {
        using var stream = typeof(LightroomService).Assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    // ---- Template catalog ------------------------------------------------

    /// <summary>
    /// True when the managed template is in place — the prerequisite for
    /// creating per-import catalogs, which are copies of it.
    /// </summary>
    public static bool HasTemplate => File.Exists(TemplateCatalog);

    /// <summary>
    /// Manages the template. The user creates and configures one "Blank"
    /// catalog anywhere (once); this copies its .lrcat to
    /// <see cref="TemplateCatalog"/>, a stable, app-owned location.
    /// </summary>
    public static void SetTemplate(string blankCatalog)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TemplateCatalog)!);
        File.Copy(blankCatalog, TemplateCatalog, overwrite: true);
    }

    /// <summary>Creates a per-import catalog as a copy of the managed template (see <see cref="SetTemplate"/>).</summary>
    public static string CreateCatalog(string catalogPath)
    {
        // Every per-import catalog is a copy of the template, so none can be made before
        // SetTemplate has run.
        if (!HasTemplate) throw new InvalidOperationException("Set up the blank catalog first (Lightroom panel).");
        if (!catalogPath.EndsWith(".lrcat", StringComparison.OrdinalIgnoreCase))
            catalogPath += ".lrcat";
        // An existing catalog is reused as is and never overwritten by the template.
        if (File.Exists(catalogPath))
            return catalogPath;
        Directory.CreateDirectory(Path.GetDirectoryName(catalogPath)!);
        File.Copy(TemplateCatalog, catalogPath);
        return catalogPath;
    }

    /// <summary>
    /// Queues an import: writes the job file for the plugin to pick up.
    /// <paramref name="targetCatalog"/> is the catalog to import into.
    /// <paramref name="collection"/> nests under the fixed "Import Media Pro"
    /// collection set.
    /// </summary>
    public static string QueueJob(IEnumerable<LightroomFile> files, string? targetCatalog, string collection, bool bracketCollections)
    {
        Directory.CreateDirectory(QueueFolder);
        var sb = new StringBuilder();
        sb.Append("version=1\n");
        // A null catalog is written as an empty value.
        sb.Append("catalog=").Append(targetCatalog ?? "").Append('\n');
        sb.Append("collectionSet=Import Media Pro\n");
        // Newlines would start a new key line in the job file, so they become spaces.
        sb.Append("collection=").Append(collection.Replace('\n', ' ')).Append('\n');
        sb.Append("brackets=").Append(bracketCollections ? "1" : "0").Append('\n');
        foreach (var f in files)
            sb.Append("file=").Append(f.Path).Append('\t').Append(f.BracketSet ?? "").Append('\n');
        // Millisecond timestamps keep names distinct unless two jobs are queued within the same
        // millisecond, in which case the Move below throws.
        var path = Path.Combine(QueueFolder, $"import-{DateTime.Now:yyyyMMdd-HHmmss-fff}.job");
        File.WriteAllText(path + ".tmp", sb.ToString(), new UTF8Encoding(false));
        File.Move(path + ".tmp", path); // rename: the plugin never sees half a job
        return path;
    }

    // ---- Launch ---------------------------------------------------------

    public static string? LightroomExe => Exe.Value;

    public static bool IsInstalled => Exe.Value != null;
    public static bool IsRunning => Process.GetProcessesByName("Lightroom").Length > 0;

    /// <summary>
    /// Starts Lightroom. <paramref name="catalog"/>, when given, is passed
    /// on the command line to open that catalog; without one, nothing is
    /// started when Lightroom is already running.
    /// </summary>
    public static void Launch(string? catalog)
    {
        var exe = LightroomExe;
        if (exe == null) throw new InvalidOperationException("Lightroom Classic was not found.");
        // Only a catalog-less launch is skipped when Lightroom is already running; with a catalog,
        // a start is always attempted.
        if (catalog == null && IsRunning) return;
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
        if (catalog != null)
            psi.ArgumentList.Add(catalog);
        Process.Start(psi)?.Dispose();
    }
}
