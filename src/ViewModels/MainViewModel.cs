/*
 * Backs the main window: it builds the source list from detected cards, chosen folders and a
 * several-cards row, scans the selected source into Items, previews the import plan, and runs the
 * import with everything that follows it. Settings are observable properties: Apply copies an
 * ImportSettings in with side effects held off, ToSettings copies a fresh one out, and a change to
 * any property named like an ImportSettings property queues one plan refresh on the dispatcher.
 * Control runs from RefreshDevicesAsync or a list selection through SelectedSource to LoadSelected
 * and ScanAsync, with _loaded, _requested and _autoImport carrying state between them. An AutoPlay
 * launch or a card inserted while running can start the import once its scan is done. Slow work
 * runs through Task.Run under cancellation tokens, and its results are applied after the awaits.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ImportMediaPro.Licensing;
using LicenseManager = ImportMediaPro.Licensing.LicenseManager;
using ImportMediaPro.Models;
using ImportMediaPro.Services;
using ImportMediaPro.Views;

namespace ImportMediaPro.ViewModels;

/// <summary>A card in the multi-card chooser, with its tick.</summary>
public partial class CardChoice(SourceOption card) : ObservableObject
{
    public SourceOption Card { get; } = card;

    /// <summary>
    /// RefreshDevicesAsync listens for changes here, stores the tick under the card's key and
    /// reloads the files while the chooser row is selected.
    /// </summary>
    [ObservableProperty]
    public partial bool IsTicked { get; set; }
}

/// <summary>
/// The main window: sources, the scanned files, the plan preview, the import and what follows it.
/// Every setting is an observable property carried to and from <see cref="ImportSettings"/>.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The size handed to LoadImage for the list's thumbnails.
    /// </summary>
    private const int ThumbSize = 240;

    /// <summary>A setting change of any of these names refreshes the plan preview.</summary>
    private static readonly HashSet<string?> SettingNames =
        typeof(ImportSettings).GetProperties().Select(p => (string?)p.Name).ToHashSet();

    /// <summary>
    /// Both rows are single shared instances, compared by reference; the chooser row is listed only
    /// when two or more cards are present.
    /// </summary>
    private static readonly SourceOption ChooserRow = new("Several cards…", null, true, IsChooser: true);
    /// <summary>
    /// Selecting this row opens a folder picker instead of loading anything; it stays last in
    /// Sources, and AddFolder inserts just above it.
    /// </summary>
    private static readonly SourceOption FolderRow = new("Choose folder…", null, false);

    /// <summary>
    /// Captured in the constructor, so the view model must be built on the UI thread; QueuePlan,
    /// ConfirmDeleteAsync and the license handler all post back to this dispatcher.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// A new scan source is made by each LoadSelected; the import source exists only while Import
    /// runs, so CancelImport does nothing otherwise.
    /// </summary>
    private CancellationTokenSource? _scanCts, _importCts;
    /// <summary>
    /// Starts completed so awaiting it before any scan returns at once; ReleaseAsync awaits it so a
    /// card is let go only after its scan and thumbnail work have stopped.
    /// </summary>
    private Task _scanTask = Task.CompletedTask;
    // The source whose files are in Items; null when none is loaded.
    private SourceOption? _loaded;
    // A launch's source, applied by the next refresh, which knows the cards.
    private LaunchArgs? _requested;
    // Start the import as soon as the current scan is done.
    private bool _autoImport;
    // Set while settings are copied in or the source list is rebuilt: no side effects then.
    private bool _applying, _refreshing, _planQueued;
    // The cards of the last refresh, null before the first one.
    private HashSet<string>? _knownCards;
    // Chooser ticks by card, kept across refreshes.
    private readonly Dictionary<string, bool> _ticks = [];

    /// <summary>
    /// ItemsView must exist before Apply, which ends by refreshing it.
    /// </summary>
    public MainViewModel(ImportSettings s)
    {
        // The filter is re-read only on Refresh, which is why a MediaFilter change and the merge
        // after a scan are each followed by ItemsView.Refresh().
        ItemsView = new ListCollectionView(Items)
        {
            // Folded duplicates of another card are imported through their primary, not shown.
            Filter = o => o is MediaItemViewModel i && i.DuplicateOf == null && Naming.Includes(MediaFilter, i.Kind),
        };
        // Runs with _applying set, so the settings copied in trigger none of the change hooks; it
        // ends with one queued plan refresh.
        Apply(s);
        foreach (var name in ProfileStore.Names()) Profiles.Add(name);
        // The handler goes through the dispatcher so LicenseStatus is set on the UI thread,
        // whichever thread raises Changed.
        LicenseManager.Current.Changed += () => _ui.InvokeAsync(() => LicenseStatus = LicenseManager.Current.StatusText);
        LicenseStatus = LicenseManager.Current.StatusText;
        HistoryCount = HistoryStore.Count;
        // Only the value just applied decides; turning the setting on later does not start a
        // check, and the check only ever fills UpdateNotice.
        if (CheckForUpdates) _ = CheckUpdatesAsync();
    }

    /// <summary>
    /// Order after a refresh: the chooser row (two or more cards), the cards, folders chosen
    /// earlier, then FolderRow.
    /// </summary>
    public ObservableCollection<SourceOption> Sources { get; } = [];
    /// <summary>
    /// Rebuilt on each refresh, one per detected card, with ticks restored from _ticks.
    /// </summary>
    public ObservableCollection<CardChoice> CardChoices { get; } = [];
    /// <summary>
    /// Every item of the loaded source, including those the filter hides; the import report judges
    /// the card from this whole list.
    /// </summary>
    public ObservableCollection<MediaItemViewModel> Items { get; } = [];
    /// <summary>
    /// What the list shows; only items checked here go into the plan, its preview and the import.
    /// </summary>
    public ICollectionView ItemsView { get; }
    public ObservableCollection<string> Profiles { get; } = [];

    // ── Window state ──

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChooserSelected))]
    public partial SourceOption? SelectedSource { get; set; }

    /// <summary>
    /// Raised through NotifyPropertyChangedFor whenever SelectedSource changes.
    /// </summary>
    public bool IsChooserSelected => SelectedSource?.IsChooser == true;

    /// <summary>
    /// True for the whole of Import; it stops a second import and the auto-import of a newly
    /// inserted card.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// True from the start of a scan until metadata is read; thumbnails keep loading after it turns
    /// false, and LoadSelected waits on it before an auto-import.
    /// </summary>
    [ObservableProperty]
    public partial bool IsScanning { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = "";

    [ObservableProperty]
    public partial string ProgressText { get; set; } = "";

    [ObservableProperty]
    public partial double ProgressValue { get; set; }

    [ObservableProperty]
    public partial string SelectionText { get; set; } = "";

    [ObservableProperty]
    public partial string PreviewText { get; set; } = "";

    /// <summary>
    /// Replaced as a whole list by each plan refresh, so WarningText is raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WarningText))]
    public partial IReadOnlyList<string> Warnings { get; set; } = [];

    /// <summary>The chip's text, null (hidden) without warnings.</summary>
    public string? WarningText => Warnings.Count == 0 ? null : $"⚠ {Warnings.Count}";

    [ObservableProperty]
    public partial string LicenseStatus { get; set; } = "";

    [ObservableProperty]
    public partial string? UpdateNotice { get; set; }

    [ObservableProperty]
    public partial int HistoryCount { get; set; }

    /// <summary>
    /// Read on each get; nothing raises a change for it, unlike HasLightroomTemplate, which
    /// ChooseTemplate notifies.
    /// </summary>
    public bool DxoAvailable => DxoService.PhotoLabPath != null;
    public bool HasLightroomTemplate => LightroomService.HasTemplate;

    // ── Settings (ImportSettings) ──

    [ObservableProperty] public partial bool OpenFolderWhenDone { get; set; }
    /// <summary>
    /// Each of these bears the name of an ImportSettings property, so through SettingNames a change
    /// queues a plan refresh; a new setting must appear in Apply and ToSettings alike.
    /// </summary>
    [ObservableProperty] public partial bool DeleteOriginals { get; set; }
    [ObservableProperty] public partial bool SaveCopies { get; set; }
    [ObservableProperty] public partial bool NewFilesOnly { get; set; }
    [ObservableProperty] public partial bool OpenInDxo { get; set; }
    [ObservableProperty] public partial bool IncludeProxies { get; set; }
    [ObservableProperty] public partial bool WriteMhl { get; set; }
    [ObservableProperty] public partial bool VerifyCopies { get; set; }
    [ObservableProperty] public partial bool IncludeVideoXml { get; set; }
    [ObservableProperty] public partial string VideoOrganize { get; set; } = "";
    [ObservableProperty] public partial string LightroomMode { get; set; } = "";
    [ObservableProperty] public partial string LightroomCatalogName { get; set; } = "";
    [ObservableProperty] public partial string LightroomCatalogFolder { get; set; } = "";
    [ObservableProperty] public partial bool LightroomBracketCollections { get; set; }
    [ObservableProperty] public partial bool AutoEjectWhenSafe { get; set; }
    [ObservableProperty] public partial bool AutoImportOnInsert { get; set; }
    [ObservableProperty] public partial string Location { get; set; } = "";
    [ObservableProperty] public partial string SubfolderKey { get; set; } = "";
    [ObservableProperty] public partial string SubfolderCustom { get; set; } = "";
    [ObservableProperty] public partial string RenameKey { get; set; } = "";
    [ObservableProperty] public partial string RenameText { get; set; } = "";
    [ObservableProperty] public partial int RenameStart { get; set; }
    [ObservableProperty] public partial string AdvancedPattern { get; set; } = "";
    [ObservableProperty] public partial bool PreserveFilename { get; set; }
    [ObservableProperty] public partial string CopiesLocation { get; set; } = "";
    [ObservableProperty] public partial string MetadataTemplate { get; set; } = "";
    [ObservableProperty] public partial string Creator { get; set; } = "";
    [ObservableProperty] public partial string Copyright { get; set; } = "";
    [ObservableProperty] public partial string SpecialMode { get; set; } = "";
    [ObservableProperty] public partial string ShiftType { get; set; } = "";
    [ObservableProperty] public partial double ShiftMaxGap { get; set; }
    [ObservableProperty] public partial int BracketSize { get; set; }
    [ObservableProperty] public partial int SpecialStart { get; set; }
    [ObservableProperty] public partial string BracketGrouping { get; set; } = "";
    [ObservableProperty] public partial double BracketMaxGap { get; set; }
    [ObservableProperty] public partial string MediaFilter { get; set; } = "";
    [ObservableProperty] public partial string ProfileName { get; set; } = "";
    [ObservableProperty] public partial bool MergeDuplicateCards { get; set; }
    [ObservableProperty] public partial bool AdvancedDialog { get; set; }
    [ObservableProperty] public partial bool AdvancedOptionsExpanded { get; set; }
    [ObservableProperty] public partial bool MetadataExpanded { get; set; }
    [ObservableProperty] public partial bool CheckForUpdates { get; set; }
    [ObservableProperty] public partial bool RailExpanded { get; set; }
    /// <summary>
    /// Being setting names, the window size too queues a plan refresh when it changes.
    /// </summary>
    [ObservableProperty] public partial double WindowWidth { get; set; }
    [ObservableProperty] public partial double WindowHeight { get; set; }

    /// <summary>
    /// Sets _applying so none of the assignments below queue a plan, change the AutoPlay default,
    /// uncheck items or load a profile; the view and plan are refreshed once at the end.
    /// </summary>
    private void Apply(ImportSettings s)
    {
        _applying = true;
        OpenFolderWhenDone = s.OpenFolderWhenDone;
        DeleteOriginals = s.DeleteOriginals;
        SaveCopies = s.SaveCopies;
        NewFilesOnly = s.NewFilesOnly;
        OpenInDxo = s.OpenInDxo;
        IncludeProxies = s.IncludeProxies;
        WriteMhl = s.WriteMhl;
        VerifyCopies = s.VerifyCopies;
        IncludeVideoXml = s.IncludeVideoXml;
        VideoOrganize = s.VideoOrganize;
        LightroomMode = s.LightroomMode;
        LightroomCatalogName = s.LightroomCatalogName;
        LightroomCatalogFolder = s.LightroomCatalogFolder;
        LightroomBracketCollections = s.LightroomBracketCollections;
        AutoEjectWhenSafe = s.AutoEjectWhenSafe;
        AutoImportOnInsert = s.AutoImportOnInsert;
        Location = s.Location;
        SubfolderKey = s.SubfolderKey;
        SubfolderCustom = s.SubfolderCustom;
        RenameKey = s.RenameKey;
        RenameText = s.RenameText;
        RenameStart = s.RenameStart;
        AdvancedPattern = s.AdvancedPattern;
        PreserveFilename = s.PreserveFilename;
        CopiesLocation = s.CopiesLocation;
        MetadataTemplate = s.MetadataTemplate;
        Creator = s.Creator;
        Copyright = s.Copyright;
        SpecialMode = s.SpecialMode;
        ShiftType = s.ShiftType;
        ShiftMaxGap = s.ShiftMaxGap;
        BracketSize = s.BracketSize;
        SpecialStart = s.SpecialStart;
        BracketGrouping = s.BracketGrouping;
        BracketMaxGap = s.BracketMaxGap;
        MediaFilter = s.MediaFilter;
        // Under _applying this skips OnProfileNameChanged, which would otherwise load and apply
        // the profile again from within Apply.
        ProfileName = s.ProfileName;
        MergeDuplicateCards = s.MergeDuplicateCards;
        AdvancedDialog = s.AdvancedDialog;
        AdvancedOptionsExpanded = s.AdvancedOptionsExpanded;
        MetadataExpanded = s.MetadataExpanded;
        CheckForUpdates = s.CheckForUpdates;
        RailExpanded = s.RailExpanded;
        WindowWidth = s.WindowWidth;
        WindowHeight = s.WindowHeight;
        // Cleared before the refresh so later edits go back to normal handling.
        _applying = false;
        ItemsView.Refresh();
        QueuePlan();
    }

    /// <summary>
    /// A fresh snapshot, so the plan refresh and a running import keep the values they started with
    /// while the user edits.
    /// </summary>
    public ImportSettings ToSettings() => new()
    {
        OpenFolderWhenDone = OpenFolderWhenDone,
        DeleteOriginals = DeleteOriginals,
        SaveCopies = SaveCopies,
        NewFilesOnly = NewFilesOnly,
        OpenInDxo = OpenInDxo,
        IncludeProxies = IncludeProxies,
        WriteMhl = WriteMhl,
        VerifyCopies = VerifyCopies,
        IncludeVideoXml = IncludeVideoXml,
        VideoOrganize = VideoOrganize,
        LightroomMode = LightroomMode,
        LightroomCatalogName = LightroomCatalogName,
        LightroomCatalogFolder = LightroomCatalogFolder,
        LightroomBracketCollections = LightroomBracketCollections,
        AutoEjectWhenSafe = AutoEjectWhenSafe,
        AutoImportOnInsert = AutoImportOnInsert,
        Location = Location,
        SubfolderKey = SubfolderKey,
        SubfolderCustom = SubfolderCustom,
        RenameKey = RenameKey,
        RenameText = RenameText,
        RenameStart = RenameStart,
        AdvancedPattern = AdvancedPattern,
        PreserveFilename = PreserveFilename,
        CopiesLocation = CopiesLocation,
        MetadataTemplate = MetadataTemplate,
        Creator = Creator,
        Copyright = Copyright,
        SpecialMode = SpecialMode,
        ShiftType = ShiftType,
        ShiftMaxGap = ShiftMaxGap,
        BracketSize = BracketSize,
        SpecialStart = SpecialStart,
        BracketGrouping = BracketGrouping,
        BracketMaxGap = BracketMaxGap,
        MediaFilter = MediaFilter,
        ProfileName = ProfileName,
        MergeDuplicateCards = MergeDuplicateCards,
        AdvancedDialog = AdvancedDialog,
        AdvancedOptionsExpanded = AdvancedOptionsExpanded,
        MetadataExpanded = MetadataExpanded,
        CheckForUpdates = CheckForUpdates,
        RailExpanded = RailExpanded,
        WindowWidth = WindowWidth,
        WindowHeight = WindowHeight,
    };

    /// <summary>
    /// The base call comes first so bindings see the new value; then only ImportSettings names go
    /// on, and window state outside it stops here.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (_applying || !SettingNames.Contains(e.PropertyName)) return;
        // The filter depends on MediaFilter, so the view must be re-filtered before the plan reads
        // it.
        if (e.PropertyName == nameof(MediaFilter)) ItemsView.Refresh();
        QueuePlan();
    }

    partial void OnAutoImportOnInsertChanged(bool value)
    {
        // Windows only hands cards to a registered handler; without one there is nothing to set.
        if (_applying) return;
        // On failure only the status reports it; the property keeps the new value.
        try { if (AutoPlayService.IsHandlerRegistered) AutoPlayService.SetDefault(value); }
        catch (Exception ex) { StatusText = "Could not change the AutoPlay default: " + ex.Message; }
    }

    partial void OnNewFilesOnlyChanged(bool value)
    {
        // Only turning the option on acts; turning it off leaves the checks as they are.
        if (_applying || !value) return;
        foreach (var i in Items.Where(i => i.AlreadyImported)) i.IsChecked = false;
    }

    // ── Sources ──

    /// <summary>Selects the launch's folder or card at the next refresh.</summary>
    public void RequestSource(LaunchArgs launch) => _requested = launch;

    /// <summary>
    /// Lists the cards, rebuilds Sources and CardChoices, chooses a selection, then loads it; the
    /// selection rules run in order: a pending launch, then a newly inserted card, then keeping
    /// what was selected.
    /// </summary>
    public async Task RefreshDevicesAsync()
    {
        List<SourceOption> cards;
        try
        {
            // Drive cards and connected cameras are listed off the UI thread; if listing throws,
            // the status says so and Sources is left as it was.
            cards = await Task.Run(() => DeviceService.DetectDevices().Concat(MtpService.DetectCameras()).ToList());
        }
        catch (Exception ex) { StatusText = "Could not list the cards: " + ex.Message; return; }

        var keep = SelectedSource;
        // Example: the last refresh saw E: and F:, this one sees E: and G:, so fresh is [G:]; at
        // the first refresh fresh is empty, so cards already present at start are never
        // auto-imported.
        var first = _knownCards is null;
        var fresh = _knownCards is null ? [] : cards.Where(c => !_knownCards.Contains(Key(c))).ToList();
        _knownCards = cards.Select(Key).ToHashSet();

        // Clearing Sources can make a bound list clear SelectedSource; _refreshing keeps
        // OnSelectedSourceChanged from loading anything until the rebuild is done.
        _refreshing = true;
        // Folders chosen earlier stay in the list; cards come from this refresh.
        var folders = Sources.Where(o => !o.IsDevice && o != FolderRow).ToList();
        Sources.Clear();
        if (cards.Count >= 2) Sources.Add(ChooserRow);
        foreach (var o in cards.Concat(folders)) Sources.Add(o);
        Sources.Add(FolderRow);
        CardChoices.Clear();
        foreach (var c in cards)
        {
            // A card seen for the first time starts ticked.
            var choice = new CardChoice(c) { IsTicked = _ticks.GetValueOrDefault(Key(c), true) };
            // Any property change stores the tick, and while the chooser is selected the files
            // reload to match the ticked cards.
            choice.PropertyChanged += (_, _) => { _ticks[Key(c)] = choice.IsTicked; if (IsChooserSelected) LoadSelected(); };
            CardChoices.Add(choice);
        }

        SourceOption? pick;
        // The launch request is taken once; a later refresh follows the normal rules.
        var launch = _requested;
        _requested = null;
        if (launch is { SourcePath: not null } or { FromAutoPlay: true })
        {
            // A path that is a card's root, trailing separators and case ignored, selects that
            // card, any other path becomes a folder row; an AutoPlay launch without a path takes
            // the first card, or null when there is none.
            pick = launch.SourcePath is { } path
                ? cards.FirstOrDefault(c => SamePath(c.RootPath, path)) ?? AddFolder(path)
                : cards.FirstOrDefault();
            // Only an AutoPlay launch with the auto-import setting on and a source found arms the
            // import.
            _autoImport = launch.FromAutoPlay && AutoImportOnInsert && pick != null;
        }
        else if (fresh.Count > 0 && AutoImportOnInsert && !IsBusy)
        {
            // A card inserted while the program runs.
            pick = fresh[0];
            _autoImport = true;
        }
        else
        {
            // A selection that is still there stays; without one, a new card or, at the first
            // refresh, the first card is selected.
            pick = keep is null ? fresh.FirstOrDefault() ?? (first ? cards.FirstOrDefault() : null)
                 : Sources.FirstOrDefault(o => o.IsChooser ? keep.IsChooser : o.SameAs(keep));
        }
        // Set while _refreshing is still true, so the change hook stays quiet and the single
        // LoadSelected below decides whether to rescan.
        SelectedSource = pick;
        _refreshing = false;
        LoadSelected();
    }

    /// <summary>A folder as a source, listed above "Choose folder…".</summary>
    private SourceOption AddFolder(string path)
    {
        // An existing folder row for the same path is reused; otherwise the label is the last path
        // segment, or the whole path when that segment is empty.
        var option = Sources.FirstOrDefault(o => !o.IsDevice && SamePath(o.RootPath, path))
            ?? new SourceOption(Path.GetFileName(path.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : path, path, false);
        // FolderRow is last, so Count − 1 places the folder just above it.
        if (!Sources.Contains(option)) Sources.Insert(Sources.Count - 1, option);
        return option;
    }

    /// <summary>
    /// The identity of a card across refreshes, used for _knownCards and _ticks: the device id,
    /// else the root path, else the label.
    /// </summary>
    private static string Key(SourceOption c) => c.MtpDeviceId ?? c.RootPath ?? c.Label;

    /// <summary>
    /// Example: "E:\DCIM\" and "e:\dcim" match; a null first path never matches.
    /// </summary>
    private static bool SamePath(string? a, string b) =>
        a != null && string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    partial void OnSelectedSourceChanged(SourceOption? oldValue, SourceOption? newValue)
    {
        if (_refreshing) return;
        // The list box is still inside its own selection change; the new selection follows it.
        if (newValue == FolderRow)
        {
            var folder = PickFolder("Choose a folder to import from", null);
            var option = folder is null ? null : AddFolder(folder);
            // The list box is still inside its own selection change; the new selection follows it.
            _ui.InvokeAsync(() => SelectedSource = option ?? oldValue);
            return;
        }
        LoadSelected();
    }

    /// <summary>The source to scan: the selection, or for the chooser the cards ticked in it.</summary>
    private SourceOption? Effective()
    {
        // FolderRow yields null so nothing is loaded; any other single row is returned as it is.
        if (SelectedSource is not { IsChooser: true }) return SelectedSource == FolderRow ? null : SelectedSource;
        var ticked = CardChoices.Where(c => c.IsTicked).Select(c => c.Card).ToList();
        // Example: three cards with two ticked give a combined source of those two; none ticked
        // gives null, which clears the list.
        return ticked.Count switch { 0 => null, 1 => ticked[0], _ => SourceOption.AllCards(ticked) };
    }

    /// <summary>
    /// Compares the wanted source with _loaded and either keeps the current files or cancels,
    /// clears and starts a new scan.
    /// </summary>
    private void LoadSelected()
    {
        var src = Effective();
        // A refresh that keeps the same source keeps its files; an AutoPlay launch for the card
        // already scanned imports it now.
        if (src is null ? _loaded is null : src.SameAs(_loaded))
        {
            // While a scan is still running, ScanAsync starts the import itself when it finishes.
            if (_autoImport && !IsScanning && src != null) StartAutoImport();
            return;
        }
        // The old scan's token is cancelled before Items is cleared, so its later steps stop
        // instead of filling the new list.
        CancelBackgroundWork();
        _loaded = src;
        Items.Clear();
        StatusText = "";
        // Queued so the preview and counts empty along with the list.
        QueuePlan();
        if (src is null) return;
        _scanCts = new CancellationTokenSource();
        // Kept so ReleaseAsync can wait for this scan and its thumbnails to end.
        _scanTask = ScanAsync(src, _scanCts.Token);
    }

    /// <summary>Stops the scan and thumbnail work of the loaded source.</summary>
    public void CancelBackgroundWork()
    {
        // IsScanning turns false at once, though the cancelled task ends at its next check; the
        // thumbnail loop stops before its next item.
        _scanCts?.Cancel();
        IsScanning = false;
    }

    // ── Scan ──

    private async Task ScanAsync(SourceOption src, CancellationToken ct)
    {
        // Stages: list files off the UI thread, add them to Items, read details off the UI thread,
        // mark history, merge cards, refresh, then load thumbnails after IsScanning is already
        // false.
        IsScanning = true;
        StatusText = "Reading " + src.Label + "…";
        try
        {
            // The token is also given to Task.Run, so a cancellation before the work starts ends
            // the scan at once.
            var items = await Task.Run(() => ListItems(src, ct), ct);
            // Checked after each await, because work that finishes just as the source changes
            // would otherwise add stale items.
            ct.ThrowIfCancellationRequested();
            foreach (var i in items)
            {
                // Each tick change queues a plan refresh, and QueuePlan folds a whole selection of
                // them into one.
                i.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MediaItemViewModel.IsChecked)) QueuePlan(); };
                Items.Add(i);
            }
            StatusText = $"Reading the details of {items.Count} files…";
            // The files are already listed while their details load; ReadMetadata absorbs a file's
            // errors, so only cancellation cuts this loop short.
            await Task.Run(() => { foreach (var i in items) { ct.ThrowIfCancellationRequested(); ReadMetadata(i); } }, ct);
            ct.ThrowIfCancellationRequested();
            // Uses the NewFilesOnly value of this moment to uncheck earlier imports.
            MarkHistory(items, NewFilesOnly);
            // The view is refreshed afterwards so the filter can hide items folded into another
            // card's.
            if (MergeDuplicateCards) CardMerge.Merge(items);
            ItemsView.Refresh();
            QueuePlan();
            StatusText = "";
            IsScanning = false;
            // The import can start before thumbnails are loaded.
            if (_autoImport) StartAutoImport();
            await Task.Run(() => LoadThumbnails(items, ct), ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any failure also drops a pending auto-import, so a later scan does not start one
            // unasked.
            StatusText = "Could not read " + src.Label + ": " + ex.Message;
            IsScanning = false;
            _autoImport = false;
        }
    }

    /// <summary>
    /// The flag is cleared first so the request fires only once; if an import is already running
    /// the request is dropped.
    /// </summary>
    private void StartAutoImport()
    {
        _autoImport = false;
        if (!IsBusy) _ = ImportCommand.ExecuteAsync(null);
    }

    /// <summary>One item a media file of each card of the source, with its clip extras.</summary>
    public static List<MediaItemViewModel> ListItems(SourceOption src, CancellationToken ct)
    {
        // Builds one item per media file, card by card; other files found beside a clip ride on
        // that item as its Extras.
        var items = new List<MediaItemViewModel>();
        // A multi-card source is walked member by member; any other source is one card.
        foreach (var card in src.IsMulti ? src.Members! : [src])
        {
            // Cameras are listed through their device id, drives and folders through their root
            // path.
            var files = card.MtpDeviceId is { } id
                ? MtpService.FindFiles(id, ct)
                : MediaScanner.FindFiles(card.RootPath!, card.IsDevice, ct);
            // Only linked.Media becomes items; linked.Extras is keyed by the media file's path.
            var linked = SonyClipLinker.Link(files);
            foreach (var f in linked.Media)
            {
                // Camera items take size and date from the device listing; the others get them
                // from the file later.
                var item = card.MtpDeviceId is { } mtp
                    ? new MediaItemViewModel(f.Path, f.Kind!.Value, f.Size, f.Date, mtp)
                    : new MediaItemViewModel(f.Path, f.Kind!.Value);
                item.Extras = linked.Extras.GetValueOrDefault(f.Path);
                // The card label tells the cards of a multi-card source apart for CardMerge.
                item.CardLabel = src.IsMulti ? card.Label : null;
                items.Add(item);
            }
        }
        return items;
    }

    /// <summary>EXIF for every file, and a clip's own XML summary; a file that can't be read keeps none.</summary>
    public static void ReadMetadata(MediaItemViewModel item)
    {
        // A file that throws keeps whatever was set before the throw, so Info may be read while
        // Video stays null.
        var mtp = item.MtpDeviceId;
        try
        {
            // For a camera only the file's header is fetched and read from memory.
            item.Info = mtp is null ? ExifReader.Read(item.SourcePath, item.Kind)
                : ExifReader.Read(new MemoryStream(MtpService.ReadHeader(mtp, item.SourcePath)), item.Kind);
            // Only video items with a linked XML summary get Video.
            if (item.Kind == MediaKind.Video && item.Extras?.Xml is { } xml)
                item.Video = VideoMetaReader.Parse(mtp is null ? File.ReadAllBytes(xml.Path) : MtpService.ReadHeader(mtp, xml.Path));
        }
        catch { }
    }

    /// <summary>Flags the files an earlier import took; with "new images only" they are unchecked.</summary>
    public static void MarkHistory(IEnumerable<MediaItemViewModel> items, bool newFilesOnly)
    {
        // Sets the flag both ways, so after a history is cleared the flags clear too; it unchecks
        // but never re-checks.
        foreach (var i in items)
        {
            i.AlreadyImported = HistoryStore.Find(i.HistoryKey) != null;
            if (newFilesOnly && i.AlreadyImported) i.IsChecked = false;
        }
    }

    /// <summary>
    /// A failed picture leaves that item without one; only cancellation stops the loop.
    /// </summary>
    private static void LoadThumbnails(IEnumerable<MediaItemViewModel> items, CancellationToken ct)
    {
        foreach (var i in items)
        {
            ct.ThrowIfCancellationRequested();
            try { i.Thumbnail = LoadImage(i, ThumbSize); } catch { }
        }
    }

    /// <summary>A picture of the item: a clip's own thumbnail, the file's preview, or the camera's.</summary>
    public static BitmapSource? LoadImage(MediaItemViewModel i, int size)
    {
        // A file without EXIF is treated as one with empty info.
        var info = i.Info ?? new MediaInfo();
        var thumb = i.Extras?.Thumbnail;
        // For a drive or folder, a clip's own thumbnail is loaded as a JPEG with empty info;
        // otherwise the file itself is.
        if (i.MtpDeviceId is not { } mtp)
            return thumb is null
                ? ThumbnailService.Load(i.SourcePath, i.Kind, info, size)
                : ThumbnailService.Load(thumb.Path, MediaKind.Jpeg, new MediaInfo(), size);
        // On a camera, a clip's thumbnail is read whole by its size, else the camera's thumbnail
        // for the file is fetched.
        var bytes = thumb is null ? MtpService.ReadThumbnail(mtp, i.SourcePath) : MtpService.ReadHeader(mtp, thumb.Path, (int)thumb.Size);
        // The EXIF orientation applies only to the camera's own thumbnail; a clip thumbnail is
        // taken upright, and no bytes means no picture.
        return bytes is null ? null : ThumbnailService.FromBytes(bytes, thumb is null ? info.Orientation : 1, size);
    }

    // ── Select ──

    /// <summary>Checks or unchecks the items; null toggles: all checked are unchecked, else all are checked.</summary>
    public void SetChecked(IEnumerable<MediaItemViewModel> items, bool? value)
    {
        // The list is taken once because it is read twice below.
        var list = items.ToList();
        // Example: three items, two checked, value null: not all are checked, so all three become
        // checked; with all three checked they all become unchecked.
        var target = value ?? !list.All(i => i.IsChecked);
        foreach (var i in list) i.IsChecked = target;
    }

    /// <summary>
    /// Only items the filter shows and that are checked, so hidden media types and folded
    /// duplicates never reach the plan.
    /// </summary>
    private List<MediaItemViewModel> CheckedInView() =>
        ItemsView.Cast<MediaItemViewModel>().Where(i => i.IsChecked).ToList();

    // ── Plan preview ──

    private void QueuePlan()
    {
        // Many changes at once (a whole selection, a scan) give one refresh.
        if (_planQueued) return;
        // The flag is cleared before RefreshPlan runs, so a change made during it queues another;
        // Background priority lets pending input and rendering go first.
        _planQueued = true;
        _ui.InvokeAsync(() => { _planQueued = false; RefreshPlan(); }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Rebuilds the plan from the checked visible items and today's date, then updates the item
    /// labels, the counts, the first destination and the warnings.
    /// </summary>
    private void RefreshPlan()
    {
        var s = ToSettings();
        var picked = CheckedInView();
        var plan = Naming.BuildPlanDetailed(picked, s, DateTime.Today);
        // Labels are cleared on every item first, so items that left the plan lose theirs.
        foreach (var i in Items) { i.GroupLabel = null; i.IsIncompleteSet = false; }
        foreach (var e in plan.Entries) { e.Item.GroupLabel = e.GroupLabel; e.Item.IsIncompleteSet = e.IncompleteSet; }
        var bytes = PlanBytes(plan.Entries, s);
        // The second count is of visible items, not of all scanned ones.
        SelectionText = $"{picked.Count} of {ItemsView.Cast<object>().Count()} selected · {SpaceCheck.Size(bytes)}";
        PreviewText = plan.Entries.FirstOrDefault() is { } first
            ? "→ " + Path.Combine(s.Location, first.RelativeFolder, first.FileName) : "";
        Warnings = PlanWarnings(plan, s, bytes);
    }

    /// <summary>
    /// Each planned file counts with the companions the settings bring along.
    /// </summary>
    private static long PlanBytes(IEnumerable<PlanEntry> plan, ImportSettings s) =>
        plan.Sum(p => p.Item.Size + ImportService.CompanionsOf(p.Item, s).Sum(c => c.Size));

    /// <summary>
    /// With backup copies on, the same byte count is needed at the copies location as well.
    /// </summary>
    private static IEnumerable<(string, long)> Targets(ImportSettings s, long bytes) =>
        s.SaveCopies ? [(s.Location, bytes), (s.CopiesLocation, bytes)] : [(s.Location, bytes)];

    /// <summary>What the warnings chip lists: set problems, the detectors' notes, and drives short of space.</summary>
    public static List<string> PlanWarnings(Naming.PlanResult plan, ImportSettings s, long bytes)
    {
        // One line per set folder, taking the first entry's problem, named by the folder's last
        // segment.
        var w = plan.Entries.Where(e => e.SetProblem != null).GroupBy(e => e.RelativeFolder)
            .Select(g => $"{Path.GetFileName(g.Key)}: {g.First().SetProblem}").ToList();
        if (plan.Bracket is { } b)
        {
            if (b.Note != null) w.Add(b.Note);
            // Shown when the detector's likely bracket size differs from the setting.
            if (b.LikelySize is int n) w.Add($"Your brackets look like {n} frames each, not {s.BracketSize}.");
            if (b.Pattern != null) w.Add("Usual bracket: EV " + BracketDetector.Fmt(b.Pattern.Cast<double?>()));
        }
        if (plan.Shift?.Note is { } note) w.Add(note);
        // Only drives that are short of space become warnings.
        w.AddRange(SpaceCheck.Compute(Targets(s, bytes)).Where(d => !d.Enough).Select(Shortfall));
        return w;
    }

    private static string Shortfall(SpaceCheck.DriveNeed d) =>
        $"Not enough space on {d.Drive}: {SpaceCheck.Size(d.Needed)} to copy (and 1 GB to spare), {SpaceCheck.Size(d.Free)} free.";

    // ── Import ──

    [RelayCommand]
    private async Task Import()
    {
        // Checked again here because the auto-import and the command both reach this.
        if (IsBusy) return;
        var lm = LicenseManager.Current;
        // Without a valid license the license window opens and nothing is imported.
        if (!lm.ImportAllowed)
        {
            new LicenseWindow(lm, lm.Problem ?? "Your trial has ended — enter a license key to keep importing.") { Owner = Owner }.ShowDialog();
            return;
        }
        var s = ToSettings();
        var plan = Naming.BuildPlan(CheckedInView(), s, DateTime.Today);
        if (plan.Count == 0) { Say("Nothing to import — check the files you want first."); return; }
        // Space is checked again before anything is copied, in case the drives changed since the
        // preview.
        var shortfall = SpaceCheck.Compute(Targets(s, PlanBytes(plan, s))).Where(d => !d.Enough).ToList();
        if (shortfall.Count > 0) { Say(string.Join("\n", shortfall.Select(Shortfall))); return; }

        // Captured before any await, since _loaded can change while the import runs.
        var source = _loaded;
        // The whole card is judged, the unchecked and filtered-out files too.
        var cardItems = Items.ToList();
        IsBusy = true;
        // Kept in a local so the worker keeps this import's token after _importCts is cleared.
        var cts = _importCts = new CancellationTokenSource();
        try
        {
            // Progress created on the UI thread posts its callback back to it, so these properties
            // are set there.
            var progress = new Progress<ImportProgress>(p =>
            {
                ProgressText = $"{p.Phase} {p.Index} of {p.Total} — {p.FileName}  ({SpaceCheck.Size(p.BytesDone)} of {SpaceCheck.Size(p.BytesTotal)})";
                // Percent of bytes; a zero total shows 0.
                ProgressValue = p.BytesTotal > 0 ? 100.0 * p.BytesDone / p.BytesTotal : 0;
            });
            // The import runs off the UI thread; ConfirmDeleteAsync brings the delete question
            // back to it.
            var result = await Task.Run(() => ImportService.RunAsync(plan, s, progress, cts.Token, ConfirmDeleteAsync));
            // A null return means the history was saved; any other value becomes a note.
            var historyError = HistoryStore.Add(ImportReport.ToHistory(result));
            foreach (var r in result.Records.Where(r => r.Succeeded)) r.Item.AlreadyImported = true;
            HistoryCount = HistoryStore.Count;
            // Judged against every item of the card, not just the imported ones.
            var safety = ImportReport.Evaluate(result, cardItems);
            var report = ImportReport.Write(result, safety, s, source?.Label ?? "");

            var notes = new List<string>();
            if (historyError != null) notes.Add("The import history could not be saved: " + historyError);
            // The folder opens only if it exists; Open returns null on success, which yields the
            // "Opened" note.
            if (s.OpenFolderWhenDone)
                notes.Add(result.FirstDestinationFolder is { } folder && Directory.Exists(folder)
                    ? Open("explorer.exe", "\"" + folder + "\"") ?? "Opened " + folder
                    : "No folder to open — nothing was copied.");
            if (s.OpenInDxo)
                notes.Add(result.FirstPhoto is not { } photo ? "DxO PhotoLab: no photo was imported."
                    : DxoService.PhotoLabPath is null ? "DxO PhotoLab is not installed."
                    : TryNote(() => DxoService.Open(photo) ? "DxO PhotoLab opened on the import folder." : "DxO PhotoLab opened on " + Path.GetFileName(photo), "DxO PhotoLab"));
            // The catalog hand-off returns its own notes and never throws.
            notes.AddRange(HandToLightroom(result, plan, s, source?.Label ?? ""));

            // The same release is offered by the summary window for drives left in place.
            Func<Task> release = () => ReleaseAsync(source);
            var drives = (source?.EjectableDrives ?? []).ToList();
            // Ejecting needs the setting, drives to eject and a card judged safe; the source is
            // released first so no scan or thumbnail work still reads it.
            if (s.AutoEjectWhenSafe && drives.Count > 0)
            {
                if (!safety.Safe) notes.Add("Not ejected automatically — the card is not safe to format yet.");
                else
                {
                    await release();
                    // A copy is walked because ejected drives are removed; what remains goes to
                    // the summary window.
                    foreach (var d in drives.ToList())
                    {
                        try { await Task.Run(() => DeviceService.Eject(d)); drives.Remove(d); notes.Add(d + " ejected — you can remove the card."); }
                        catch (Exception ex) { notes.Add("Could not eject " + d + ": " + ex.Message); }
                    }
                }
            }
            // Shown without blocking, so the finally below clears the busy state at once.
            new ImportSummaryWindow(result, safety, report, drives, release, notes, s.Location,
                s.SaveCopies ? s.CopiesLocation : null) { Owner = Owner }.Show();
        }
        catch (Exception ex) { Say("The import stopped: " + ex.Message); }
        finally
        {
            // Runs on success, failure and cancellation alike.
            IsBusy = false;
            ProgressText = "";
            ProgressValue = 0;
            _importCts = null;
        }
    }

    /// <summary>
    /// Does nothing when no import is running.
    /// </summary>
    [RelayCommand]
    private void CancelImport() => _importCts?.Cancel();

    /// <summary>
    /// Called from the import worker; the question is shown on the UI thread, with No as the
    /// default answer.
    /// </summary>
    private Task<bool> ConfirmDeleteAsync(int count, ImportResult _) =>
        _ui.InvokeAsync(() => MessageBox.Show(Owner!, $"Delete {count} originals from the card?", "Import Media Pro",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes).Task;

    /// <summary>
    /// Lets go of a source after its import, so its card can be ejected or formatted: the scan and
    /// thumbnail work stop and its files leave the list.
    /// </summary>
    private async Task ReleaseAsync(SourceOption? source)
    {
        // Only a source that is still the loaded one is let go.
        if (source is null || !source.SameAs(_loaded)) return;
        CancelBackgroundWork();
        // Waits for the cancelled scan and thumbnail work to end before the files leave the list.
        await _scanTask;
        // _refreshing keeps the cleared selection from loading anything, and with _loaded null a
        // later selection of the same card rescans it.
        _refreshing = true;
        SelectedSource = null;
        _refreshing = false;
        _loaded = null;
        Items.Clear();
        QueuePlan();
        StatusText = source.Label + " is released.";
    }

    /// <summary>
    /// Hands the copied files to Lightroom Classic: the plug-in is installed or updated, a catalog
    /// made for "by catalog name", the job queued and Lightroom started. Returns what happened.
    /// </summary>
    public static List<string> HandToLightroom(ImportResult result, IEnumerable<PlanEntry> plan, ImportSettings s, string sourceLabel)
    {
        // Errors become a single note prefixed for the catalog hand-off, so the caller gets text,
        // not an exception.
        var notes = new List<string>();
        // Nothing is done when the mode is off or no file was copied.
        if (s.LightroomMode == "None" || result.Copied == 0) return notes;
        try
        {
            if (!LightroomService.PluginInstalled || LightroomService.PluginOutdated) LightroomService.InstallPlugin();
            string? catalog = null;
            if (s.LightroomMode == "ByCatalogName")
            {
                // An empty name throws, which the catch below turns into a note.
                var name = s.LightroomCatalogName.Trim() is { Length: > 0 } n ? n
                    : throw new InvalidOperationException("enter a catalog name (Lightroom panel).");
                // Without a catalog folder the catalog goes under the import location.
                catalog = LightroomService.CreateCatalog(Path.Combine(
                    string.IsNullOrWhiteSpace(s.LightroomCatalogFolder) ? s.Location : s.LightroomCatalogFolder, name));
            }
            // A file planned into a bracket or shift set goes with that set's folder name.
            var sets = plan.ToDictionary(e => e.Item, e => s.SpecialMode is "Bracket" or "Shift" && e.GroupLabel != null
                ? Path.GetFileName(e.RelativeFolder) : null);
            // Companion files and failed copies are left out, and each destination path is sent
            // once, case ignored.
            var files = result.Records.Where(r => !r.IsCompanion && r.Succeeded && r.Destination != null)
                .DistinctBy(r => r.Destination, StringComparer.OrdinalIgnoreCase)
                .Select(r => new LightroomFile(r.Destination!, sets.GetValueOrDefault(r.Item))).ToList();
            // With an empty source label the Trim drops the trailing space, leaving just the date.
            LightroomService.QueueJob(files, catalog, $"{result.Started:yyyy-MM-dd} {sourceLabel}".Trim(), s.LightroomBracketCollections);
            notes.Add($"Lightroom: {files.Count} files queued for " + (catalog ?? "the open catalog") + ".");
            LightroomService.Launch(catalog);
        }
        catch (Exception ex) { notes.Add("Lightroom: " + ex.Message); }
        return notes;
    }

    // ── Destination, backup, Lightroom setup ──

    [RelayCommand]
    private void ChooseLocation() => Location = PickFolder("Import into", Location) ?? Location;

    [RelayCommand]
    private void ChooseCopiesLocation() => CopiesLocation = PickFolder("Backup copies into", CopiesLocation) ?? CopiesLocation;

    [RelayCommand]
    private void ChooseCatalogFolder() =>
        LightroomCatalogFolder = PickFolder("Lightroom catalogs into", LightroomCatalogFolder) ?? LightroomCatalogFolder;

    [RelayCommand]
    private void ChooseTemplate()
    {
        // The change is raised even when copying fails, so the indicator reflects what is there.
        var d = new OpenFileDialog { Title = "Choose a blank Lightroom catalog", Filter = "Lightroom catalog (*.lrcat)|*.lrcat" };
        if (d.ShowDialog(Owner) != true) return;
        try { LightroomService.SetTemplate(d.FileName); }
        catch (Exception ex) { Say("Could not copy the catalog: " + ex.Message); }
        OnPropertyChanged(nameof(HasLightroomTemplate));
    }

    // ── Reports, profiles, licence, updates, history ──

    [RelayCommand]
    private void OpenReport()
    {
        // Looks for the latest report under the current location only.
        if (ReportWindow.LatestReport(Location) is { } report) new ReportWindow(report) { Owner = Owner }.Show();
        else Say("There is no import report for " + Location + " yet.");
    }

    partial void OnProfileNameChanged(string value)
    {
        // Under _applying, Apply and ReloadProfiles set ProfileName without loading anything.
        if (_applying || value is null) return;
        // The default name falls back to fresh settings when no saved file exists; any other
        // unknown name changes nothing.
        var s = ProfileStore.Load(value) ?? (value == ProfileStore.DefaultName ? new ImportSettings() : null);
        if (s is null) return;
        // Stamped so the applied settings keep the chosen name.
        s.ProfileName = value;
        Apply(s);
    }

    [RelayCommand]
    private void SaveProfile()
    {
        // The default profile offers an empty name, so saving asks for a new one.
        var name = PromptWindow.Ask(Owner!, "Save profile", "Save these settings as the profile:",
            ProfileName == ProfileStore.DefaultName ? "" : ProfileName);
        if (name is null) return;
        try { ProfileStore.Save(name, ToSettings()); }
        catch (Exception ex) { Say("Could not save the profile: " + ex.Message); return; }
        // Only the list and the selected name change; the settings stay as they are.
        ReloadProfiles(name);
    }

    [RelayCommand]
    private void DeleteProfile()
    {
        ProfileStore.Delete(ProfileName);
        ReloadProfiles(null);
        // Set outside _applying, so the default profile's settings are loaded and applied.
        ProfileName = ProfileStore.DefaultName;
    }

    private void ReloadProfiles(string? select)
    {
        // Held so setting ProfileName does not load the profile just saved or trigger a plan
        // refresh.
        _applying = true;
        Profiles.Clear();
        foreach (var n in ProfileStore.Names()) Profiles.Add(n);
        if (select != null) ProfileName = select;
        _applying = false;
    }

    [RelayCommand]
    private void OpenLicense() => new LicenseWindow(LicenseManager.Current) { Owner = Owner }.ShowDialog();

    private async Task CheckUpdatesAsync()
    {
        var u = await UpdateService.CheckAsync();
        // Release notes, when present, follow on a new line.
        if (u.Available) UpdateNotice = $"Version {u.Latest} is available." + (u.Notes is { Length: > 0 } n ? "\n" + n : "");
    }

    /// <summary>
    /// Shows why opening failed, or clears the status.
    /// </summary>
    [RelayCommand]
    private void OpenDownload() => StatusText = Open(UpdateService.DownloadUrl, null) ?? "";

    [RelayCommand]
    private void ForgetHistory()
    {
        // The import history is cleared only on a Yes.
        if (MessageBox.Show(Owner!, $"Forget the import history of {HistoryStore.Count} files? Files imported before will count as new.",
                "Import Media Pro", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        HistoryStore.Clear();
        // Flags are cleared without touching the checks.
        MarkHistory(Items, newFilesOnly: false);
        HistoryCount = HistoryStore.Count;
    }

    // ── Dialog helpers ──

    private static Window? Owner => Application.Current?.MainWindow;

    /// <summary>
    /// Shown over the main window; before one exists there is no owner.
    /// </summary>
    private static void Say(string text) =>
        MessageBox.Show(Owner!, text, "Import Media Pro", MessageBoxButton.OK, MessageBoxImage.Information);

    private static string? PickFolder(string title, string? start)
    {
        // A start folder that does not exist, or none, opens the dialog at its own default.
        var d = new OpenFolderDialog { Title = title, InitialDirectory = Directory.Exists(start) ? start : "" };
        return d.ShowDialog(Owner) == true ? d.FolderName : null;
    }

    /// <summary>Starts a program or a link; returns why not when it fails.</summary>
    private static string? Open(string what, string? args)
    {
        // Shell execution lets both program names and web addresses open.
        try { Process.Start(new ProcessStartInfo(what) { Arguments = args ?? "", UseShellExecute = true }); return null; }
        catch (Exception ex) { return "Could not open " + what + ": " + ex.Message; }
    }

    /// <summary>
    /// Turns a thrown error into a note naming what failed.
    /// </summary>
    private static string TryNote(Func<string> action, string what)
    {
        try { return action(); }
        catch (Exception ex) { return what + ": " + ex.Message; }
    }
}
