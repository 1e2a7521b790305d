/*
 * Shows a paged poster grid for one catalog type, with genre and year pickers and sort chips.
 * Derived pages can add a search query and extra content through query, Top and OnReset. LoadAsync
 * fetches the filter lists, then each filter change goes through Reload, which restarts at page 1.
 * Scrolling near the bottom asks LoadPage for the next page. A generation counter shared by every
 * LoadPage call lets only the newest request update the grid, count, empty panel and loading
 * flags.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ElriLor.Windows.Models;
using ElriLor.Windows.Services;
using static ElriLor.Windows.Services.Api;
using ElriLor.Windows.UI;

namespace ElriLor.Windows.Pages;

/// <summary>Infinite-scroll catalog with filters.</summary>
public class BrowsePage : PageBase
{
    private readonly string heading, type;
    private readonly WrapPanel grid;
    private readonly TextBlock count;
    private readonly StackPanel empty;
    /// <summary>
    /// These are null when the server sent no count map, so the pickers get null rather than a
    /// count; a choice absent from a map counts as 0.
    /// </summary>
    private Dictionary<string, int>? genreCounts, yearCounts;
    private readonly StackPanel sorts;
    private readonly PickerButton genrePick;
    private readonly PickerButton yearPick;
    private readonly ScrollViewer scroll;
    private readonly Ring more = new(40) { Visibility = Visibility.Collapsed, Margin = new(0, 10, 0, 30) };
    private List<string> genres = new(), years = new();
    private string genre = "", year = "", sort = "latest";
    protected string query = "";
    /// <summary>
    /// page is the last page appended, and gen is bumped on every LoadPage call to mark the newest
    /// request.
    /// </summary>
    private int page = 1, gen;
    /// <summary>
    /// hasMore comes from the latest response. loading stops the scroll handler from starting
    /// another page while one is in flight.
    /// </summary>
    private bool hasMore, loading;

    public override string Key => "browse:" + type;

    public BrowsePage(string heading, string type)
    {
        this.heading = heading; this.type = type;
        grid = new WrapPanel();
        count = Ui.Text("", 20, "Soft", FontWeights.SemiBold);
        empty = new StackPanel { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 40, 0, 40), MaxWidth = 520 };
        sorts = new StackPanel { Orientation = Orientation.Horizontal };

        // Choices are read through a lambda, so lists fetched later by LoadAsync are seen. Picking
        // a value reloads from page 1 without awaiting the task.
        genrePick = new PickerButton("Genre", "All genres", 2, () => genres, v => { genre = v; Reload(); });
        yearPick = new PickerButton("Year", "Any year", 4, () => years, v => { year = v; Reload(); });
        genrePick.Count = v => genreCounts == null ? null : genreCounts.TryGetValue(v, out var n) ? n : 0;
        yearPick.Count = v => yearCounts == null ? null : yearCounts.TryGetValue(v, out var n) ? n : 0;

        var head = new StackPanel { Margin = new(44, 36, 44, 20) };
        head.Children.Add(Ui.Eyebrow("The collection", "Gold"));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Ui.Display(heading, 54));
        count.VerticalAlignment = VerticalAlignment.Bottom;
        count.Margin = new(18, 0, 0, 10);
        row.Children.Add(count);
        head.Children.Add(row);

        var filters = new WrapPanel { Margin = new(0, 22, 0, 14) };
        genrePick.Margin = new(0, 0, 10, 10); yearPick.Margin = new(0, 0, 18, 10);
        filters.Children.Add(genrePick);
        filters.Children.Add(yearPick);
        foreach (var (k, l) in new[] { ("latest", "Recently added"), ("rating", "Top rated"), ("year", "Newest release"), ("az", "A–Z") })
        {
            // The clicked chip's highlight is repainted before reloading.
            var c = Ui.Chip(l, () => { sort = k; PaintSorts(); return Reload(); });
            c.Tag = k; c.Margin = new(0, 0, 8, 10);
            sorts.Children.Add(c);
        }
        filters.Children.Add(sorts);
        PaintSorts();

        head.Children.Add(Top());
        head.Children.Add(filters);
        head.Children.Add(empty);

        grid.Margin = new(0, 12, 0, 0);
        head.Children.Add(grid);
        head.Children.Add(more);
        scroll = new ScrollViewer { Content = head, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.ScrollChanged += (_, _) =>
        {
            // Fires within 700 units of the bottom; the loading check keeps repeated scroll events
            // from starting duplicate requests.
            if (hasMore && !loading && scroll.VerticalOffset > scroll.ScrollableHeight - 700)
                _ = LoadPage(page + 1);
        };
        Body = scroll;
    }

    /// <summary>
    /// Derived pages can place content between the heading and the filters; the base adds an empty
    /// Border.
    /// </summary>
    protected virtual UIElement Top() => new Border();

    private void PaintSorts()
    {
        foreach (var child in sorts.Children)
        {
            if (child is not Button b) continue;
            // Each chip carries its sort key in Tag, so only the chip matching the current sort
            // gets the Primary style.
            var on = (string?)b.Tag == sort;
            b.Style = Ui.GetStyle(on ? "Primary" : "Chip");
            b.Height = 44;
        }
    }

    protected override async Task LoadAsync()
    {
        // Filters load only while the genre list is empty. A failed fetch is swallowed, leaves the
        // pickers empty and is retried on the next LoadAsync, while the catalog still loads.
        if (genres.Count == 0)
        {
            try
            {
                var f = await Shared.GetAsync("filters", new() { ["type"] = type.Length > 0 ? type : "all" });
                genres = Json.Arr(f, "genres").Select(x => x.ToString()).Where(s => s.Length > 0).ToList();
                years = Json.Arr(f, "years").Select(x => x.ToString()).Where(s => s.Length > 0).ToList();
                genreCounts = Counts(f, "genre_counts"); yearCounts = Counts(f, "year_counts");
            }
            catch (ApiException) { }
        }
        await Reload();
    }

    /// <summary>The picker rows can show how many titles each choice would leave.</summary>
    private static Dictionary<string, int>? Counts(JsonElement f, string key)
    {
        var o = Json.Obj(f, key);
        if (o is not { ValueKind: JsonValueKind.Object }) return null;
        var d = new Dictionary<string, int>();
        // Numbers are read directly and other values are parsed as text, falling back to 0. For
        // example {"Drama": 12, "Noir": "7", "X": null} gives Drama 12, Noir 7 and X 0.
        foreach (var p in o.Value.EnumerateObject())
            d[p.Name] = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetInt32()
                      : int.TryParse(p.Value.ToString(), out var n) ? n : 0;
        return d;
    }

    protected Task Reload()
    {
        page = 1;
        // The old cards are removed and the view is scrolled up before LoadPage shows skeletons.
        grid.Children.Clear();
        scroll.ScrollToTop();
        return LoadPage(1);
    }

    private void ShowSkeletons()
    {
        grid.Children.Clear();
        // Fourteen poster-sized placeholders with the real cards' margins hold the layout while
        // page 1 loads.
        for (int i = 0; i < 14; i++)
        {
            var sk = Ui.SkeletonCard(Cards.PosterW, Cards.PosterH);
            sk.Margin = new(0, 0, 18, 26);
            grid.Children.Add(sk);
        }
    }

    private void ShowEmpty(bool on)
    {
        empty.Children.Clear();
        empty.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on) return;
        empty.Children.Add(new TextBlock { Text = "\uE721", FontFamily = Ui.Icons, FontSize = 34, Foreground = Ui.GetBrush("Gold") });
        var h = Ui.Display(query.Length > 0 ? $"No results for “{query}”" : "No titles match these filters", 30);
        h.Margin = new(0, 12, 0, 6);
        empty.Children.Add(h);
        empty.Children.Add(Ui.Text(query.Length > 0 ? "Try a shorter search, or change the genre or year above." : "Pick another genre or year above, or reset the filters.", 15, "Muted", null, true));
        var reset = Ui.Primary("Reset filters", ResetFilters, "\uE72C");
        reset.HorizontalAlignment = HorizontalAlignment.Left;
        reset.Margin = new(0, 20, 0, 0);
        empty.Children.Add(reset);
    }

    private async Task LoadPage(int p)
    {
        int my = ++gen;  // any reset bumps this, so a slow page can't land on top of a newer search
        loading = true;
        // Page 1 swaps the grid for skeletons; later pages keep the existing cards and show the
        // ring below them.
        if (p == 1) { ShowEmpty(false); ShowSkeletons(); }
        else more.Visibility = Visibility.Visible;
        try
        {
            var res = await Shared.GetAsync("catalog", new()
            {
                ["page"] = p.ToString(), ["q"] = query, ["type"] = type,
                ["genre"] = genre, ["year"] = year, ["sort"] = sort
            });
            if (my != gen) return;     // a newer search already replaced this one
            HideError();
            // This removes the skeletons; later pages append after the existing cards.
            if (p == 1) grid.Children.Clear();
            page = p;
            hasMore = Json.Bool(res, "has_more");
            foreach (var item in CatalogItem.List(res, "items"))
            {
                var card = Cards.Card(item, CardKind.Poster);
                card.Margin = new(0, 0, 18, 26);
                grid.Children.Add(card);
            }
            var total = Json.Int(res, "total");
            // A total of 1 gives "1 title", 2500 gives "2,500 titles" under an English culture,
            // and 0 clears the label.
            count.Text = total == 1 ? "1 title" : total != 0 ? $"{total:N0} titles" : "";
            if (total == 0 && p == 1) ShowEmpty(true);
        }
        catch (ApiException) when (p == 1 && my == gen) { grid.Children.Clear(); throw; }
        finally
        {
            // Only the newest request resets these, so a stale one finishing late cannot clear
            // loading while a newer request is running.
            if (my == gen) { loading = false; Busy(false); more.Visibility = Visibility.Collapsed; }
        }
    }

    private Task ResetFilters()
    {
        // Query is cleared too, so a search page returns to the unfiltered list. Picker labels and
        // the chip highlight are updated before OnReset and the reload.
        genre = ""; year = ""; sort = "latest"; query = "";
        genrePick.Set(""); yearPick.Set(""); PaintSorts();
        OnReset();
        return Reload();
    }

    /// <summary>Derived pages clean their own search state here.</summary>
    protected virtual void OnReset() { }
}
