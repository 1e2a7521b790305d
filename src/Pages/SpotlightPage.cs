/*
 * Shows catalog titles from the "spotlight" endpoint one at a time as a full-screen backdrop, with
 * a badge, title, metadata, description and a row of action buttons over it. The constructor
 * stacks the art, two scrims, the copy block, a side stepper and a hint in one grid, and sends
 * wheel and key input to Move. LoadAsync fetches the first page through LoadMore and then calls
 * Show for entry 0. Move steps the shared index, with a 450 ms throttle, and asks for the next
 * page when it nears the end of the list. Show rebuilds the copy block for each title, and Paint
 * refreshes the save and like buttons from the current item.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ElriLor.Windows.Models;
using ElriLor.Windows.Services;
using ElriLor.Windows.UI;
using static ElriLor.Windows.UI.Ui;

namespace ElriLor.Windows.Pages;

/// <summary>A cinematic billboard of artwork-rich titles - one large backdrop at a
/// time, stepped with the scroll wheel, arrow keys or the side buttons.</summary>
public sealed class SpotlightPage : PageBase
{
    /// <summary>
    /// Grows page by page in the order the pages arrive; index points into it.
    /// </summary>
    private readonly List<CatalogItem> items = new();
    private readonly Border art;
    private readonly StackPanel copy;
    private readonly TextBlock counter;
    private readonly Border progressFill;
    private readonly Border hint;
    private readonly Button save, like;
    /// <summary>
    /// Built once and added back to the copy block on every Show after it is cleared, so the same
    /// button instances and handlers are reused.
    /// </summary>
    private readonly StackPanel buttons;
    /// <summary>
    /// page is the number of the next page to request and starts at 0.
    /// </summary>
    private int index, page;
    /// <summary>
    /// hasMore starts true so the first LoadMore runs; loadingMore stops a second fetch from
    /// starting while one is still in flight.
    /// </summary>
    private bool hasMore = true, loadingMore;
    /// <summary>
    /// MinValue means the first Move is never throttled.
    /// </summary>
    private DateTime lastMove = DateTime.MinValue;

    public SpotlightPage()
    {
        // The page must be focusable to take focus on Loaded and receive PreviewKeyDown.
        Focusable = true;
        art = new Border { RenderTransformOrigin = new Point(0.5, 0.5) };
        copy = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(64, 0, 200, 64), MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
        counter = Text("", 13, "Soft", FontWeights.Bold);
        progressFill = new Border { Background = GetBrush("Gold"), CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Top, Height = 0 };

        var root = new Grid { ClipToBounds = true, Background = GetBrush("Bg") };
        root.Children.Add(art);
        root.Children.Add(new Border { Background = SideScrim(), IsHitTestVisible = false });
        root.Children.Add(new Border { Background = Scrim(0.2), IsHitTestVisible = false });
        root.Children.Add(copy);

        // Awaits the toggle before calling Paint, so the label and glyph show the item's new
        // state.
        save = Ghost("My List", async () => { if (Cur is { } s) { await Nav.ToggleSave(s); Paint(); } }, "\uE710");
        like = Ghost("Like", async () => { if (Cur is { } s) { await Nav.ToggleLike(s); Paint(); } }, "\uE8E1");
        buttons = Row(12, Primary("Play", () => { if (Cur is { } s) Nav.Play(s.Id); return Task.CompletedTask; }, "\uE768"),
                          Ghost("More info", () => { if (Cur is { } s) Nav.OpenTitle(s); return Task.CompletedTask; }, "\uE946"),
                          save, like);
        buttons.Margin = new Thickness(0, 26, 0, 0);
        buttons.HorizontalAlignment = HorizontalAlignment.Left;

        // The side stepper buttons with a live progress marker between them.
        var side = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 40, 0) };
        var up = Ghost("", () => { Move(-1); return Task.CompletedTask; }, "\uE70E");
        var down = Ghost("", () => { Move(1); return Task.CompletedTask; }, "\uE70D");
        foreach (var b in new[] { up, down }) { b.Width = 52; b.Height = 52; b.Padding = new Thickness(0); b.Margin = new Thickness(0, 6, 0, 6); }
        side.Children.Add(up);
        var track = new Grid { Width = 4, Height = 120, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 8) };
        track.Children.Add(new Border { Background = GetBrush("Line2"), CornerRadius = new CornerRadius(2) });
        // The fill is top-aligned in the 120 px track, and Show animates its height to 120 times
        // the fraction of titles reached.
        track.Children.Add(progressFill);
        side.Children.Add(track);
        counter.HorizontalAlignment = HorizontalAlignment.Center;
        counter.Margin = new Thickness(0, 0, 0, 8);
        side.Children.Add(counter);
        side.Children.Add(down);
        root.Children.Add(side);

        hint = new Border { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 40, 40),
            Background = new SolidColorBrush(Color.FromArgb(225, 16, 17, 21)), BorderBrush = GetBrush("Line2"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 10, 16, 10), Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            Child = Row(10, Icon("\uE962", 16, "Gold"), Text("Scroll the mouse wheel or press ↑ ↓ to browse  ·  Enter to play", 13, "Soft")) };
        root.Children.Add(hint);
        Body = root;

        // Preview events catch the wheel before child controls can. Handled stops further routing,
        // and a negative Delta (wheel toward the user) steps forward.
        PreviewMouseWheel += (_, e) => { Move(e.Delta < 0 ? 1 : -1); e.Handled = true; };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key is System.Windows.Input.Key.Down or System.Windows.Input.Key.Right or System.Windows.Input.Key.PageDown or System.Windows.Input.Key.Space) { Move(1); e.Handled = true; }
            else if (e.Key is System.Windows.Input.Key.Up or System.Windows.Input.Key.Left or System.Windows.Input.Key.PageUp) { Move(-1); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Enter && Cur is { } s) { Nav.Play(s.Id); e.Handled = true; }
        };
        // Taking focus on load lets the arrow keys work without a click first.
        Loaded += (_, _) => Focus();
    }

    /// <summary>
    /// Null while the list is empty, since index 0 is then not below Count.
    /// </summary>
    private CatalogItem? Cur => index < items.Count ? items[index] : null;

    protected override async Task LoadAsync()
    {
        Busy(true);
        await LoadMore();
        Busy(false);
        // The retry runs LoadAsync again from page 0, so an empty first page doesn't leave
        // hasMore false for good.
        if (items.Count == 0)
        {
            page = 0; hasMore = true;
            ShowError("Nothing in the spotlight yet", "Titles with artwork appear here once they are published.", LoadAsync, "Refresh");
            return;
        }
        // The first title appears in place, without the slide and fade.
        Show(0, animate: false);
        ShowHintOnce();
    }

    private async void ShowHintOnce()
    {
        // The marker file is written before the hint is shown, so the hint appears at most once.
        // Any file error skips the hint entirely.
        var marker = Path.Combine(AppConfig.DataDir, "spotlight_hint_seen");
        try { if (File.Exists(marker)) return; File.WriteAllText(marker, "1"); }
        catch { return; }
        hint.Visibility = Visibility.Visible;
        Ui.FadeIn(hint, 400);
        await Task.Delay(6000);
        // Only the opacity is faded out, and Visibility stays Visible. The hint cannot block
        // clicks because it is not hit-testable.
        hint.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(500)));
    }

    private async Task LoadMore()
    {
        if (!hasMore || loadingMore) return;
        loadingMore = true;
        try
        {
            var res = await Api.Shared.GetAsync("spotlight", new Dictionary<string, string> { ["page"] = page.ToString() });
            var got = CatalogItem.List(res, "items");
            items.AddRange(got);
            // page advances only when the request succeeds. If GetAsync throws, finally still
            // clears loadingMore and the same page is asked for next time.
            page++;
            // A page shorter than 20 ends the list. A full page of exactly 20 leads to one more
            // request, which may come back empty.
            hasMore = got.Count >= 20;
        }
        finally { loadingMore = false; }
    }

    private void Move(int dir)
    {
        // Input arriving within 450 ms of the last step is dropped, not queued. This roughly
        // matches the 420 ms copy animation.
        if ((DateTime.Now - lastMove).TotalMilliseconds < 450 || items.Count == 0) return;
        var next = index + dir;
        if (next < 0 || next >= items.Count) return;                       // edges stop
        lastMove = DateTime.Now;
        Show(next, animate: true, dir);
        // With 20 items loaded, reaching index 17 or beyond starts a fetch. The counter only
        // reflects the new items on the next Show.
        if (next >= items.Count - 3) _ = LoadMore();
    }

    /// <summary>Paint one spotlight entry into the copy block and backdrop.</summary>
    private void Show(int i, bool animate, int dir = 1)
    {
        index = i;
        var s = items[i];
        Images.Paint(art, s.Art, decodeWidth: 1600, s.PosterArt, s.Name);
        // Ken-Burns: a slow, barely-there zoom that restarts with every title.
        var tf = new ScaleTransform(1, 1);
        // A fresh transform each time drops the previous zoom, so the new title starts again at
        // scale 1.
        art.RenderTransform = tf;
        var zoom = new DoubleAnimation(1, 1.07, TimeSpan.FromSeconds(10)) { EasingFunction = new SineEase() };
        tf.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
        tf.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);

        copy.Children.Clear();
        copy.Children.Add(Badge(s.IsSeries ? "SERIES" : "MOVIE", GetBrush("Gold"), GetBrush("GoldInk")));
        // Names longer than 28 characters use 64 px, so they are more likely to fit in two lines.
        var size = s.Name.Length > 28 ? 64 : 80;
        var title = Display(s.Name, size);                       // trimmed to two lines
        title.Margin = new Thickness(0, 14, 0, 10);
        // Two lines at 0.95 of the font size plus 6 px of slack: 158 px for 80, and 127.6 px for
        // 64.
        title.MaxHeight = size * 0.95 * 2 + 6;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.HorizontalAlignment = HorizontalAlignment.Left;
        copy.Children.Add(title);
        copy.Children.Add(Text(s.Meta, 16, "Soft"));
        var blurb = Text(s.Description, 17, "Soft", null, true);
        blurb.Margin = new Thickness(0, 14, 0, 0);
        blurb.MaxHeight = 96;                                    // three lines, then an ellipsis
        blurb.TextTrimming = TextTrimming.CharacterEllipsis;
        blurb.HorizontalAlignment = HorizontalAlignment.Left;
        copy.Children.Add(blurb);
        copy.Children.Add(buttons);
        Paint();

        // Shows "+" while more pages may exist, for example "3 / 20+".
        var total = hasMore ? items.Count + "+" : items.Count.ToString();
        counter.Text = $"{i + 1} / {total}";
        // For example, index 4 of 20 gives 5/20 = 0.25, so the fill is 30 px; a single item fills
        // the whole track.
        var frac = items.Count <= 1 ? 1.0 : (i + 1.0) / items.Count;
        progressFill.BeginAnimation(HeightProperty, new DoubleAnimation(120 * frac, TimeSpan.FromMilliseconds(300)));

        if (animate)
        {
            Ui.FadeIn(art, 500);
            // The copy slides toward its rest position while it fades in - a touch
            // of motion that makes the stepping feel deliberate, not abrupt.
            copy.RenderTransform = new TranslateTransform(0, 40 * dir);
            copy.RenderTransform.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            Ui.FadeIn(copy, 420);
        }
    }

    private void Paint()
    {
        // Does nothing when there is no current item, so the buttons keep whatever they last
        // showed.
        if (Cur is not { } s) return;
        Label(save, s.Saved ? "In My List" : "My List");
        Glyph(save, s.Saved ? "\uE73E" : "\uE710");
        Label(like, s.Liked ? "Liked" : "Like");
        like.Foreground = s.Liked ? GetBrush("Gold") : GetBrush("Text");
    }
}
