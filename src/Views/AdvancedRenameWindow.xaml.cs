/*
 * Dialog for editing the advanced rename pattern. A row of buttons inserts tokens at the caret.
 * Each pattern edit rebuilds a preview by running Naming.BuildPlan on a copy of the current
 * settings forced to the advanced pattern. The view model changes only when OK succeeds, so
 * closing any other way leaves it untouched.
 */
using System.Windows;
using System.Windows.Controls;
using ImportMediaPro.Services;
using ImportMediaPro.ViewModels;

namespace ImportMediaPro.Views;

public partial class AdvancedRenameWindow : Window
{
    private static readonly (string Label, string Token)[] Tokens =
    [
        ("Original name", "{Original}"),
        ("Sequence (4)", "{Seq:4}"),
        ("Shot date yyyymmdd", "{Shot:yyyyMMdd}"),
        ("Shot time hhmmss", "{Shot:HHmmss}"),
        ("Today yyyymmdd", "{Today:yyyyMMdd}"),
        ("Subfolder name", "{Folder}"),
        ("Camera model", "{Camera}"),
        ("Extension (no dot)", "{Ext}"),
    ];

    private readonly MainViewModel _vm;

    public AdvancedRenameWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        foreach (var (label, token) in Tokens)
        {
            var button = new Button
            {
                Content = label,
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(6, 1, 6, 1),
                Tag = token,
            };
            button.Click += (_, _) =>
            {
                var i = PatternBox.CaretIndex;
                // Inserts at the caret, then moves the caret past the token; with the caret at 3,
                // "{Ext}" leaves it at 8.
                PatternBox.Text = PatternBox.Text.Insert(i, token);
                PatternBox.CaretIndex = i + token.Length;
                PatternBox.Focus();
            };
            TokenPanel.Children.Add(button);
        }
        PatternBox.Text = vm.AdvancedPattern;
        StartBox.Text = vm.RenameStart.ToString();
        Loaded += (_, _) => PatternBox.Focus();
    }

    private void Pattern_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text changes can fire while InitializeComponent is still building the tree, before
        // PreviewList exists.
        if (PreviewList is null) return;
        var s = _vm.ToSettings();
        s.RenameKey = "advanced";
        // Special mode is forced off so the preview shows the effect of the pattern alone.
        s.SpecialMode = "None";
        s.AdvancedPattern = PatternBox.Text;
        // An unparsable start falls back to 1, and only for the preview.
        s.RenameStart = int.TryParse(StartBox.Text, out var start) ? start : 1;
        // At most 200 checked items are planned and 12 rows are shown, which keeps each keystroke
        // cheap.
        var checkedItems = _vm.Items.Where(i => i.IsChecked).Take(200).ToList();
        PreviewList.Items.Clear();
        if (checkedItems.Count == 0)
        {
            PreviewList.Items.Add("(no files selected — insert a card or choose a folder to preview)");
            return;
        }
        foreach (var row in Naming.BuildPlan(checkedItems, s, DateTime.Today).Take(12))
            PreviewList.Items.Add($"{row.Item.FileName,-16} →  {Path.Combine(row.RelativeFolder, row.FileName)}");
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Non-integers and negative values are rejected; zero is accepted.
        if (!int.TryParse(StartBox.Text, out var start) || start < 0)
        {
            MessageBox.Show(this, "The sequence start must be a whole number.", Title);
            return;
        }
        _vm.AdvancedPattern = PatternBox.Text;
        _vm.RenameStart = start;
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
