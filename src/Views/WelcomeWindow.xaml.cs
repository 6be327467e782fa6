/*
 * Greets the user once the trial starts, with three choices: start closes the window, entering a
 * key opens the licence dialog over it, and buying opens the shop page in the default browser.
 */
using System.Diagnostics;
using ImportMediaPro.Licensing;

namespace ImportMediaPro.Views;

public partial class WelcomeWindow : System.Windows.Window
{
    private readonly LicenseManager _lm;

    public WelcomeWindow(LicenseManager lm)
    {
        InitializeComponent();
        _lm = lm;
        TrialLine.Text = "Your 14-day free trial has started — every feature is unlocked, no sign-up needed.";
    }

    private void Start_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    private void Key_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new LicenseWindow(_lm, null) { Owner = this };
        dlg.ShowDialog();
        // ShowDialog returns only after the licence dialog closes, so the state is read then; if
        // no licence was applied, the welcome stays open.
        if (_lm.State == LicenseState.Licensed) Close();
    }

    private void Buy_Click(object sender, System.Windows.RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://shop.example/buy") { UseShellExecute = true });
}
