/*
 * Hosts the main import window. It builds MainViewModel from stored settings and points it at the
 * source named on the command line or by a later external launch. It listens for Windows
 * device-change messages and re-probes devices after a debounce. Keyboard, mouse and button
 * handlers send checking of selected tiles to the view model and open the review and
 * advanced-rename dialogs modally. On closing it asks before cancelling a running import, records
 * the window size when in the normal state, stops background work and saves settings.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using ImportMediaPro.Services;
using ImportMediaPro.ViewModels;
using ImportMediaPro.Views;

namespace ImportMediaPro;

public partial class MainWindow : Window
{
    private const int WM_DEVICECHANGE = 0x0219;
    private readonly MainViewModel _vm;
    private readonly System.Windows.Threading.DispatcherTimer _deviceTimer;

    /// <summary>
    /// Skips argument 0, the executable path, so only user arguments are parsed.
    /// </summary>
    public MainWindow() : this(LaunchArgs.Parse(
        Environment.GetCommandLineArgs().Skip(1).ToList()))
    {
    }

    public MainWindow(LaunchArgs launch)
    {
        InitializeComponent();
        _vm = new MainViewModel(SettingsStore.Load());
        DataContext = _vm;
        _vm.RequestSource(launch);
        // Stored size is floored at 1200×780, so a smaller or zero saved size still opens at that
        // minimum.
        Width = Math.Max(_vm.WindowWidth, 1200);
        Height = Math.Max(_vm.WindowHeight, 780);

        _deviceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        // The timer is one-shot: the tick stops it, so a probe runs once per burst, and the probe
        // is skipped while an import is busy.
        _deviceTimer.Tick += (_, _) => { _deviceTimer.Stop(); if (!_vm.IsBusy) _vm.RefreshDevicesAsync(); };

        Loaded += (_, _) =>
        {
            // The window handle is looked up after loading, when the HwndSource for this window
            // exists to take the hook.
            var src = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            src?.AddHook(WndProc);
            _vm.RefreshDevicesAsync();
        };
    }

    // "Open with" on a card or folder: reuse the running window instead of stacking new instances.
    public void HandleExternalLaunch(LaunchArgs launch)
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true; Topmost = false;   // bring to the foreground over other apps
        if (_vm.IsBusy) return;            // never retarget mid-import; the user can cancel first
        _vm.RequestSource(launch);
        _vm.RefreshDevicesAsync();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_DEVICECHANGE)
        {
            // Device arrival/removal arrives in bursts; debounce into one probe.
            _deviceTimer.Stop();
            // Each message restarts the 1200 ms wait, so the probe fires 1.2 s after the last
            // message of a burst.
            _deviceTimer.Start();
        }
        // Returning zero without setting handled leaves the message to normal window processing.
        return IntPtr.Zero;
    }

    private void ThumbList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            // Space applies SetChecked with no fixed state to every selected tile and marks the
            // key handled so the list does not act on it too.
            _vm.SetChecked(ThumbList.SelectedItems.Cast<MediaItemViewModel>(), null);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && ThumbList.SelectedItem is MediaItemViewModel)
        {
            OpenReview();
            e.Handled = true;
        }
    }

    private void ThumbList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenReview();

    private void Review_Click(object sender, RoutedEventArgs e) => OpenReview();

    private void OpenReview()
    {
        var items = _vm.ItemsView.Cast<MediaItemViewModel>().ToList();
        if (items.Count == 0) return;
        // Review opens at the selected tile's index within the filtered view, or at 0 when nothing
        // is selected; Max turns a -1 (selection not in the view) into 0.
        var idx = ThumbList.SelectedItem is MediaItemViewModel sel ? Math.Max(0, items.IndexOf(sel)) : 0;
        var win = new CullWindow(items, idx) { Owner = this };
        win.ShowDialog();
    }

    private void TileCheck_Click(object sender, RoutedEventArgs e)
    {
        // The tile's check state has already flipped; it is copied to the whole selection only
        // when that tile belongs to a multi-selection.
        if (sender is FrameworkElement fe && fe.DataContext is MediaItemViewModel vm &&
            ThumbList.SelectedItems.Count > 1 && ThumbList.SelectedItems.Contains(vm))
            _vm.SetChecked(ThumbList.SelectedItems.Cast<MediaItemViewModel>(), vm.IsChecked);
    }

    private void WarningPopup_Opened(object? sender, EventArgs e)
    {
        // Measures the content so the right-aligned panel can be offset to the chip's right edge.
        if (sender is not Popup { Child: FrameworkElement content } popup) return;
        content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // A 90-wide chip and 300-wide content give -210, shifting the popup left so both right
        // edges line up.
        popup.HorizontalOffset = WarningChip.ActualWidth - content.DesiredSize.Width;
    }

    private void CheckSelected_Click(object sender, RoutedEventArgs e)
        => _vm.SetChecked(ThumbList.SelectedItems.Cast<MediaItemViewModel>(), true);

    private void UncheckSelected_Click(object sender, RoutedEventArgs e)
        => _vm.SetChecked(ThumbList.SelectedItems.Cast<MediaItemViewModel>(), false);

    private void RenameCombo_DropDownClosed(object sender, EventArgs e)
    {
        // The editor opens when the drop-down closes on the advanced choice, not on every
        // selection change.
        if (_vm.RenameKey == "advanced") OpenAdvancedRename();
    }

    private void EditAdvancedRename_Click(object sender, RoutedEventArgs e) => OpenAdvancedRename();

    private void OpenAdvancedRename()
    {
        new AdvancedRenameWindow(_vm) { Owner = this }.ShowDialog();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The same button cancels a running import or, when idle, closes the window.
        if (_vm.IsBusy) _vm.CancelImportCommand.Execute(null);
        else Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_vm.IsBusy && MessageBox.Show(this, "An import is running. Cancel it and close?",
                "Import Media Pro", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // Any answer but Yes keeps the window open and the import running.
            e.Cancel = true;
            return;
        }
        // Size is recorded only in the normal state; otherwise the size stored earlier is kept.
        if (WindowState == WindowState.Normal)
        {
            _vm.WindowWidth = Width;
            _vm.WindowHeight = Height;
        }
        _vm.CancelBackgroundWork();
        SettingsStore.Save(_vm.ToSettings());
        base.OnClosing(e);
    }
}
