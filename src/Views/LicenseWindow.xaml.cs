/*
 * Shows the license state held by a LicenseManager and lets the user activate a key, deactivate
 * this PC or open the buy page. Refresh reads the manager's state and repaints the texts, the
 * banner colour and which panel is visible. Activate and Deactivate await the manager, then either
 * Refresh on success or put the returned error string in the message line through Show. Each
 * disables its own button for the call and re-enables it in finally.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ImportMediaPro.Licensing;

namespace ImportMediaPro.Views
{
    public partial class LicenseWindow : Window
    {
        private readonly LicenseManager _lm;

        public LicenseWindow(LicenseManager lm, string? reason = null)
        {
            InitializeComponent();
            _lm = lm;
            Refresh();
            // The reason is shown after Refresh so that it lands in the message line as an error.
            if (reason != null) Show(reason, error: true);
            // Focus goes to the key box only when the entry panel is showing, which is when the PC
            // isn't properly licensed.
            Loaded += (_, _) => { if (EnterPanel.Visibility == Visibility.Visible) KeyBox.Focus(); };
        }

        private void Refresh()
        {
            // A developer license does not count here, so it keeps the entry panel open. BuyButton
            // is still hidden for it.
            bool licensed = _lm.State == LicenseState.Licensed && !_lm.IsDeveloperLicense;

            StateText.Text = _lm.StatusText;
            DetailText.Text = _lm.State switch
            {
                LicenseState.Licensed => _lm.IsDeveloperLicense
                    ? "Development builds never need a key. Release builds (the ones you sell) use the normal trial and license."
                    : "Thank you for supporting Import Media Pro.",
                LicenseState.Trial => "Every feature is unlocked during the 14-day trial.",
                LicenseState.TrialExpired => "Your settings and import history are kept — enter a key to continue.",
                _ => "Enter your key again, or contact support if you think this is a mistake.",
            };

            // Green means licensed, developer builds included. Blue means trial. Orange covers
            // expired and every other state.
            Banner.Background = new SolidColorBrush(_lm.State switch
            {
                LicenseState.Licensed => Color.FromRgb(46, 125, 50),
                LicenseState.Trial => Color.FromRgb(30, 95, 180),
                _ => Color.FromRgb(199, 107, 0),
            });

            EnterPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
            LicensedPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
            BuyButton.Visibility = licensed || _lm.IsDeveloperLicense ? Visibility.Collapsed : Visibility.Visible;
            KeyText.Text = "Key " + _lm.MaskedKey + "   ·   " + _lm.Email;
        }

        /// <summary>
        /// Errors use the DrRed resource and everything else uses DrGreen.
        /// </summary>
        private void Show(string text, bool error)
        {
            Message.Foreground = (Brush)FindResource(error ? "DrRed" : "DrGreen");
            Message.Text = text;
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            ActivateButton.IsEnabled = false;
            Show("Activating…", error: false);
            try
            {
                var error = await _lm.ActivateAsync(KeyBox.Text);
                // On error the state is not refreshed. The error text replaces "Activating…", and
                // finally still re-enables the button.
                if (error != null) { Show(error, error: true); return; }
                Refresh();
                Show("Activated — thank you!", error: false);
            }
            finally
            {
                ActivateButton.IsEnabled = true;
            }
        }

        private async void Deactivate_Click(object sender, RoutedEventArgs e)
        {
            // The default button is No, so pressing Enter keeps the activation.
            if (MessageBox.Show(this,
                    "Deactivate Import Media Pro on this PC?\n\nYou can activate the same key on another computer afterwards.",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            DeactivateButton.IsEnabled = false;
            try
            {
                var error = await _lm.DeactivateAsync();
                // A failed deactivation leaves the panels as they were and shows only the error.
                if (error != null) { Show(error, error: true); return; }
                Refresh();
                Show("Deactivated on this PC.", error: false);
            }
            finally
            {
                DeactivateButton.IsEnabled = true;
            }
        }

        private void Buy_Click(object sender, RoutedEventArgs e) =>
            Process.Start(new ProcessStartInfo("https://store.example/buy") { UseShellExecute = true });

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
