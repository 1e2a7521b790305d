/*
 * Builds a title detail page. A skeleton header appears first. LoadAsync then fetches the title
 * JSON, and Build replaces the column with the full header, action row, seasons, cast, similar
 * titles and reviews. Follow-up requests can later supply a pending trailer key or cast data,
 * which land in the same credits block and people row fields. The background trailer is a WebView2
 * composition control created by reflection in a slot of the header grid; script commands then
 * mute, pause and play it as the page hides and shows. A static list of weak references lets
 * DisableBackgroundTrailers tear down trailers on every title page still alive.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using ElriLor.Windows.Models;
using ElriLor.Windows.Services;
using ElriLor.Windows.UI;

namespace ElriLor.Windows.Pages;

/// <summary>Title page: a hero header with a muted background trailer, a top-right mute toggle,
/// the action row, season tabs with episode rows, cast &amp; crew, similar titles and reviews.</summary>
public sealed class TitlePage : PageBase
{
    /// <summary>
    /// Title id, fixed for the page's life; it forms Key and is sent as "id" on every request the
    /// page makes.
    /// </summary>
    readonly int id;
    /// <summary>
    /// Starts as the caller's preview item, which may be null and then yields skeletons. LoadAsync
    /// replaces it with the item parsed from the loaded data.
    /// </summary>
    CatalogItem? t;
    /// <summary>
    /// Raw title response kept by LoadAsync; Build reads counts, likes, resume, seasons, people,
    /// similar titles and reviews from it.
    /// </summary>
    JsonElement data;
    /// <summary>
    /// Selected season number, shared by the tabs, PaintSeasons and LoadEpisodes; 0 when the title
    /// lists no positive season numbers.
    /// </summary>
    int season;
    /// <summary>
    /// Kept so PaintButtons can relabel it after a toggle; null until Build runs.
    /// </summary>
    Button? save;
    Button? like;
    /// <summary>
    /// Kept so SetTrailer can reveal the Trailer button once a key is accepted.
    /// </summary>
    Button? trailerBtn;
    /// <summary>
    /// Shown by the "playing" message, toggled by ToggleMute and collapsed again by DropTrailer.
    /// </summary>
    Button? muteBtn;
    /// <summary>
    /// Host control of the background trailer; null whenever no trailer view is live.
    /// </summary>
    FrameworkElement? trailerView;
    /// <summary>
    /// Browser core of the trailer; null until navigation is set up, which turns the mute, pause
    /// and play commands into no-ops.
    /// </summary>
    CoreWebView2? trailerCore;
    /// <summary>
    /// Header grid of the latest Build; SetTrailer does nothing while it is null, and the
    /// SizeChanged handler resizes it.
    /// </summary>
    Grid? headerGrid;
    /// <summary>
    /// Static, so once DisableBackgroundTrailers sets it, every title page created afterwards in
    /// the process skips trailers too; nothing resets it.
    /// </summary>
    static bool trailersDisabled;

    /// <summary>
    /// For example id 42 gives "title:42".
    /// </summary>
    public override string Key => "title:" + id;

    public static void DisableBackgroundTrailers()
    {
        // A second call returns at once, so pages are walked only on the first call.
        if (trailersDisabled) return;
        trailersDisabled = true;
        // Walks a copy of the live list; pages already collected fail TryGetTarget and are
        // skipped.
        foreach (var r in live.ToList()) if (r.TryGetTarget(out var p)) p.DropTrailer();
    }
    /// <summary>
    /// Takes the trailer view out of whatever panel holds it and disposes it, then clears both
    /// trailer fields and hides the mute toggle.
    /// </summary>
    void DropTrailer()
    {
        try
        {
            if (trailerView != null && trailerView.Parent is Panel slot) slot.Children.Remove(trailerView);
            // Disposing the view releases its browser as well.
            (trailerView as IDisposable)?.Dispose();
        }
        catch { }
        // Cleared outside the try, so even a failed removal or dispose leaves the page with no
        // trailer references.
        trailerView = null;
        trailerCore = null;
        if (muteBtn != null) muteBtn.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Scroll content; BuildPreview and Build clear it and rebuild the whole page.
    /// </summary>
    readonly StackPanel col = new();
    /// <summary>
    /// Created once and filled by LoadEpisodes, so a season switch only replaces the rows inside
    /// it.
    /// </summary>
    readonly StackPanel episodes = new();
    readonly WrapPanel seasonTabs = new();
    /// <summary>
    /// Filled by BindPeople; its Tag later points at the wrapper whose visibility follows the card
    /// count.
    /// </summary>
    readonly StackPanel peopleRow = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Credits summary block, created once so BindPeople can set its text whether people arrive
    /// with the title or later.
    /// </summary>
    readonly TextBlock credits = Ui.Text("", 14, "Muted", null, true);
    /// <summary>
    /// Empty until SetTrailer accepts a key; the Trailer button passes it to TrailerPage.
    /// </summary>
    string trailerKey = "";
    /// <summary>
    /// Set when the trailer delay ended while the page was hidden, so that Showing retries the same
    /// key.
    /// </summary>
    bool trailerSkipped;
    /// <summary>
    /// Starts true to match the muted embed; ToggleMute flips it and picks the command and glyph
    /// from it.
    /// </summary>
    bool trailerMuted = true;
    /// <summary>Heights re-clamp to the live page each layout pass, not just at construction.</summary>
    public TitlePage(int id, CatalogItem? preview)
    {
        this.id = id;
        t = preview;
        // Dead references are pruned before this page is added, so the list holds only pages still
        // reachable plus this one.
        live.RemoveAll(w => !w.TryGetTarget(out _));
        live.Add(new(this));
        Body = new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Resizes the built header on every page size change; the preview header is not tracked
        // because headerGrid is set only in Build.
        SizeChanged += (_, e) => { if (headerGrid is not null) headerGrid.Height = HeaderHeight(e.NewSize.Height); };
    }

    /// <summary>Close to the viewport, never tiny — and recomputed on window resize so it stays
    /// proportional at any size.</summary>
    static double HeaderHeight(double page) => Math.Clamp(page * 0.86, 620, 1100);

    /// <summary>Skeleton of the header so the page has shape while the title loads.</summary>
    void BuildPreview()
    {
        col.Children.Clear();
        // ActualHeight is 0 before the first layout, so the 860 fallback gives a header about
        // 740px tall.
        var header = new Grid { Height = HeaderHeight(ActualHeight > 0 ? ActualHeight : 860), ClipToBounds = true };
        var art = new Border();
        // With a preview item the real art is painted; otherwise a loading brush fills the header.
        if (t is not null) Images.Paint(art, t.Art, 1600, t.PosterArt, t.Name);
        else art.Background = Ui.Loading();
        header.Children.Add(art);
        header.Children.Add(new Border { Background = Ui.SideScrim() });
        header.Children.Add(new Border { Background = Ui.Scrim(0.4, 1) });
        // The 346 left margin clears the poster: 56 left margin plus 250 width plus a 40 gap.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(346, 0, 56, 40) };
        if (t is not null)
        {
            var title = Ui.Display(t.Name, 68);
            title.MaxWidth = 820;
            text.Children.Add(title);
        }
        else
        {
            var titleSkeleton = Ui.Skeleton(420, 60, 8);
            titleSkeleton.HorizontalAlignment = HorizontalAlignment.Left;
            text.Children.Add(titleSkeleton);
        }
        // Four placeholder lines of fixed widths, 14px tall and 14px apart.
        foreach (var w in new[] { 260d, 560d, 520d, 300d })
        {
            var line = Ui.Skeleton(w, 14, 6);
            line.HorizontalAlignment = HorizontalAlignment.Left;
            line.Margin = new(0, 14, 0, 0);
            text.Children.Add(line);
        }
        var buttons = Ui.Skeleton(420, 46, 12);
        buttons.HorizontalAlignment = HorizontalAlignment.Left;
        buttons.Margin = new(0, 24, 0, 0);
        text.Children.Add(buttons);
        header.Children.Add(text);
        Border post;
        // The preview's poster is painted when there is one, otherwise a skeleton of the same 250
        // by 375 size.
        if (t is not null) { post = new() { Width = 250, Height = 375, CornerRadius = new(16) }; Images.Paint(post, t.PosterArt, 500, t.Backdrop, t.Name); }
        else post = Ui.Skeleton(250, 375, 16);
        post.HorizontalAlignment = HorizontalAlignment.Left;
        post.VerticalAlignment = VerticalAlignment.Bottom;
        post.Margin = new(56, 0, 0, 40);
        header.Children.Add(post);
        col.Children.Add(header);
    }

    protected override async Task LoadAsync()
    {
        // The preview is built only into an empty column, so a reload keeps the built page until
        // Build replaces it.
        if (col.Children.Count == 0) BuildPreview();
        data = await Api.Shared.GetAsync("title", new() { ["id"] = id.ToString() });
        Busy(false);
        HideError();
        // Replaces the preview item; the like state is then read from the "likes" object, where
        // "mine" equal to 1 means liked.
        t = CatalogItem.From(data);
        if (Json.Obj(data, "likes") is { } likes) t.Liked = Json.Int(likes, "mine") == 1;
        Build();
        // Build must run first, because SetTrailer needs headerGrid and the trailer slot it
        // creates.
        SetTrailer(Json.Str(data, "trailer"));
        // When the server flags the trailer as pending, a second request fetches the key; an
        // ApiException leaves the page without one.
        if (Json.Bool(data, "trailer_pending"))
        { try { SetTrailer(Json.Str(await Api.Shared.GetAsync("trailer", new() { ["id"] = id.ToString() }), "trailer")); } catch (ApiException) { } }
        // Same pattern for people: a later response goes through BindPeople, which fills the
        // credits and the cast row in place.
        if (Json.Bool(data, "people_pending"))
        { try { BindPeople(await Api.Shared.GetAsync("people", new() { ["id"] = id.ToString() })); } catch (ApiException) { } }
    }
    void Build()
    {
        // The local copy asserts non-null; LoadAsync assigns the field before calling Build.
        var d = data; var t = this.t!;
        col.Children.Clear();

        // Stored so SizeChanged can resize this header and SetTrailer can find the trailer slot
        // inside it.
        var header = new Grid { Height = HeaderHeight(ActualHeight > 0 ? ActualHeight : 860), ClipToBounds = true };
        headerGrid = header;
        var art = new Border();
        Images.Paint(art, t.Art, 1600, t.PosterArt, t.Name);
        header.Children.Add(art);
        // The muted trailer plays inside the header.
        var trailerSlot = new Grid { Tag = "trailer-slot" };
        header.Children.Add(trailerSlot);
        // Mute toggle top-right: the trailer starts muted, so this is how the user
        // opts into its sound.
        muteBtn = Ui.Ghost("", () => { ToggleMute(); return Task.CompletedTask; }, "\uE74F");
        muteBtn.Width = 46; muteBtn.Padding = new(0);
        // Collapsed until the embed reports that it is playing.
        muteBtn.Visibility = Visibility.Collapsed;
        muteBtn.HorizontalAlignment = HorizontalAlignment.Right;
        muteBtn.VerticalAlignment = VerticalAlignment.Top;
        muteBtn.Margin = new(0, 28, 36, 0);
        muteBtn.ToolTip = "Trailer sound";
        header.Children.Add(new Border { Background = Ui.SideScrim() });
        header.Children.Add(new Border { Background = Ui.Scrim(0.4, 1) });
        // Back is absolute top-left.
        var back = Ui.Ghost("Back", () => { Nav.Back(); return Task.CompletedTask; }, "\uE72B");
        back.HorizontalAlignment = HorizontalAlignment.Left;
        back.VerticalAlignment = VerticalAlignment.Top;
        back.Margin = new(36, 28, 0, 0);
        header.Children.Add(back);
        // Added after the scrims so the mute toggle is not tinted by them.
        header.Children.Add(muteBtn);
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Bottom, Margin = new(56, 0, 56, 40) };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var post = new Border { Width = 250, Height = 375, CornerRadius = new(16), VerticalAlignment = VerticalAlignment.Bottom, BorderBrush = Ui.GetBrush("Line2"), BorderThickness = new(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 50, ShadowDepth = 18, Opacity = .7, Color = Colors.Black } };
        Images.Paint(post, t.PosterArt, 500, t.Backdrop, t.Name);
        grid.Children.Add(post);
        var info = new StackPanel { Margin = new(40, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom, MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
        int episodeCount = Json.Int(d, "episode_count");
        // For example a series with 8 episodes reads "TV series · 8 episodes"; with a count of 0
        // just "TV series".
        info.Children.Add(Ui.Eyebrow(t.IsSeries ? "TV series" + (episodeCount > 0 ? $" · {episodeCount} episodes" : "") : "Movie", "Gold"));
        info.Children.Add(Ui.Display(t.Name, 68));
        var meta = new List<string>();
        // The vote count uses N0 grouping, for example 12345 becomes "12,345" under an English
        // culture.
        if (t.RatingText.Length > 0) meta.Add(t.RatingText + (t.RatingCount > 0 ? $"  ({t.RatingCount:N0} votes)" : ""));
        if (t.Year.Length > 0) meta.Add(t.Year);
        if (t.Runtime.Length > 0) meta.Add(t.Runtime);
        if (Json.Str(d, "language").Length > 0) meta.Add(Json.Str(d, "language"));
        var metaLine = Ui.Text(string.Join("   ·   ", meta), 15, "Soft");
        metaLine.Margin = new(0, 10, 0, 12);
        info.Children.Add(metaLine);
        var genres = new WrapPanel();
        // Blank entries are dropped, so "Drama, ,Crime" yields the pills Drama and Crime.
        foreach (var g in t.Genres.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            genres.Children.Add(Ui.Pill(g, "Surface", "Soft"));
        info.Children.Add(genres);
        // Bold stats line: likes, new episodes, new on the service.
        var stats = new List<string>();
        // The liked percentage appears only when there is at least one up or down vote; the
        // percent itself comes from the server.
        if (Json.Obj(d, "likes") is { } likes && Json.Int(likes, "up") + Json.Int(likes, "down") > 0)
            stats.Add($"{Json.Int(likes, "percent")}% liked it");
        if (Json.Int(d, "new_episodes") > 0) stats.Add($"{Json.Int(d, "new_episodes")} new episodes");
        if (Json.Bool(d, "is_new")) stats.Add("New on SelnoNo");
        if (stats.Count > 0)
        {
            var line = Ui.Text(string.Join("   ·   ", stats), 14, "Ok", FontWeights.Bold);
            line.Margin = new(0, 4, 0, 4);
            info.Children.Add(line);
        }
        var desc = Ui.Text(t.Description.Length > 0 ? t.Description : "No description available.", 16, "Soft", null, true);
        desc.Margin = new(0, 8, 0, 0);
        // Long descriptions are capped at 100px and trimmed with an ellipsis.
        desc.MaxHeight = 100;
        desc.TextTrimming = TextTrimming.CharacterEllipsis;
        info.Children.Add(desc);
        credits.Margin = new(0, 10, 0, 0);
        info.Children.Add(credits);
        // Resume (label "Resume S1 · E3" for series, "Resume" for unfinished movies).
        JsonElement? resume = Json.Obj(d, "resume");
        // A resume counts only past the first second and when not finished; a position of 1 or
        // less shows "Play".
        bool hasResume = resume is { } rz && Json.Int(rz, "position_seconds") > 1
            && !Json.Bool(rz, "finished");
        // For example season 2, episode 5 reads "Resume S2 · E5"; a movie, or a series resume with
        // season 0, reads "Resume".
        var watchLabel = !hasResume
            ? "Play"
            : t.IsSeries && resume is { } r && Json.Int(r, "season") > 0
                ? $"Resume S{Json.Int(r, "season")} · E{Json.Int(r, "episode")}"
                : "Resume";
        // Read from the resume object whenever it exists, even when hasResume is false; 0 without
        // one.
        int resumeEp = resume is { } re ? Json.Int(re, "episode_id") : 0;
        // After the toggle the labels are repainted from the item's updated state.
        save = Ui.Ghost("My List", async () => { await Nav.ToggleSave(t); PaintButtons(); }, "\uE710");
        like = Ui.Ghost("Like", async () => { await Nav.ToggleLike(t); PaintButtons(); }, "\uE8E1");
        var row = Ui.Row(12, [
            Ui.Primary(watchLabel, () => { Nav.Play(t.Id, resumeEp); return Task.CompletedTask; }, "\uE768"),
            save, like,
            trailerBtn = Ui.Ghost("Trailer", () => { PauseTrailer(); Nav.Go(new TrailerPage(trailerKey, t.Name), false); return Task.CompletedTask; }, "\uE714"),
            Ui.Ghost("Copy link", () => { Nav.CopyLink(t); return Task.CompletedTask; }, "\uE71B")]);
        trailerBtn.Visibility = Visibility.Collapsed;   // shown when the title's trailer key lands
        // Action row: watch / resume, save, like, trailer, copy link.
        row.Margin = new(0, 22, 0, 0);
        info.Children.Add(row);
        // Sets the initial labels from the loaded save and like state.
        PaintButtons();
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);
        header.Children.Add(grid);
        col.Children.Add(header);

        var body = new StackPanel { Margin = new(56, 16, 56, 50) };
        col.Children.Add(body);
        if (t.IsSeries)
        {
            body.Children.Add(Ui.Section("Seasons & episodes"));
            // Each entry's text is parsed, so both 2 and "2" give season 2; entries that are zero,
            // negative or not numbers are dropped.
            var seasons = Json.Arr(d, "seasons").Select(x => int.TryParse(x.ToString(), out int n) ? n : 0)
                                                .Where(n => n > 0).ToList();
            // The resume season wins when it is positive; otherwise the first listed season, or 0
            // when the list is empty.
            season = resume is { } s && Json.Int(s, "season") > 0
                ? Json.Int(s, "season")
                : seasons.FirstOrDefault();
            seasonTabs.Children.Clear();
            foreach (var n in seasons)
            {
                // Captures its own n. The click selects that season, restyles the tabs and returns
                // the load task.
                var b = Ui.Chip("Season " + n, () => { season = n; PaintSeasons(); return LoadEpisodes(); });
                b.Tag = n;
                b.Margin = new(0, 0, 8, 8);
                seasonTabs.Children.Add(b);
            }
            // One season renders no tabs.
            if (seasons.Count > 1) body.Children.Add(seasonTabs);
            // Runs even when the tabs are not shown, so a single season's chip is still styled as
            // selected.
            PaintSeasons();
            episodes.Margin = new(0, 8, 0, 34);
            body.Children.Add(episodes);
            if (seasons.Count == 0)
                episodes.Children.Add(Ui.Text("Episodes have not been published yet.", 15, "Muted"));
            else _ = LoadEpisodes();
        }
        // Cast & crew strip of person cards with photos.
        var peopleWrap = new StackPanel { Margin = new(0, 0, 0, 34) };
        peopleWrap.Children.Add(Ui.Section("Cast & crew"));
        var scroll = new ScrollViewer { Content = peopleRow, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Lets the mouse wheel move past the horizontal strip instead of being caught by it.
        Ui.ForwardWheel(scroll);
        peopleWrap.Children.Add(scroll);
        body.Children.Add(peopleWrap);
        // When people are still pending this adds nothing, and the wrapper below collapses.
        BindPeople(d);
        // Set here because peopleRow.Tag is not assigned yet during the BindPeople call just
        // above.
        peopleWrap.Visibility = peopleRow.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        peopleRow.Tag = peopleWrap;   // BindPeople flips its visibility once people data lands
        var similar = CatalogItem.List(d, "similar");
        if (similar.Count > 0) body.Children.Add(Cards.Row("More like this", similar, CardKind.Poster));
        var reviews = Json.Arr(d, "reviews").ToList();
        body.Children.Add(Ui.Section("Audience reviews"));
        if (reviews.Count == 0) body.Children.Add(Ui.Text("No reviews yet.", 15, "Muted"));
        // At most ten reviews are rendered; the rating is shown as given, followed by "/10".
        foreach (var x in reviews.Take(10))
        {
            var card = new Border { Background = Ui.GetBrush("Surface"), BorderBrush = Ui.GetBrush("Line"), BorderThickness = new(1), CornerRadius = new(14), Padding = new(18), Margin = new(0, 0, 0, 12), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
            var sp = new StackPanel();
            sp.Children.Add(Ui.Row(12, [Ui.Text(Json.Str(x, "name"), 15, "Text", FontWeights.Bold), Ui.Text("★ " + Json.Str(x, "rating") + "/10", 14, "Gold", FontWeights.Bold)]));
            var reviewText = Ui.Text(Json.Str(x, "body"), 14, "Soft", null, true); reviewText.Margin = new(0, 8, 0, 0);
            sp.Children.Add(reviewText); card.Child = sp; body.Children.Add(card);
        }
    }

    async void SetTrailer(string key)
    {
        // Keys of any length other than 11 are ignored, including the empty key when none exists.
        // A key equal to the current one is ignored too, as is any key that arrives before Build.
        if (key.Length != 11 || key == trailerKey || headerGrid is null) return;
        trailerKey = key;
        // The Trailer button appears even when the background trailer will not play.
        if (trailerBtn is not null) trailerBtn.Visibility = Visibility.Visible;
        if (!SystemParameters.ClientAreaAnimation) return;     // Reduce animations: no background trailer
        // Trailers that were turned off, and OS builds below 17763, get no background view.
        if (trailersDisabled || Environment.OSVersion.Version.Build < 17763) return;
        // Finds the slot Build tagged; without it nothing is created.
        var slot = headerGrid.Children.OfType<Grid>().FirstOrDefault(g => Equals(g.Tag, "trailer-slot")); if (slot is null) return;
        // Delayed so quick hops between pages don't stack WebView2 spin-ups.
        await Task.Delay(1400);
        // Trailers turned off, or the page left, during the wait: no view is made. Showing starts
        // a trailer skipped that way when the page comes back.
        if (trailersDisabled || !IsVisible) { trailerSkipped = !trailersDisabled; return; }
        try
        {
            // A null host means the control type could not be created, and the page keeps its
            // plain art.
            if (MakeTrailerView() is not { } fw) return;
            trailerView = fw; slot.Children.Add(fw);
            // EnsureCoreWebView2Async is found by reflection and given the player's
            // shared environment.
            var ensure = fw.GetType().GetMethods().First(mi => mi.Name == "EnsureCoreWebView2Async" && mi.GetParameters().Length >= 1);
            var args = ensure.GetParameters().Select(_ => (object?)null).ToArray();
            args[0] = await PlayerPage.SharedEnv();
            await (Task)ensure.Invoke(fw, args)!;
            // Without a core after initialisation the view is removed, and the page stays
            // trailer-free.
            if (fw.GetType().GetProperty("CoreWebView2")?.GetValue(fw) is not CoreWebView2 core)
            { slot.Children.Remove(fw); trailerView = null; return; }
            trailerCore = core;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Marks new-window requests as handled, so the embed cannot open other windows.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            // The embed's "playing" message fades the clip in and shows the mute toggle.
            core.WebMessageReceived += (_, e) =>
            {
                // Only the plain "playing" message counts, and it is ignored once the view is
                // dropped or trailers are disabled.
                if (e.TryGetWebMessageAsString() != "playing" || trailerView is null || trailersDisabled) return;
                // Fades in from the zero opacity that MakeTrailerView set.
                trailerView.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(1100)));
                if (muteBtn is not null) muteBtn.Visibility = Visibility.Visible;
            };
            // The key is escaped before it goes into the query string.
            core.Navigate("https://trailers.example/web/trailer_embed.php?bg=1&key=" + Uri.EscapeDataString(key));
        }
        catch { if (trailerView is not null) { slot.Children.Remove(trailerView); trailerView = null; trailerCore = null; } }
    }
    /// <summary>Composition host only; null when the host can't be activated.</summary>
    static FrameworkElement? MakeTrailerView()
    {
        try
        {
            // Looks up the composition control type by name in the WebView2 WPF assembly; if that
            // type is absent, the result is null.
            var t = typeof(Microsoft.Web.WebView2.Wpf.WebView2).Assembly.GetType("Microsoft.Web.WebView2.Wpf.WebView2CompositionControl");
            if (t is null) return null;
            // The true argument allows a non-public constructor.
            var v = Activator.CreateInstance(t, true) as FrameworkElement;
            if (v is null) return null;
            // Starts invisible and lets mouse input pass through to the header buttons underneath.
            v.Opacity = 0; v.IsHitTestVisible = false;
            return v;
        }
        catch { return null; }
    }
    void ToggleMute()
    {
        // The flag flips even when no trailer is live, and the glyph follows it.
        trailerMuted = !trailerMuted;
        // trailer_embed.php exposes the YouTube command API as commands, not raw scripts.
        trailerCore?.ExecuteScriptAsync(trailerMuted ? "cmd('mute')" : "cmd('unMute')");
        if (muteBtn is not null) Ui.Glyph(muteBtn, trailerMuted ? "\uE74F" : "\uE767");   // volume-on
    }
    /// <summary>
    /// Does nothing when no trailer core exists.
    /// </summary>
    void PauseTrailer() => trailerCore?.ExecuteScriptAsync("cmd('pauseVideo')");   // no ghost audio while queueing
    /// <summary>Nav hides the page on a player push and shows it on Back; the trailer pauses and
    /// resumes with it.</summary>
    public override void Hidden() => PauseTrailer();
    public override void Showing()
    {
        // Clears trailerKey first, because SetTrailer rejects a key equal to the current one.
        // Without this the retry would stop at the guard.
        if (trailerSkipped) { trailerSkipped = false; var key = trailerKey; trailerKey = ""; SetTrailer(key); }
        // Resumes a trailer paused by Hidden; does nothing when there is no core.
        trailerCore?.ExecuteScriptAsync("cmd('playVideo')");
    }
    void PaintButtons()
    {
        // Returns until Build has created the buttons and an item is loaded.
        if (t is null || save is null || like is null) return;
        Ui.Label(save, t.Saved ? "In My List" : "My List"); Ui.Glyph(save, t.Saved ? "\uE73E" : "\uE710");
        Ui.Label(like, t.Liked ? "Liked" : "Like"); Ui.Glyph(like, t.Liked ? "\uE8E1" : "\uE8E1");
        // Liked titles get a gold foreground.
        like.Foreground = t.Liked ? Ui.GetBrush("Gold") : Ui.GetBrush("Text");
    }
    void PaintSeasons()
    {
        foreach (object o in seasonTabs.Children)
            if (o is Button b) { b.Style = Ui.GetStyle((int)b.Tag == season ? "Primary" : "Chip"); b.Height = 40; }
    }
    async Task LoadEpisodes()
    {
        // Snapshot of the requested season, used to recognise stale responses.
        int wanted = season;
        episodes.Children.Clear();
        // One loading row while the season's episodes load.
        episodes.Children.Add(new Ring(40) { HorizontalAlignment = HorizontalAlignment.Left, Margin = new(10) });
        try
        {
            var d = await Api.Shared.GetAsync("episodes", new() { ["id"] = id.ToString(), ["season"] = season.ToString() });
            // A stale response is dropped. For example, with Season 1 clicked and then Season 2
            // before the first reply, Season 1's reply sees 1 ≠ 2 and returns.
            if (wanted != season) return;
            episodes.Children.Clear();
            var items = Json.Arr(d, "items").Select(EpisodeModel.From).ToList();
            // An empty season shows a message instead of rows.
            if (items.Count == 0) episodes.Children.Add(Ui.Text("No published episodes in this season.", 15, "Muted"));
            foreach (var e in items) episodes.Children.Add(EpisodeRow(e));
        }
        catch (ApiException ex)
        {
            // Errors for a season no longer selected are dropped too, so they cannot overwrite the
            // current list.
            if (wanted != season) return;
            episodes.Children.Clear();
            episodes.Children.Add(Ui.Text("Couldn’t load episodes: " + ex.Message, 15, "Bad"));
        }
    }
    /// <summary>Episode row: 46px number badge (a check once watched), bold name, 13px status
    /// line, a gold progress bar and a trailing play chevron.</summary>
    FrameworkElement EpisodeRow(EpisodeModel e)
    {
        var outer = new Grid { Margin = new(0, 0, 0, 10), MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left, Width = 980 };
        var card = new Border { Background = Ui.GetBrush("Surface"), BorderBrush = Ui.GetBrush("Line"), BorderThickness = new(1), CornerRadius = new(14), Padding = new(16, 12, 16, 12), Cursor = Cursors.Hand };
        var g = new Grid();
        g.ColumnDefinitions.Add(new() { Width = new(64) });
        g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var badge = new Border { Width = 46, Height = 46, CornerRadius = new(12),
            Background = e.Watched ? new SolidColorBrush(Color.FromArgb(40, 76, 195, 138)) : Ui.GetBrush("Raised"),
            Child = new TextBlock { Text = e.Watched ? "\uE73E" : e.Number.ToString(), FontFamily = e.Watched ? Ui.Icons : Ui.DisplayFont,
                FontSize = e.Watched ? 16 : 22, FontWeight = FontWeights.Bold, Foreground = e.Watched ? Ui.GetBrush("Ok") : Ui.GetBrush("Soft"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        g.Children.Add(badge);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Unnamed episodes fall back to "Episode" plus the number, and so does an empty status
        // line.
        text.Children.Add(Ui.Text(e.Name.Length > 0 ? e.Name : "Episode " + e.Number, 16, "Text", FontWeights.SemiBold));
        text.Children.Add(Ui.Text(e.State.Length > 0 ? e.State : "Episode " + e.Number, 13, e.Watched ? "Ok" : "Muted"));
        // Shown only for partly watched episodes; a watched episode shows no bar.
        if (e.Progress > 0 && !e.Watched)
        {
            // A 3px gold progress bar under the status line.
            var track = new Grid { Height = 3, Margin = new(0, 6, 0, 0), MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Left, Width = 360 };
            track.Children.Add(new Border { Background = Ui.GetBrush("Line2"), CornerRadius = new(2) });
            // The fill is Progress times 360px, so 0.25 gives a 90px bar.
            track.Children.Add(new Border { Background = Ui.GetBrush("Gold"), CornerRadius = new(2), HorizontalAlignment = HorizontalAlignment.Left, Width = 360 * e.Progress });
            text.Children.Add(track);
        }
        Grid.SetColumn(text, 1);
        g.Children.Add(text);
        var chev = new TextBlock { Text = "\uE768", FontFamily = Ui.Icons, FontSize = 18, Foreground = Ui.GetBrush("Gold"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new(12, 0, 6, 0) };
        Grid.SetColumn(chev, 2);
        g.Children.Add(chev);
        card.Child = g;
        card.MouseEnter += (_, _) => card.BorderBrush = Ui.GetBrush("Gold");
        card.MouseLeave += (_, _) => card.BorderBrush = Ui.GetBrush("Line");
        // A click plays this episode of this title.
        card.MouseLeftButtonUp += (_, _) => Nav.Play(id, e.Id);
        outer.Children.Add(card);
        return outer;
    }
    void BindPeople(JsonElement d)
    {
        var cast = Json.Arr(d, "cast").ToList();
        var crew = Json.Arr(d, "crew").ToList();
        // With neither cast nor crew, the credits text and cast row are left as they were.
        if (cast.Count == 0 && crew.Count == 0) return;   // still enriching
        // Credits summary first (the "Starring: …" / "Director: …" lines).
        var lines = new List<string>();
        // The first four non-blank cast names, trimmed.
        var starring = cast.Select(c => Json.Str(c, "name").Trim()).Where(n => n.Length > 0).Take(4).ToList();
        if (starring.Count > 0) lines.Add("Starring: " + string.Join(", ", starring));
        foreach (var job in new[] { "Director", "Creator" })
        {
            var names = crew.Where(c => Json.Str(c, "job") == job)
                            .Select(c => Json.Str(c, "name")).Take(3).ToList();
            // Up to three names per job, with the job pluralised for more than one, for example
            // "Directors: A, B".
            if (names.Count > 0) lines.Add(job + (names.Count > 1 ? "s" : "") + ": " + string.Join(", ", names));
        }
        credits.Text = string.Join("\n", lines);
        peopleRow.Children.Clear();
        // Up to 20 cast members, shown with their role, then up to 8 crew members, shown with
        // their job in gold.
        foreach (var (p, director) in cast.Take(20).Select(x => (x, false)).Concat(crew.Take(8).Select(x => (x, true))))
        {
            string name = Json.Str(p, "name");
            // Entries with blank names get no card.
            if (name.Trim().Length == 0) continue;
            // Round avatar: initials while the photo streams in.
            var face = new Grid { Width = 116, Height = 116 };
            var disc = new Ellipse { Fill = Ui.Loading(), Stroke = Ui.GetBrush("Line2"), StrokeThickness = 1 };
            face.Children.Add(disc);
            var ini = new TextBlock { Text = Cards.Initials(name), FontSize = 28, FontWeight = FontWeights.Bold,
                                      Foreground = Ui.GetBrush("Dim"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            face.Children.Add(ini);
            var pic = new Ellipse { Opacity = 0 };
            face.Children.Add(pic);
            string url = Json.Str(p, "image");
            if (url.StartsWith("https://")) _ = LoadFace(pic, ini, url);
            var cardWrap = new StackPanel { Width = 136, Margin = new(0, 0, 14, 0) };
            cardWrap.Children.Add(face);
            var nm = Ui.Text(name, 14, "Text", FontWeights.Bold); nm.TextAlignment = TextAlignment.Center; nm.Margin = new(0, 10, 0, 0);
            cardWrap.Children.Add(nm);
            var role = Ui.Text(Json.Str(p, director ? "job" : "role"), 12, director ? "Gold" : "Muted");
            role.TextAlignment = TextAlignment.Center;
            cardWrap.Children.Add(role);
            peopleRow.Children.Add(cardWrap);
        }
        // Tag is set only after Build's own BindPeople call, so later calls toggle the wrapper
        // here.
        if (peopleRow.Tag is UIElement wrap) wrap.Visibility = peopleRow.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>Loads a face photo and fades it in over the disc.</summary>
    static async Task LoadFace(Ellipse pic, TextBlock ini, string url)
    {
        var bmp = await Images.GetAsync(url, 240);
        // With no bitmap the initials stay.
        if (bmp is null) return;
        pic.Fill = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
        pic.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(300)));
        // Waits slightly longer than the 300ms fade before hiding the initials, so they stay
        // covered the whole time.
        await Task.Delay(320);
        ini.Visibility = Visibility.Collapsed;
    }
    /// <summary>Weak references to open title pages, pruned on construction, so turning background
    /// trailers off also drops the ones already playing.</summary>
    static readonly List<WeakReference<TitlePage>> live = [];
}
