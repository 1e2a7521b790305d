/*
 * Builds the My List page as one scrolling column that is emptied and rebuilt on every load.
 * Loading adds the header and waits for the shared API boot. If the user is signed out, it shows a
 * sign-in prompt and stops. Otherwise it fetches the library payload and lays out
 * continue-watching, watchlist and watched sections, both history rows being filtered from the
 * same history list.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ElriLor.Windows.Models;
using ElriLor.Windows.Services;
using ElriLor.Windows.UI;
using static ElriLor.Windows.UI.Ui;

namespace ElriLor.Windows.Pages;

/// <summary>My List: continue watching, watchlist and watched titles; asks to sign in when signed out.</summary>
public sealed class LibraryPage : PageBase
{
    readonly StackPanel col = new() { Margin = new Thickness(44, 36, 44, 40) };

    protected override bool ReloadOnShow => true;   // coming back from a player, show what was just watched

    public LibraryPage()
    {
        Body = new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    protected override async Task LoadAsync()
    {
        // Clearing first stops repeated loads from stacking duplicate sections, since the page
        // reloads each time it is shown.
        col.Children.Clear();
        col.Children.Add(Eyebrow("Your cinema", "Gold"));
        col.Children.Add(Display("My List", 54));
        // SignedIn is read only after boot has finished.
        await Api.Shared.EnsureBootAsync();

        if (!Api.Shared.SignedIn)
        {
            col.Children.Add(Text("Sign in to keep a list, resume where you left off and see your history.", 16, "Muted", wrap: true)
                .Set(e => { e.Margin = new Thickness(0, 14, 0, 18); e.MaxWidth = 560; e.HorizontalAlignment = HorizontalAlignment.Left; }));
            // The button only switches to the account tab; nothing happens if there is no window.
            col.Children.Add(Primary("Sign in", () => { Nav.Window?.SelectTab("account"); return Task.CompletedTask; }, "\uE77B")
                .Set(e => e.HorizontalAlignment = HorizontalAlignment.Left));
            return;
        }

        Busy(true);
        var payload = await Api.Shared.GetAsync("library");
        Busy(false);
        HideError();

        var history = CatalogItem.List(payload, "history");
        // History entries that are unfinished and not hidden are kept, one per Id (the first in
        // payload order), up to 20; for entries A, A, B this gives A, B.
        var continueWatching = history.Where(h => !h.Finished && !Json.Bool(h.Raw, "hidden")).GroupBy(h => h.Id).Select(g => g.First()).Take(20).ToList();
        var watchlist = CatalogItem.List(payload, "watchlist");

        col.Children.Add(new Border { Height = 24 });

        if (continueWatching.Count > 0)
            col.Children.Add(Cards.Row("Continue watching", continueWatching, CardKind.Wide));

        // The count shows only when nonzero, e.g. "My watchlist · 3".
        col.Children.Add(Section(watchlist.Count > 0 ? $"My watchlist · {watchlist.Count}" : "My watchlist"));
        if (watchlist.Count == 0)
            col.Children.Add(Text("Nothing saved yet. Use “My List” on any title.", 15, "Muted").Set(e => e.Margin = new Thickness(0, 0, 0, 30)));
        else
            col.Children.Add(Cards.PosterGrid(watchlist).Set(e => e.Margin = new Thickness(0, 6, 0, 20)));

        // The same first-per-Id rule is used here, but for finished entries, up to 30, so a title
        // with both finished and unfinished entries appears in both rows.
        var watched = history.Where(h => h.Finished).GroupBy(h => h.Id).Select(g => g.First()).Take(30).ToList();
        if (watched.Count > 0)
            col.Children.Add(Cards.Row("Watched", watched, CardKind.Poster));
    }
}
