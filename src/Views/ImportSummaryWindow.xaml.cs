using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ImportMediaPro.Services;

namespace ImportMediaPro.Views
{
    public partial class ImportSummaryWindow : Window
    {
        // Where the report and folder buttons point, and the drives the eject button covers.
        private readonly string? _report, _folder;
        private readonly IReadOnlyList<string> _drivesToEject;

        // Releases this shoot's handles on the card before an eject or format.
        private readonly Func<Task>? _beforeEject;
        private Task? _released;    // the release runs once, whichever of Eject/Format gets there first

        // Cards that may be formatted from here, captured up front. Empty unless the import was safe.
        private readonly List<FormatTarget> _formatTargets;

        // The place each card was copied to, and its backup, handed to the format recheck.
        private readonly string? _destination, _backup;

        /// <summary>
        /// Shows the outcome of one import: a banner judged by CardSafety, the counts, the
        /// problems, and the report, folder, eject and format actions.
        /// </summary>
        public ImportSummaryWindow(ImportResult r, CardSafety safety, string? reportPath,
            IReadOnlyList<string> drivesToEject, Func<Task>? beforeEject,
            IReadOnlyList<string>? notes = null, string? destination = null, string? backup = null)
        {
            InitializeComponent();
            _report = reportPath;
            _folder = r.FirstDestinationFolder;
            _drivesToEject = drivesToEject;
            _beforeEject = beforeEject;
            _destination = destination;
            _backup = backup;

            Banner.Background = new SolidColorBrush(safety.Safe
                ? Color.FromRgb(46, 125, 50) : Color.FromRgb(199, 107, 0));
            BannerIcon.Text = safety.Safe ? "✔" : "⚠";
            Headline.Text = safety.Headline;
            Reasons.Text = string.Join("\n", safety.Reasons);
            Reasons.Visibility = safety.Reasons.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            var lines = new List<string>
            {
                $"Copied              {r.Copied}",
                $"Already there       {r.AlreadyPresent}",
            };
            if (r.CompanionsCopied > 0)
                lines.Add($"Sony XML / proxies  {r.CompanionsCopied}");
            // A "Duplicate" record came from a second card holding the same file. It is counted
            // apart from the copies, so "2 of 3" means one duplicate differed or went unchecked.
            var dupes = r.Records.Count(x => x.Status == "Duplicate");
            if (dupes > 0)
                lines.Add($"Second card, same   {r.Records.Count(x => x.Status == "Duplicate" && x.Verified)} of {dupes} verified identical");
            lines.Add(r.VerifyEnabled ? $"Verified (xxHash64) {r.VerifiedCount} of {r.Records.Count}" : "Verified            off");
            // A declined deletion takes priority over the deletion count. The deleted line also
            // shows when every deletion failed, so "0" sits next to the errors listed below.
            if (r.DeleteDeclined)
                lines.Add("Originals           kept (deletion not confirmed)");
            else if (r.Deleted > 0 || r.DeleteErrors.Count > 0)
                lines.Add($"Originals deleted   {r.Deleted}");
            // The custom format needs its colon escaped. 75 seconds shows as "1:15". Past an hour
            // the hours lead, as in "1:02:05".
            var took = r.Finished - r.Started;
            lines.Add($"Time                {took.ToString(took.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss")}");
            Stats.Text = string.Join("\n", lines);

            // Problems and post-copy failures together — both explain why a card might not be clear.
            var issues = r.Problems.Select(p => Path.GetFileName(p.Source) + ": " + p.Error)
                .Concat(r.DeleteErrors.Select(d => "Not deleted — " + d)).ToList();
            ProblemList.ItemsSource = issues;
            ProblemsTitle.Visibility = ProblemList.Visibility = issues.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            ReportButton.IsEnabled = reportPath != null;
            FolderButton.IsEnabled = _folder != null && Directory.Exists(_folder);

            EjectButton.Visibility = drivesToEject.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // A single card keeps the XAML label.
            if (drivesToEject.Count > 1) EjectButton.Content = $"Eject {drivesToEject.Count} Cards";

            // Cards are only offered for formatting when the import was judged safe.
            _formatTargets = safety.Safe
                ? drivesToEject.Select(FormatService.Capture).OfType<FormatTarget>().ToList()
                : new List<FormatTarget>();
            // With no drive that FormatService.Capture accepts, the Format button stays hidden
            // even when the import was safe.
            FormatButton.Visibility = _formatTargets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_formatTargets.Count > 1) FormatButton.Content = $"Format {_formatTargets.Count} Cards…";

