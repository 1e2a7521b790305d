/*
 * Routes page navigation, toasts and account-changing actions through one static window reference;
 * Go, Back and Toast do nothing while that reference is null. ToggleSave and ToggleLike first pass
 * the sign-in gate. They then flip the item's flag before posting to the API and restore the
 * earlier value if an ApiException comes back. PageBase stacks a body, a busy overlay and an error
 * panel in one grid. ShownAsync runs LoadAsync on the first visit, or on every visit when
 * ReloadOnShow is true, and turns API failures into a retry panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ElriLor.Windows.Models;
using ElriLor.Windows.Pages;
using ElriLor.Windows.Services;

namespace ElriLor.Windows.UI;

public static class Nav
{
    /// <summary>
    /// Assigned by the hosting window; until then navigation, toasts and the account-tab redirect
    /// are skipped.
    /// </summary>
    public static MainWindow? Window { get; set; }

    public static void Go(PageBase page, bool root = false) => Window?.Show(page, root);
    public static void Back() => Window?.GoBack();
    public static void Toast(string text) => Window?.Toast(text);

    /// <summary>
    /// Passes the already loaded item along with its id; the int overload passes null in its place.
    /// </summary>
    public static void OpenTitle(CatalogItem t) => Go(new TitlePage(t.Id, t));
    public static void OpenTitle(int id) => Go(new TitlePage(id, null));
    public static void Play(int id, int episode = 0) => Go(new PlayerPage(id, episode));

    /// <summary>Common gate for every action that writes to the account.</summary>
    public static async Task<bool> RequireSignIn(string why)
    {
        // SignedIn is read only after EnsureBootAsync has completed.
        await Api.Shared.EnsureBootAsync();
        if (Api.Shared.SignedIn) return true;
        // When signed out, the reason is shown as a toast and the account tab is selected; callers
        // get false and must not go on with the write.
        Toast(why);
        Window?.SelectTab("account");
        return false;
    }

    public static async Task ToggleSave(CatalogItem t)
    {
        if (!await RequireSignIn("Sign in to build your list.")) return;
        var target = !t.Saved;
        // The flag changes before the request, so the UI reacts at once and is rolled back on
        // failure.
        t.Saved = target;
        try
        {
            var r = await Api.Shared.PostAsync("watchlist",
                new Dictionary<string, string> { ["id"] = t.Id.ToString(), ["saved"] = target ? "1" : "0" });
            // The server's reply is final; for example, a request with saved=1 that comes back
            // with saved false leaves t.Saved false and toasts "Removed from My List".
            t.Saved = Json.Bool(r, "saved");
            Toast(t.Saved ? "Added to My List" : "Removed from My List");
        }
        catch (ApiException x)
        {
            t.Saved = !target;
            Toast(x.Message);
        }
    }

    public static async Task ToggleLike(CatalogItem t)
    {
        if (!await RequireSignIn("Sign in to like titles.")) return;
        var target = !t.Liked;
        t.Liked = target;
        try
        {
            // Unlike ToggleSave, the response is not read, so the value set before the request
            // stands once the post succeeds.
            await Api.Shared.PostAsync("like",
                new Dictionary<string, string> { ["id"] = t.Id.ToString(), ["value"] = target ? "1" : "0" });
        }
        catch (ApiException x)
        {
            t.Liked = !target;
            Toast(x.Message);
        }
    }

    public static void CopyLink(CatalogItem t)
    {
        // Clipboard access can throw; any exception becomes a toast instead of propagating.
        try
        {
            Clipboard.SetText("https://streaming.example/web/title.php?id=" + t.Id);
            Toast("Link copied");
        }
        catch
        {
            Toast("Couldn’t copy the link");
        }
    }
}

/// <summary>
/// A tab. Owns the loading state and the not-connected state so every tab handles
/// "no network" identically instead of silently leaving empty rails on screen.
/// </summary>
public abstract class PageBase : UserControl
{
    /// <summary>
    /// Children go in the order body, busy, error, so the error panel draws over the busy overlay,
    /// which draws over the page content.
    /// </summary>
    readonly Grid root;
    readonly ContentControl body;
    readonly Grid busy;
    readonly Border error;
    /// <summary>
    /// Set on the first ShownAsync so later visits can skip loading.
    /// </summary>
    bool loadedOnce;

    protected PageBase()
    {
        root = new Grid();
        body = new ContentControl();
        // A transparent brush is still hit-testable, so while visible this overlay also swallows
        // clicks meant for the body.
        busy = new Grid { Background = Brushes.Transparent, Visibility = Visibility.Collapsed };
        error = new Border { Visibility = Visibility.Collapsed, Background = Ui.B("Bg") };
        Background = Ui.B("Bg");
        root.Children.Add(body);
        busy.Children.Add(new Ring(56) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        root.Children.Add(busy);
        root.Children.Add(error);
        Content = root;
    }

    /// <summary>
    /// Pages put their content here rather than in Content, which would replace the overlay grid.
    /// </summary>
    protected UIElement? Body { get => body.Content as UIElement; set => body.Content = value; }

    public virtual string Key => GetType().Name;
    public virtual bool FullBleed => false;
    public virtual void Showing() { }
    public virtual void Hidden() { }

    public async Task ShownAsync()
    {
        Showing();
        // Showing runs on every visit; for example, a second visit with ReloadOnShow false stops
        // right after it.
        if (loadedOnce && !ReloadOnShow) return;
        // Set before awaiting, so a repeat ShownAsync during a slow load does not start a second
        // load.
        loadedOnce = true;
        await SafeLoad();
    }

    /// <summary>Pages override this to reload on every visit.</summary>
    protected virtual bool ReloadOnShow => false;

    async Task SafeLoad()
    {
        try { await LoadAsync(); }
        catch (ApiException x)
        {
            // The busy overlay is cleared first so it does not sit on top of the error panel.
            Busy(false);
            // SafeLoad itself is the retry, so pressing the button reruns the same guarded load.
            ShowError("Can’t reach SelnoNo", x.Message, SafeLoad);
        }
    }

    protected abstract Task LoadAsync();

    protected void Busy(bool on) => busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    protected void ShowError(string title, string message, Func<Task>? retry, string action = "Try again")
    {
        var p = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 460 };
        p.Children.Add(new TextBlock { Text = "\uE783", FontFamily = Ui.Icons, FontSize = 40, Foreground = Ui.B("Gold"), HorizontalAlignment = HorizontalAlignment.Center });
        var h = Ui.Display(title, 34);
        h.TextAlignment = TextAlignment.Center;
        h.Margin = new Thickness(0, 14, 0, 8);
        p.Children.Add(h);
        var m = Ui.Text(message, 15, "Muted", null, true);
        m.TextAlignment = TextAlignment.Center;
        p.Children.Add(m);
        if (retry is not null)
        {
            // The panel is hidden before the retry runs, and a new failure shows it again.
            var b = Ui.Primary(action, async () => { HideError(); await retry(); });
            b.HorizontalAlignment = HorizontalAlignment.Center;
            b.Margin = new Thickness(0, 22, 0, 0);
            p.Children.Add(b);
        }
        // Replaces whatever an earlier error left in the panel.
        error.Child = p;
        error.Visibility = Visibility.Visible;
    }

    protected void HideError() => error.Visibility = Visibility.Collapsed;
}
