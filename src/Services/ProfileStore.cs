/*
 * Keeps named ImportSettings presets as indented JSON, one file per sanitized name in a per-user
 * profiles folder. Names lists the built-in default first, then the saved names; Load returns null
 * rather than throwing; Save stamps the name and overwrites the file; Delete refuses the default.
 */
using System.IO;
using System.Text.Json;
using ImportMediaPro.Models;
namespace ImportMediaPro.Services;
/// <summary>
/// Saved presets, one ImportMediaPro profile per file under %APPDATA%\ImportMediaPro\profiles. The live
/// "last used" settings stay in SettingsStore; these are the named ones. "Default" is built in and cannot be deleted.
/// </summary>
public static class ProfileStore
{
    public const string DefaultName = "Default";

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ImportMediaPro", "profiles");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string FileFor(string name) => Path.Combine(Folder, Naming.Sanitize(name) + ".json");

    public static List<string> Names()
    {
        var names = new List<string> { DefaultName };
        try
        {
            if (Directory.Exists(Folder))
                names.AddRange(Directory.EnumerateFiles(Folder, "*.json")
                    .Select(Path.GetFileNameWithoutExtension).OfType<string>()
                    .Where(n => !n.Equals(DefaultName, StringComparison.OrdinalIgnoreCase))
                    .Order(StringComparer.CurrentCultureIgnoreCase));
        }
        catch { }
        return names;
    }

    public static ImportSettings? Load(string name)
    {
        try { return File.Exists(FileFor(name)) ? JsonSerializer.Deserialize<ImportSettings>(File.ReadAllText(FileFor(name))) : null; }
        catch { return null; }
    }

    public static void Save(string name, ImportSettings s)
    {
        Directory.CreateDirectory(Folder);
        // This changes the caller's object: ProfileName is set before serializing so the saved
        // file carries its own name.
        s.ProfileName = name;
        File.WriteAllText(FileFor(name), JsonSerializer.Serialize(s, Json));
    }

    public static void Delete(string name)
    {
        if (name.Equals(DefaultName, StringComparison.OrdinalIgnoreCase)) return;   // the default can't go
        try { File.Delete(FileFor(name)); } catch { }
    }
}
