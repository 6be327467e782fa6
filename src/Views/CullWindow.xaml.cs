/*
 * Shows one media item at a time for review, so the user can step through a shared list, rate each
 * item and mark it kept or rejected. Buttons and arrow keys move through the list, star buttons or
 * digit keys set the rating, and P and X set the check. The index is the only state: Go clamps it
 * and rebinds the window, and Rate and ShowStars then act on the item Go last selected. Ratings
 * and checks are written straight onto the item view models, so the caller's list holds them after
 * the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ImportMediaPro.ViewModels;

namespace ImportMediaPro.Views;

/// <summary>
/// Review: one item large, previous/next, a 0–5 star rating (written into the files at import)
/// and keep/reject, which is the item's check.
/// </summary>
public partial class CullWindow : Window
{
    /// <summary>
    /// Size requested from MainViewModel.LoadImage for the large preview; the item's thumbnail
    /// shows until that image arrives.
    /// </summary>
    private const int PreviewSize = 1600;
    private readonly IReadOnlyList<MediaItemViewModel> _items;
    private int _index;

    public CullWindow(IReadOnlyList<MediaItemViewModel> items, int index)
    {
        InitializeComponent();
        _items = items;
        // Exactly five buttons are added in order, so StarPanel child i stands for rating i + 1,
        // which ShowStars relies on.
        for (var stars = 1; stars <= 5; stars++)
        {
            // Copies the loop variable so that each click handler captures its own rating from 1
            // to 5 rather than the loop's final value.
            var n = stars;
            var star = new Button { Content = "★", FontSize = 24, Padding = new Thickness(4, 0, 4, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            // Clicking the current rating again clears it.
            star.Click += (_, _) => Rate(Current.Rating == n ? 0 : n);
            StarPanel.Children.Add(star);
        }
        Go(index);
    }

    private MediaItemViewModel Current => _items[_index];

    private async void Go(int index)
    {
        // Clamps instead of wrapping, so Previous on the first item or Next on the last stays put.
        // With an empty list the upper bound is -1, and Math.Clamp throws when min exceeds max.
        _index = Math.Clamp(index, 0, _items.Count - 1);
        var item = Current;
        DataContext = item;
        Position.Text = $"{_index + 1} of {_items.Count}";
        ShowStars();
        Preview.Source = item.Thumbnail;
        // The large preview is read off the UI thread; a quicker step to another item drops it.
        var large = await Task.Run(() => { try { return MainViewModel.LoadImage(item, PreviewSize); } catch { return null; } });
        // item == Current checks that no later Go has switched items while the load ran; a stale
        // image is dropped, and a failed load leaves the thumbnail showing.
        if (large != null && item == Current) Preview.Source = large;
    }

    private void Rate(int rating)
    {
        Current.Rating = rating;
        ShowStars();
    }

    private void ShowStars()
    {
        for (var i = 0; i < StarPanel.Children.Count; i++)
            ((Button)StarPanel.Children[i]).Foreground = i < Current.Rating ? Brushes.Goldenrod : Brushes.DimGray;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Left: Go(_index - 1); break;
            case Key.Right: Go(_index + 1); break;
            // The D0 to D5 key values are consecutive, so subtraction gives the digit (D3 − D0 =
            // 3); 0 clears the rating.
            case >= Key.D0 and <= Key.D5: Rate(e.Key - Key.D0); break;
            case >= Key.NumPad0 and <= Key.NumPad5: Rate(e.Key - Key.NumPad0); break;
            case Key.P: Current.IsChecked = true; break;
            case Key.X: Current.IsChecked = false; break;
            // Other keys return before Handled is set, so they keep their normal handling.
            default: return;
        }
        e.Handled = true;
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => Go(_index - 1);

    private void Next_Click(object sender, RoutedEventArgs e) => Go(_index + 1);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