            // Extra notes from the import go in the status line.
            if (notes != null && notes.Count > 0)
            {
                // DrText is looked up through the window's resources. It must exist in the app
                // resources or FindResource throws.
                EjectStatus.Foreground = (Brush)FindResource("DrText");
                EjectStatus.Text = string.Join("\n", notes);
            }
        }

        private void Report_Click(object sender, RoutedEventArgs e)
        {
            if (_report != null) new ReportWindow(_report) { Owner = this }.Show();
        }

        private void Folder_Click(object sender, RoutedEventArgs e)
        {
            if (_folder != null)
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _folder + "\"") { UseShellExecute = true });
        }

        // Frees every handle on the card exactly once — from Eject or from Format, whichever the
        // user presses first.
        private async Task ReleaseCardOnce()
        {
            // The task is kept before the await. A second click during the release waits for the
            // same release and does not start another.
            if (_beforeEject == null) return;
            await (_released ??= _beforeEject());
        }

        /// <summary>
        /// async void keeps exceptions inside the handler, so everything after the confirmation
        /// runs inside try/catch/finally to keep the buttons usable.
        /// </summary>
        private async void Format_Click(object sender, RoutedEventArgs e)
        {
            // One recheck covering every card — if any fails it, nothing is erased.
            var problems = _formatTargets.Select(t => (t, why: FormatService.Problem(t, _destination, _backup)))
                                         .Where(x => x.why != null).ToList();
            // The recheck runs again at click time, not at capture time, because the card or the
            // copies may have changed while the window was open.
            if (problems.Count > 0)
            {
                MessageBox.Show(this,
                    string.Join("\n\n", problems.Select(x => x.t.Root.TrimEnd('\\') + ": " + x.why)) + "\n\nNothing was formatted.",
                    "Format card", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string list = string.Join("\n", _formatTargets.Select(t => "   " + t.Display));
            bool many = _formatTargets.Count > 1;
            if (MessageBox.Show(this,
                    $"Erase {(many ? "these cards" : "this card")}?\n\n{list}\n\n" +
                    $"Everything on {(many ? "them" : "it")} will be deleted. Every photo and video has a verified copy, " +
                    "but this can't be undone.\n\nTip: formatting in the camera is best — it sets the card up exactly the way that camera expects. " +
                    "Windows will ask for administrator permission.\n\nFormat now?",
                    "Format card", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            FormatButton.IsEnabled = EjectButton.IsEnabled = false;
            EjectStatus.Foreground = (Brush)FindResource("DrText");
            EjectStatus.Text = "Formatting…";

            // After a release the card cannot be used by this shoot again. The release happens
            // only after the user confirms, so saying No leaves the handles alone.
            bool allOk = true;
            try
            {
                // Release the cards' handles first.
                await ReleaseCardOnce();
                var lines = new List<string>();
                foreach (var target in _formatTargets)
                {
                    var (ok, detail) = await FormatService.FormatAsync(target);
                    // The loop keeps going after a failed card so that every card reports its own
                    // line. allOk records whether any card failed.
                    allOk &= ok;
                    lines.Add(ok
                        ? target.Root.TrimEnd('\\') + " formatted — ready for the next shoot." + (detail == null ? "" : " (" + detail + ")")
                        : target.Root.TrimEnd('\\') + ": " + detail);
                }
                EjectStatus.Foreground = (Brush)FindResource(allOk ? "DrGreen" : "DrRed");
                EjectStatus.Text = string.Join("\n", lines);
            }
            catch (Exception ex)
            {
                allOk = false;
                EjectStatus.Foreground = (Brush)FindResource("DrRed");
                EjectStatus.Text = "Could not format: " + ex.Message;
            }
            finally
            {
                FormatButton.IsEnabled = !allOk;   // a card that failed is still worth another go
                // After a full success the button is hidden for good. Any failure, including an
                // exception, leaves it enabled for a retry.
                if (allOk) FormatButton.Visibility = Visibility.Collapsed;
                EjectButton.IsEnabled = _drivesToEject.Count > 0;
            }
        }

        private async void Eject_Click(object sender, RoutedEventArgs e)
        {
            // Eject is disabled and left that way after success. It is re-enabled only on failure.
            if (_drivesToEject.Count == 0) return;
            // Format waits too: a card mid-eject is not formatted.
            bool formatWas = FormatButton.IsEnabled;
            EjectButton.IsEnabled = FormatButton.IsEnabled = false;

            try
            {
                // Release this shoot's handles on the card first.
                await ReleaseCardOnce();

                // Drives are ejected one at a time off the UI thread. The first exception stops
                // the rest, and the ones already ejected are not listed.
                foreach (var d in _drivesToEject) await Task.Run(() => DeviceService.Eject(d));

                EjectStatus.Foreground = (Brush)FindResource("DrGreen");
                EjectStatus.Text = string.Join(", ", _drivesToEject.Select(d => d.TrimEnd('\\')))
                    + " ejected — you can remove the card" + (_drivesToEject.Count > 1 ? "s." : ".");
            }
            catch (Exception ex)
            {
                EjectStatus.Foreground = (Brush)FindResource("DrRed");
                EjectStatus.Text = "Could not eject: " + ex.Message;
                EjectButton.IsEnabled = true;
                FormatButton.IsEnabled = formatWas;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
