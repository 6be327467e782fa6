using Microsoft.Win32;

namespace ImportMediaPro.Services;

/// <summary>
/// Checks whether IMP is registered as a Windows AutoPlay handler for media,
/// and sets or clears it as the user's default. Registering does nothing on
/// its own - Windows keeps asking which app to use until the user also picks
/// a default, so `IsDefault` matters as much.
///
/// Call <see cref="SetDefault"/> only from something the user chose to enable.
/// </summary>
public static class AutoPlayService
{
    public const string Handler = "ImportMediaProOnArrival";

    private const string Root =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers";

    private const string BackupKey = @"Software\Import Media Pro\AutoPlayBackup";

    /// <summary>
    /// The arrival events behind the media rows in Windows' AutoPlay
    /// settings: cameras and phones, a memory card seen as disk, and mixed
    /// content. "Set IMP as the default for all media" has to mean all three.
    /// </summary>
    private static readonly string[] Events =
    [
        @"CameraAlternate\ShowPicturesOnArrival",
        "ShowPicturesOnArrival",
        "MixedContentOnArrival",
    ];

    /// <summary>True when the handler is registered, whether or not it is the default.</summary>
    public static bool IsHandlerRegistered
    {
        get
        {
            // Reads the machine-wide registration, so this reflects install state, not the current
            // user's choice.
            using var key = Registry.LocalMachine.OpenSubKey($@"{Root}\Handlers\{Handler}");
            return key is not null;
        }
    }

    /// <summary>True when Windows will launch IMP for media without asking.</summary>
    public static bool IsDefault
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"{Root}\UserChosenExecuteHandlers");
            // Counts as default if any one of the events points at the handler, not all of them; a
            // missing key gives false.
            return Events.Any(e => key?.GetValue(e) as string == Handler);
        }
    }

    /// <summary>
    /// Sets or clears IMP as the Autoplay default for media. Whatever the user
    /// had first is stashed per event, so switching off puts it back instead of
    /// blanking it - a current-user settings change that can be undone.
    /// </summary>
    public static void SetDefault(bool on)
    {
        // CreateSubKey opens the key if present and creates it otherwise, so these never start
        // from a missing key.
        using var defaults = Registry.CurrentUser.CreateSubKey(
            $@"{Root}\UserChosenExecuteHandlers")!;
        using var choices = Registry.CurrentUser.CreateSubKey(
            $@"{Root}\EventHandlersDefaultSelection")!;
        using var backup = Registry.CurrentUser.CreateSubKey(BackupKey)!;

        foreach (var evt in Events)
        {
            var current = defaults.GetValue(evt) as string;

            if (on)
            {
                // Only the first time - otherwise a second click overwrites the
                // real original with IMP.
                if (current != Handler)
                    backup.SetValue(evt, current ?? "");

                defaults.SetValue(evt, Handler);
                // Both the chosen handler and the default selection are written so the two stay in
                // step.
                choices.SetValue(evt, Handler);
            }
            else if (current == Handler)
            {
                var previous = backup.GetValue(evt) as string;
                // An empty or missing backup value removes the entry rather than writing an empty
                // handler name.
                if (string.IsNullOrEmpty(previous))
                {
                    // Nothing stashed means it was unset when we took it.
                    defaults.DeleteValue(evt, throwOnMissingValue: false);
                    choices.DeleteValue(evt, throwOnMissingValue: false);
                }
                else
                {
                    defaults.SetValue(evt, previous);
                    choices.SetValue(evt, previous);
                }
            }
        }

        // Switching off leaves AutoPlay enabled; only switching on touches DisableAutoplay.
        if (on)
        {
            using var root = Registry.CurrentUser.CreateSubKey(Root)!;
            // With AutoPlay disabled every registration above is correct and
            // dead: nothing ever asks which handler should run. So turning
            // AutoPlay on is part of "set as default".
            root.SetValue("DisableAutoplay", 0, RegistryValueKind.DWord);
        }
    }
}
