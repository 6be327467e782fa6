using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ImportMediaPro.Services;
namespace ImportMediaPro.Views;

/// <summary>
/// One file row. VerifyOn is carried per row so the grid can switch its ticks
/// back to a dash for an import made with verification off — applied once as
/// the file is read, not re-decided on every render.
/// </summary>
public sealed record ReportRow(string Status, bool Verified, string Hash, long Size,
    string Source, string Destination, string Backup, string BackupVerified,
    bool SideFile, string Error, bool VerifyOn)
{
    public string FileName => Path.GetFileName(Source);
    /// <summary>✔ ✖ – for how the destination matched, not the word.</summary>
    public string VerifiedMark => !VerifyOn ? "–" : Verified ? "✔" : "✖";
    /// <summary>✔ ✖ – for the backup; blank where no backup was made.</summary>
    public string BackupMark => Backup.Length == 0 ? ""
        : BackupVerified switch { "yes" => "✔", "no" => "✖", _ => "–" };
    public string SizeText => SpaceCheck.Size(Size);
    /// <summary>Anything in this row that wants your attention.</summary>
    public bool IsProblem => Error.Length > 0 || BackupVerified == "no"
        || (VerifyOn && !Verified)
        || (Status is not ("Copied" or "Already present" or "Duplicate"));
}

public partial class ReportWindow : Window
{
    private List<ReportRow> _rows = new();
    private string _txt;

    public ReportWindow(string reportTxt)
    {
        InitializeComponent();
        _txt = reportTxt;

        // Every import's report sits in the same folder — offer them all, newest
        // first, since "what went wrong on Monday" is the one people come here for.
        string dir = Path.GetDirectoryName(reportTxt);
        var files = Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "Import *.txt")
                .Select(p => new ReportFile(p, ParseWhen(p)))
                .OrderByDescending(r => r.When).ThenByDescending(r => r.TxtPath)
                .ToList()
            : new List<ReportFile>();
        // A report outside the shared folder, or one not yet on disk, would otherwise have no
        // entry to select, and the picker would open empty.
        if (!files.Any(r => string.Equals(r.TxtPath, reportTxt, StringComparison.OrdinalIgnoreCase)))
            files.Insert(0, new ReportFile(reportTxt, ParseWhen(reportTxt)));

