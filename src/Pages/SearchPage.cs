/*
 * A search page built on BrowsePage whose header is a text box with a search icon and placeholder
 * overlaid on it. Each edit restarts a 350 ms timer; when it fires, the trimmed text becomes the
 * query and Reload runs only if the query changed.
 */
using ElriLor.Windows.UI;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ElriLor.Windows.Pages;

public sealed class SearchPage : BrowsePage
{
    TextBox box;
    readonly System.Windows.Threading.DispatcherTimer debounce = new()
    {
        Interval = TimeSpan.FromMilliseconds(350)
    };
    public SearchPage() : base("Search", "")
    {
        // Debounced search: only re-query after the user pauses typing.
        debounce.Tick += (_, _) =>
        {
            debounce.Stop();
            var q = box.Text.Trim();
            // Comparing against the current query skips a reload when only whitespace changed,
            // e.g. "cat" to "cat ".
            if (q != query) { query = q; Reload(); }
        };
        // box stays null until Top builds it, hence the null-conditional.
        Loaded += (_, _) => box?.Focus();
    }
    public override string Key => "search";
    protected override UIElement Top()
    {
        box = new TextBox
        {
            Height = 56,
            FontSize = 18,
            Margin = new Thickness(0, 22, 0, 0),
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 760,
            Padding = new Thickness(18, 0, 18, 0)
        };
        // Stopping before starting restarts the interval, so the tick fires only after 350 ms
        // without edits.
        box.TextChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
        var grid = new Grid();
        grid.Children.Add(box);
        box.Padding = new Thickness(50, 0, 18, 0);          // leave room for the icon
        // The glyph and hint share the box's grid cell and ignore hit tests so clicks reach the
        // box.
        var glyph = new TextBlock
        {
            Text = "\uE721", FontFamily = Ui.Icons, FontSize = 17,
            Foreground = Ui.GetBrush("Muted"),
            Margin = new Thickness(20, 22, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false
        };
        var hint = new TextBlock
        {
            Text = "Search movies and TV series…",
            Foreground = Ui.GetBrush("Dim"), FontSize = 17,
            Margin = new Thickness(52, 22, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false
        };
        // Whitespace-only text hides the placeholder even though it trims to an empty query.
        box.TextChanged += (_, _) =>
            hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        grid.Children.Add(glyph);
        grid.Children.Add(hint);
        return grid;
    }
    protected override void OnReset()
    {
        // Clearing the text raises TextChanged, so a differing query is reset to empty after the
        // debounce.
        if (box != null) box.Text = "";
    }
}
