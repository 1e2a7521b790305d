/*
 * Builds the home screen: a rotating hero banner above a scrollable stack of catalog rows, filled
 * from the "home" API response every time the page is shown. LoadAsync fetches the data, replaces
 * the hero list and its dots, starts an eight-second rotation timer, then adds a film-of-the-day
 * panel and one row per non-empty list. ShowHero is the single place that writes hero text, save
 * state, artwork, zoom and dot highlighting, and the timer, dot clicks and LoadAsync all go
 * through it. Hidden stops the timer so rotation pauses while the page is off-screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ElriLor.Windows.Models;
using ElriLor.Windows.Services;
using ElriLor.Windows.UI;

namespace ElriLor.Windows.Pages;

public sealed class HomePage : PageBase
{
    private readonly StackPanel stack = new(), rows = new() { Margin = new(44, 10, 44, 40) };
    private readonly Border heroArt = new();
    private readonly TextBlock heroEyebrow = Ui.Eyebrow("Featured tonight"), heroTitle = Ui.Display("", 76),
        heroMeta = Ui.Text("", 15, "Soft"), heroDesc = Ui.Text("", 16, "Soft", italic: true);
    private readonly StackPanel heroDots = new() { Orientation = Orientation.Horizontal, Margin = new(0, 26, 0, 0) };
    private readonly Button heroSave;
    private readonly StackPanel heroCopy;
    /// <summary>
    /// Drives hero rotation. LoadAsync starts it, Hidden stops it, and a dot click restarts it.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Replaced on every load. heroIndex is the position in this list of the hero currently shown.
    /// </summary>
    private List<CatalogItem> heroes = new();
    private int heroIndex;

    protected override bool ReloadOnShow => true;

    public HomePage()
    {
        heroDesc.MaxWidth = 640; heroDesc.MaxHeight = 78; heroDesc.TextTrimming = TextTrimming.WordEllipsis;
        heroDesc.Margin = new(0, 14, 0, 0);
        heroTitle.MaxWidth = 860; heroTitle.Margin = new(0, 2, 0, 10);
        foreach (FrameworkElement el in new FrameworkElement[] { heroEyebrow, heroTitle, heroMeta, heroDesc, heroDots })
        {
            el.HorizontalAlignment = HorizontalAlignment.Left;
        }
        // The click handler reads Current when it runs, so it acts on whichever hero is visible at
        // that moment, then repaints the button from the item's updated Saved flag.
        heroSave = Ui.Ghost("My List", async () =>
        {
            var t = Current;
            if (t is not null) { await Nav.ToggleSave(t); PaintSave(t); }
        }, "\uE710");

        var actions = Ui.Row(12,
            Ui.Primary("Play", async () => { if (Current is { } t) Nav.Play(t.Id); await Task.CompletedTask; }, "\uE768"),
            heroSave,
            Ui.Ghost("More info", async () => { if (Current is { } t) Nav.OpenTitle(t); await Task.CompletedTask; }, "\uE946"));
        actions.Margin = new(0, 26, 0, 0);
        actions.HorizontalAlignment = HorizontalAlignment.Left;

        heroCopy = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(56, 0, 56, 96),
            MaxWidth = 900,
            Children = { heroEyebrow, heroTitle, heroMeta, heroDesc, actions, heroDots },
        };

        var hero = new Grid { Height = 640, ClipToBounds = true };
        // The hero takes 82% of the page height, limited to 520–1100. A page 800 high gives 656,
        // and a page 500 high gives 410, which is raised to 520.
        SizeChanged += (_, e) => hero.Height = Math.Clamp(e.NewSize.Height * 0.82, 520, 1100);
        heroArt.RenderTransformOrigin = new(0.5, 0.5);
        hero.Children.Add(heroArt);
        // Children stack in order: art, scrims, then the text. The scrims ignore hit testing so
        // clicks pass through them.
        hero.Children.Add(new Border { Background = Ui.SideScrim(), IsHitTestVisible = false });
        hero.Children.Add(new Border { Background = Ui.Scrim(0.35, 1), IsHitTestVisible = false });
        hero.Children.Add(heroCopy);

        stack.Children.Add(hero);
        // The negative top margin pulls the rows 60 units up over the bottom of the hero.
        rows.Margin = new(44, -60, 44, 40);
        stack.Children.Add(rows);
        Body = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // The timer only advances when there are two or more heroes, and the modulo wraps around.
        // With three heroes, index 2 goes to 0.
        timer.Tick += (_, _) => { if (heroes.Count > 1) ShowHero((heroIndex + 1) % heroes.Count, true); };
    }

    /// <summary>
    /// Returns null when there are no heroes, so Play, My List and More info do nothing in that
    /// case.
    /// </summary>
    private CatalogItem? Current => heroes.Count > 0 ? heroes[heroIndex % heroes.Count] : null;

    protected override async Task LoadAsync()
    {
        // Placeholders appear only while rows is empty. A reload on show keeps the existing rows
        // until the response arrives.
        if (rows.Children.Count == 0) ShowSkeleton();
        var d = await Api.Shared.GetAsync("home");
        Busy(false);
        HideError();
        rows.Children.Clear();

        heroes = CatalogItem.List(d, "featured");
        heroIndex = 0;
        BuildDots();
        if (heroes.Count > 0) ShowHero(0, animate: false);
        // The timer is started even with zero or one hero; the Tick handler's count check keeps it
        // idle.
        timer.Start();

        rows.Children.Clear();
        // The order of these Add calls sets the on-screen order of the sections.
        if (Json.Obj(d, "fotd") is { } fotd) rows.Children.Add(FilmOfTheDay(CatalogItem.From(fotd)));
        Row("Today’s pick", CatalogItem.List(d, "picks"), all: () => NavigateToTab("spotlight"));
        Row("Trending now", CatalogItem.List(d, "trending"), CardKind.Wide, () => NavigateToTab("movies"));
        Row("Latest movies", CatalogItem.List(d, "movies"), all: () => NavigateToTab("movies"));
        Row("Recommended movies", CatalogItem.List(d, "rec_movies"), all: () => NavigateToTab("movies"));
        Row("Recommended shows", CatalogItem.List(d, "rec_shows"), all: () => NavigateToTab("series"));
        Row("Continue watching", CatalogItem.List(d, "continue"), CardKind.Wide, () => NavigateToTab("library"));
        // When the source is "activity", top10 is labelled weekly and a separate "Top rated" row
        // built from "top" is appended later. Otherwise top10 itself is titled "Top rated" and
        // "top" is not shown.
        var activity = Json.Str(d, "top10_source") == "activity";
        Row(activity ? "Top 10 this week" : "Top rated", CatalogItem.List(d, "top10"), CardKind.Rank);
        if (Json.Obj(d, "because") is { } because)
            Row($"Because you watched {Json.Str(because, "seed_title")}", CatalogItem.List(because, "items"), CardKind.Wide);
        Row("TV series", CatalogItem.List(d, "series"), all: () => NavigateToTab("series"));
        if (activity) Row("Top rated", CatalogItem.List(d, "top"));

        // The empty state appears only when neither the hero nor any row has content. Its Refresh
        // action calls LoadAsync again.
        if (rows.Children.Count == 0 && heroes.Count == 0)
            ShowError("Your cinema is being prepared", "No titles have been published yet. Check back soon.", LoadAsync, "Refresh");
    }

    public override void Hidden() => timer.Stop();

    /// <summary>
    /// Builds three placeholder sections, each a header bar plus nine poster-sized cards, and
    /// blanks the hero text while data loads.
    /// </summary>
    private void ShowSkeleton()
    {
        rows.Children.Clear();
        heroTitle.Text = ""; heroDesc.Text = ""; heroMeta.Text = "";
        for (var r = 0; r < 3; r++)
        {
            var block = new StackPanel { Margin = new(0, 0, 0, 34) };
            var title = Ui.Skeleton(220, 22, 6);
            title.HorizontalAlignment = HorizontalAlignment.Left;
            title.Margin = new(0, 0, 0, 16);
            block.Children.Add(title);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            for (var i = 0; i < 9; i++)
            {
                var c = Ui.SkeletonCard(Cards.PosterW, Cards.PosterH);
                c.Margin = new(0, 0, 16, 0);
                row.Children.Add(c);
            }
            block.Children.Add(row);
            rows.Children.Add(block);
        }
    }

    private void BuildDots()
    {
        heroDots.Children.Clear();
        // The extra count check means a single hero gets no dots at all.
        for (var i = 0; i < heroes.Count && heroes.Count > 1; i++)
        {
            // Copies the loop variable so each dot's handler keeps its own index.
            var index = i;
            var dot = new Border
            {
                Height = 4, Width = 8, CornerRadius = new(2),
                Margin = new(0, 0, 6, 0), Cursor = Cursors.Hand,
                Background = Ui.GetBrush("Line2"),
            };
            // Stopping and starting the timer resets the eight-second countdown after a manual
            // pick.
            dot.MouseLeftButtonUp += (_, _) => { ShowHero(index, true); timer.Stop(); timer.Start(); };
            heroDots.Children.Add(dot);
        }
    }

    /// <summary>
    /// Requires index to fall within heroes. It sets heroIndex, so Current follows whatever is
    /// shown here.
    /// </summary>
    private void ShowHero(int index, bool animate)
    {
        heroIndex = index;
        var t = heroes[index];
        heroEyebrow.Text = index == 0 ? "FEATURED TONIGHT" : "ALSO ON GOLDFLIX";
        heroTitle.Text = t.Name.ToUpperInvariant();
        // Empty parts are dropped before joining. Genres "Drama, Crime", Year "2019" and an empty
        // RatingText give "Drama • Crime   •   2019".
        heroMeta.Text = string.Join("   •   ", new[] { t.Genres.Replace(",", " •"), t.Year, t.RatingText }.Where(s => s.Length > 0));
        heroDesc.Text = t.Description;
        PaintSave(t);
        Images.Paint(heroArt, t.Art, 1600, t.PosterArt, t.Name);

        // slow Ken-Burns zoom on the hero artwork.
        var scale = new ScaleTransform(1, 1);
        // A new transform on each call restarts the zoom from 1.0 for every hero instead of
        // continuing the previous one.
        heroArt.RenderTransform = scale;
        // Nine seconds is longer than the eight-second rotation, so the zoom is still moving when
        // the next hero appears.
        var zoom = new DoubleAnimation(1.0, 1.06, TimeSpan.FromSeconds(9))
        {
            EasingFunction = new SineEase(),
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);

        // Fades run only for rotation and dot clicks, not for the first hero after a load.
        if (animate) { Ui.FadeIn(heroArt, 600); Ui.FadeIn(heroCopy, 450); }
        // The dot matching index is widened to 26 and turned gold, and every other dot is reset to
        // the narrow default.
        for (var i = 0; i < heroDots.Children.Count; i++)
        {
            if (heroDots.Children[i] is Border b)
            {
                b.Width = i == index ? 26 : 8;
                b.Background = i == index ? Ui.GetBrush("Gold") : Ui.GetBrush("Line2");
            }
        }
    }

    /// <summary>
    /// Keeps the label and icon in step with the item's Saved flag. It is called on each hero
    /// change and after a toggle.
    /// </summary>
    private void PaintSave(CatalogItem t)
    {
        Ui.Label(heroSave, t.Saved ? "In My List" : "My List");
        Ui.Glyph(heroSave, t.Saved ? "\uE73E" : "\uE710");
    }

    /// <summary>
    /// Builds a self-contained clickable panel. The date in its eyebrow is read from the local
    /// clock when the panel is built, that is, on each load.
    /// </summary>
    private static FrameworkElement FilmOfTheDay(CatalogItem t)
    {
        var grid = new Grid { Height = 300, Margin = new(0, 0, 0, 40), Cursor = Cursors.Hand };
        var art = new Border { CornerRadius = new(20) };
        Images.Paint(art, t.Art, 1400, t.PosterArt, t.Name);
        grid.Children.Add(art);
        grid.Children.Add(new Border { CornerRadius = new(20), Background = Ui.SideScrim(), IsHitTestVisible = false });
        var meta = Ui.Text(t.Meta, 14, "Soft");
        meta.Margin = new(0, 8, 0, 0);
        var desc = Ui.Text(t.Description, 15, "Soft", italic: true);
        desc.MaxHeight = 64;
        desc.TextTrimming = TextTrimming.WordEllipsis;
        desc.Margin = new(0, 10, 0, 18);
        var copy = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(40, 0, 40, 0), MaxWidth = 560,
            Children =
            {
                Ui.Eyebrow($"Film of the day · {DateTime.Now:ddd d MMM}"),
                Ui.Display(t.Name, 46),
                meta,
                desc,
                Ui.Row(10,
                    Ui.Primary("Play", () => { Nav.Play(t.Id); return Task.CompletedTask; }, "\uE768"),
                    Ui.Ghost("More info", () => { Nav.OpenTitle(t); return Task.CompletedTask; }, "\uE946")),
            },
        };
        grid.Children.Add(copy);
        // The frame border is drawn last so it sits above the art and text, and it ignores hit
        // testing.
        grid.Children.Add(new Border { CornerRadius = new(20), BorderBrush = Ui.GetBrush("Line2"), BorderThickness = new(1), IsHitTestVisible = false });
        // Only the art layer opens the title on click. The scrim and frame pass clicks through,
        // while the text stack handles its own buttons.
        art.MouseLeftButtonUp += (_, _) => Nav.OpenTitle(t);
        return grid;
    }

    /// <summary>
    /// Empty lists are skipped, so a missing section leaves no orphan header behind.
    /// </summary>
    private void Row(string header, List<CatalogItem> items, CardKind kind = CardKind.Poster, Func<Task>? all = null)
    {
        if (items.Count > 0) rows.Children.Add(Cards.Row(header, items, kind, all));
    }

    /// <summary>
    /// Returns a completed task so it fits the Func&lt;Task&gt; "see all" callbacks. Nothing
    /// happens when Nav.Window is null.
    /// </summary>
    internal static Task NavigateToTab(string tab)
    {
        Nav.Window?.SelectTab(tab);
        return Task.CompletedTask;
    }
}