        ReportPicker.ItemsSource = files;
        // First cannot throw: the report passed in is always in the list, inserted above when the
        // folder scan missed it or the folder was absent.
        ReportPicker.SelectedItem = files.First(r =>
            string.Equals(r.TxtPath, reportTxt, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The newest report for a destination, or null when there is none.
    /// </summary>
    public static string? LatestReport(string destination)
    {
        string dir = Path.Combine(destination, ImportReport.FolderName);
        if (!Directory.Exists(dir)) return null;
        return Directory.EnumerateFiles(dir, "Import *.txt")
            .OrderByDescending(ParseWhen).ThenByDescending(p => p).FirstOrDefault();
    }

    /// <summary>"Import 2026-05-29 132255.txt" → 2026-05-29 13:22:55. Not a Created time,
    /// which a copy can shift; the name is what the report says it is.</summary>
    private static DateTime ParseWhen(string path)
    {
        // Assumes the name starts "Import ", which the "Import *.txt" pattern ensures for scanned
        // files; a shorter name passed straight in would throw here.
        string stamp = Path.GetFileNameWithoutExtension(path)["Import ".Length..];
        // An unparsable stamp gives DateTime.MinValue, which sorts such reports last and makes the
        // picker fall back to the bare file name.
        return DateTime.TryParseExact(stamp, "yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var when) ? when : DateTime.MinValue;
    }

    private void ReportPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ReportPicker.SelectedItem is ReportFile r)
            Load(r.TxtPath);
    }

    private void Load(string txt)
    {
        _txt = txt;

        string text;
        try { text = File.ReadAllText(txt); }
        catch (Exception ex)
        {
            Summary.Text = "Could not read the report: " + ex.Message;
            _rows = new(); ApplyFilter(); return;
        }

        // Only the part before the FILES section is the summary; "files > 0" also treats a match
        // at the very start as no match, so the whole text is shown.
        int files = text.IndexOf("\nFILES", StringComparison.Ordinal);
        Summary.Text = (files > 0 ? text[..files] : text).TrimEnd();
        // Absence of the marker means verification was on, so an older or hand-edited report
        // defaults to showing ticks.
        bool verifyOn = !text.Contains("Verification OFF", StringComparison.Ordinal);

        // The CSV next to it carries the full detail the text summary drops.
        string? dest = text.Split('\n')
            .FirstOrDefault(l => l.StartsWith("Destination ", StringComparison.Ordinal))?["Destination ".Length..].Trim();
        string csv = Path.ChangeExtension(txt, ".csv");
        CsvButton.IsEnabled = File.Exists(csv);
        // No CSV, or one another program holds locked, leaves an empty grid, not an error; the
        // summary still shows what the text holds.
        try { _rows = File.Exists(csv) ? ReadCsv(csv, verifyOn) : new List<ReportRow>(); }
        catch (IOException) { _rows = new List<ReportRow>(); }
        // Rows hold full paths, which would repeat the destination on every line —
        // hand the grid the part that differs. Rows from elsewhere stay as they are.
        // Matched up to a separator, so a sibling folder whose name merely starts the same stays whole.
        if (!string.IsNullOrEmpty(dest))
            _rows = _rows.Select(r => r.Destination.StartsWith(Path.EndsInDirectorySeparator(dest) ? dest : dest + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                ? r with { Destination = Path.GetRelativePath(dest, r.Destination) } : r).ToList();
        ApplyFilter();
    }

    private static List<ReportRow> ReadCsv(string path, bool verifyOn)
    {
        var rows = new List<ReportRow>();
        foreach (var f in ParseCsv(File.ReadAllText(path, Encoding.UTF8)).Skip(1)) // skip the header
        {
            // Short rows, including the blank line a trailing newline can leave, are skipped
            // rather than risking an index error.
            if (f.Count < 10) continue;
            // An unparsable size stays 0 instead of dropping the row.
            long.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out long size);
            rows.Add(new ReportRow(f[0], f[1] == "yes", f[2], size, f[4], f[5], f[6], f[7],
                f[8] == "yes", f[9], verifyOn));
        }
        return rows;
    }

    /// <summary>
    /// RFC 4180: quoted fields, doubled quotes, embedded commas/newlines. A hand
    /// split would mangle any filename with a comma.
    /// </summary>
    private static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // A doubled quote inside a quoted field is one literal quote; the index skips
                    // the second.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else cell.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n') { row.Add(cell.ToString().TrimEnd('\r')); cell.Clear(); rows.Add(row); row = new(); }
            else cell.Append(c);
        }
        // Flushes a last record that lacks a trailing newline; an empty text gives no rows.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // The XAML wires TextChanged and Checked, which can fire during InitializeComponent before
        // Grid is assigned.
        if (Grid == null) return; // fires while the window is still being built
        string q = Search.Text.Trim();
        var shown = _rows.Where(r =>
            (ProblemsOnly.IsChecked != true || r.IsProblem) &&
            (HideSideFiles.IsChecked != true || !r.SideFile) &&
            (q.Length == 0 || r.Source.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Destination.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Status.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();

        Grid.ItemsSource = shown;
        // The problem count covers every row, not just those shown, so it stays fixed while
        // filtering.
        int problems = _rows.Count(r => r.IsProblem);
        CountText.Text = $"{shown.Count} of {_rows.Count} files"
            + (problems > 0 ? $" · {problems} with problems" : " · no problems");
    }

    // ---- opening the report and its parts ----------------------------------

    private void OpenTxt_Click(object sender, RoutedEventArgs e) => Open(_txt);
    private void OpenCsv_Click(object sender, RoutedEventArgs e) =>
        Open(Path.ChangeExtension(_txt, ".csv"));
    private void OpenFolder_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _txt + "\"") { UseShellExecute = true });

    private void Open(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, "Could not open it: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>One import's entry in the report-picker — shown as a date.</summary>
    private sealed record ReportFile(string TxtPath, DateTime When)
    {
        public string Label => When == DateTime.MinValue
            ? Path.GetFileNameWithoutExtension(TxtPath)
            : $"Import of {When:yyyy-MM-dd  HH:mm:ss}";
    }
}
