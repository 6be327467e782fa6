/*
 * Keeps one settings.json in the per-user application data folder. Load returns a fresh
 * ImportSettings when the file is missing, unreadable or deserializes to null, and Save overwrites
 * the file and drops any error.
 */
using System.IO;
using System.Text.Json;
using ImportMediaPro.Models;
namespace ImportMediaPro.Services;
/// <summary>
/// Remembers the last import settings between runs. Per-user, in %APPDATA%, no registry.
/// </summary>
public static class SettingsStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ImportMediaPro", "settings.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static ImportSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ImportSettings>(File.ReadAllText(FilePath)) ?? new ImportSettings();
        }
        catch { }
        return new ImportSettings();
    }

    public static void Save(ImportSettings settings)
    {
        try
        {
            // Creating the folder first lets the first save succeed on a fresh profile; it does
            // nothing if the folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Json));
        }
        catch { /* best effort */ }
    }
}
