using System.Text.Json.Serialization;

namespace ImportMediaPro.Models;

/// <summary>
/// Everything the import uses, in one place, persisted as the settings file.
/// Defaults here are the import's defaults, including <c>MergeDuplicateCards = true</c>, the
/// "Merge identical images shot on both cards" checkbox, on by default.
/// </summary>
public sealed class ImportSettings
{
    // ── Behaviour (General tab / Options) ──
    public bool OpenFolderWhenDone { get; set; }
    /// <summary>
    /// Setting defaults decide first-run behaviour, and the values are persisted; renaming a
    /// property loses the stored value for existing users.
    /// </summary>
    public bool DeleteOriginals { get; set; }
    public bool SaveCopies { get; set; }

    /// <summary>
    /// "New images only": skip a source file that has already been imported.
    /// </summary>
    public bool NewFilesOnly { get; set; }
    public bool OpenInDxo { get; set; }
    public bool IncludeProxies { get; set; }
    public bool WriteMhl { get; set; }

    /// <summary>
    /// Verify each copy against its source. Default on.
    /// </summary>
    public bool VerifyCopies { get; set; } = true;

    /// <summary>
    /// Copy a clip's camera XML along with the clip. On by default.
    /// </summary>
    public bool IncludeVideoXml { get; set; } = true;

    /// <summary>
    /// How imported videos are organised into folders; "None" by default.
    /// </summary>
    public string VideoOrganize { get; set; } = "None";

    // ── Lightroom: None | CurrentCatalog | ByCatalogName ──
    public string LightroomMode { get; set; } = "None";
    public string LightroomCatalogName { get; set; } = "";
    public string LightroomCatalogFolder { get; set; } = "";
    public bool LightroomBracketCollections { get; set; } = true;

    // ── Basic organisation (Subfolder) ──
    public bool AutoEjectWhenSafe { get; set; }
    public bool AutoImportOnInsert { get; set; }
    /// <summary>
    /// Resolved when the object is created, so a fresh settings object points at the current user's
    /// Pictures folder.
    /// </summary>
    public string Location { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    /// <summary>
    /// The default key puts files in a folder named after the shot date, e.g. 20240315.
    /// </summary>
    public string SubfolderKey { get; set; } = "shot:yyyyMMdd";
    public string SubfolderCustom { get; set; } = "";

    // ── Filename options (Basic) ──
    public string RenameKey { get; set; } = "none";
    public string RenameText { get; set; } = "";

    /// <summary>
    /// The first number used when renamed files are numbered.
    /// </summary>
    public int RenameStart { get; set; } = 1;

    // ── Filename options (Advanced) ──
    public string AdvancedPattern { get; set; } = "{Shot:yyyyMMdd}_{Original}";
    public bool PreserveFilename { get; set; } = true;

    // ── Save copies ──
    public string CopiesLocation { get; set; } = "";

    // ── Metadata ──
    public string MetadataTemplate { get; set; } = "None";
    public string Creator { get; set; } = "";
    public string Copyright { get; set; } = "";

    // ── Special modes ──
    public string SpecialMode { get; set; } = "None";
    public string ShiftType { get; set; } = "Auto";
    /// <summary>
    /// The gap and bracket values are plain numbers with no range check here, so a zero or negative
    /// value is stored as given.
    /// </summary>
    public double ShiftMaxGap { get; set; } = 5;
    public int BracketSize { get; set; } = 3;
    /// <summary>
    /// Special-mode numbering starts at 1001 by default, separate from the rename counter that
    /// starts at 1.
    /// </summary>
    public int SpecialStart { get; set; } = 1001;
    public string BracketGrouping { get; set; } = "EV";
    public double BracketMaxGap { get; set; } = 30;

    /// <summary>
    /// Which media the importer takes from a card: <c>Both</c> (images + videos),
    /// <c>Photos</c> (images only), or <c>Videos</c> (videos only), the keys of <c>Naming.MediaFilters</c>.
    /// </summary>
    public string MediaFilter { get; set; } = "Both";

    /// <summary>
    /// The named options profile. Persisted so the remembered profile survives relaunch.
    /// </summary>
    public string ProfileName { get; set; } = "Default";

    /// <summary>
    /// Merges media shot on both cards into a single copy (default on). Named
    /// <c>MergeDuplicateCards</c> to match the UI label "Merge identical images
    /// shot on both cards".
    /// </summary>
    public bool MergeDuplicateCards { get; set; } = true;

    /// <summary>
    /// Whether the advanced options are shown in a dialog (default on). A setting, so it
    /// survives relaunch.
    /// </summary>
    public bool AdvancedDialog { get; set; } = true;

    /// <summary>
    /// Whether the "Advanced options" disclosure is open (default on). A setting, not a one-off
    /// UI state, so it survives relaunch.
    /// </summary>
    public bool AdvancedOptionsExpanded { get; set; } = true;

    /// <summary>
    /// Whether the collapsing "Metadata" section is open (default on). A setting, not a one-off
    /// UI state, so it survives relaunch.
    /// </summary>
    public bool MetadataExpanded { get; set; } = true;

    /// <summary>
    /// Whether to check for a newer version (default on).
    /// </summary>
    public bool CheckForUpdates { get; set; } = true;

    /// <summary>
    /// Whether the left selection rail is expanded (default true = expanded).
    /// </summary>
    public bool RailExpanded { get; set; } = true;

    /// <summary>
    /// The main window's last size.
    /// </summary>
    public double WindowWidth { get; set; } = 920;
    public double WindowHeight { get; set; } = 800;
}
