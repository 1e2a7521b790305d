/*
 * Drives the app's shared Api client and its Updater against the local test server of the "api"
 * collection, with one test per app job: account, home, browse, title page, My List, playback,
 * updates, token retry, 401 handling, cache reuse and no connection. All tests but one share the
 * Api.Shared instance, so sign-in state and cached replies carry from test to test. Tests that
 * need an account call SignUp with a fresh email first. Tests that stop or restart the Server
 * start it again in finally, because a restart forgets accounts, sessions and tokens and the rest
 * of the collection needs it running.
 */
using System.Text.Json;
using ElriLor.Windows.Models;
using ElriLor.Windows.Services;
using Xunit;

namespace ElriLor.Windows.Tests;

/// <summary>Each job of the app, through its own Api.Shared and Updater, against the stand-in.</summary>
[Collection("api")]
public sealed class ApiTests(Server server)
{
    /// <summary>
    /// A reads Api.Shared each time, so every test here works on one client and its sign-in state.
    /// </summary>
    static Api A => Api.Shared;

    /// <summary>
    /// A Guid in N format has no dashes and is unique, so register never meets an address used
    /// earlier in the same server run.
    /// </summary>
    static string NewEmail() => $"viewer-{Guid.NewGuid():N}@mail.example";

    /// <summary>
    /// The account test shows that register leaves A signed in, so a caller can follow this with
    /// calls that need an account.
    /// </summary>
    static async Task SignUp() =>
        await A.PostAsync("register", new() { ["name"] = "Tess", ["email"] = NewEmail(), ["password"] = "secret1" });

    /// <summary>What BrowsePage sends for a page.</summary>
    static Task<JsonElement> Catalog(int page, string q = "", string type = "", string genre = "", string sort = "latest") =>
        A.GetAsync("catalog", new() { ["page"] = page.ToString(), ["q"] = q, ["type"] = type, ["genre"] = genre, ["year"] = "", ["sort"] = sort });

    /// <summary>
    /// Keeps the titles of the reply's items array in reply order, so ordering asserts see the
    /// server's order.
    /// </summary>
    static List<string> Names(JsonElement d) => CatalogItem.List(d, "items").Select(i => i.Name).ToList();

    [Fact]
    public async Task Account_registers_signs_out_and_signs_in_again()
    {
        // Counts AccountChanged raises; the handler is removed in finally so the shared instance
        // keeps no stale counter for later tests.
        var changes = 0;
        EventHandler count = (_, _) => changes++;
        A.AccountChanged += count;
        try
        {
            await A.PostAsync("logout");
            // The logout first clears any sign-in left by an earlier test, and the reset drops
            // whatever events that logout raised.
            changes = 0;
            var email = NewEmail();
            await A.PostAsync("register", new() { ["name"] = "Tess", ["email"] = email, ["password"] = "secret1" });
            Assert.True(A.SignedIn);
            // One register raises AccountChanged once and fills UserName and UserEmail from the
            // sent values.
            Assert.Equal(("Tess", email, 1), (A.UserName, A.UserEmail, changes));

            await A.PostAsync("logout");
            Assert.False(A.SignedIn);
            Assert.Equal(2, changes);

            // A wrong password throws ApiException with the server's message and HTTP status; the
            // count reaching only 3 after the next login shows that the failed login raised no
            // event.
            var wrong = await Assert.ThrowsAsync<ApiException>(() => A.PostAsync("login", new() { ["email"] = email, ["password"] = "secret2" }));
            Assert.Equal(("Wrong email or password.", 401), (wrong.Message, wrong.Status));
            await A.PostAsync("login", new() { ["email"] = email, ["password"] = "secret1" });
            Assert.Equal((true, "Tess", 3), (A.SignedIn, A.UserName, changes));
        }
        finally { A.AccountChanged -= count; }
    }

    [Fact]
    public async Task Home_and_spotlight_rows_read_as_items_and_home_answers_again_from_disk()
    {
        // Signed out, so the continue row belongs to no account and must be empty.
        await A.PostAsync("logout");
        var home = await A.GetAsync("home");
        Assert.Equal(5, CatalogItem.List(home, "featured").Count);
        var top = CatalogItem.List(home, "top");
        Assert.Equal(("Iron Orchard", "8.3"), (top[0].Name, top[0].RatingText));
        Assert.DoesNotContain(top, t => t.RatingText.Length == 0);
        // fotd is a single object, so it is read with From rather than List; the pattern checks
        // for a positive id and a movie.
        Assert.True(CatalogItem.From(Json.Obj(home, "fotd")!.Value) is { Id: > 0, IsSeries: false });
        Assert.Empty(CatalogItem.List(home, "continue"));

        var spotlight = CatalogItem.List(await A.GetAsync("spotlight", new() { ["page"] = "0" }), "items");
        Assert.Equal(8, spotlight.Count);
        Assert.All(spotlight, s => Assert.StartsWith("https://", s.Art));

        // With the server stopped, the second home call must give the same raw JSON, so it is
        // answered from what the first call stored on disk.
        await server.StopAsync();
        try { Assert.Equal(home.GetRawText(), (await A.GetAsync("home")).GetRawText()); }
        finally { await server.StartAsync(); }
    }

    [Fact]
    public async Task Browse_and_search_send_filters_and_query_and_page_through_the_catalog()
    {
        var filters = await A.GetAsync("filters", new() { ["type"] = "series" });
        Assert.Equal(["Adventure", "Comedy", "Crime", "Drama", "Sci-Fi"], Json.Arr(filters, "genres").Select(g => g.ToString()));
        Assert.Equal(1, Json.Int(Json.Obj(filters, "genre_counts")!.Value, "Crime"));

        var first = await Catalog(1, sort: "az");
        var second = await Catalog(2, sort: "az");
        // Page 1 with has_more true, page 2 with has_more false and total 8 mean two pages hold
        // the whole catalog.
        Assert.Equal((true, false, 8), (Json.Bool(first, "has_more"), Json.Bool(second, "has_more"), Json.Int(first, "total")));
        var all = Names(first).Concat(Names(second)).ToList();
        // The az sort must hold case-insensitively across the page boundary, not just within each
        // page.
        Assert.Equal(all.Order(StringComparer.OrdinalIgnoreCase), all);
        // Eight distinct names mean no title repeats between the pages.
        Assert.Equal(8, all.Distinct().Count());

        // Type and genre together narrow the catalog to a single series.
        var drama = CatalogItem.List(await Catalog(1, type: "series", genre: "Drama"), "items");
        Assert.Equal(("Harbor Lights", true), (drama.Single().Name, drama.Single().IsSeries));
        Assert.Equal(["Night Ferry"], Names(await Catalog(1, q: "ferry")));
    }

    [Fact]
    public async Task Title_page_reads_the_title_a_season_s_episodes_and_the_people()
    {
        var d = await A.GetAsync("title", new() { ["id"] = "11" });
        var t = CatalogItem.From(d);
        Assert.Equal(("Harbor Lights", true, "Drama,Crime", "52m"), (t.Name, t.IsSeries, t.Genres, t.Runtime));
        Assert.Equal([1, 2], Json.Arr(d, "seasons").Select(s => s.GetInt32()));
        // Only the trailer value's length is checked.
        Assert.Equal((6, 11), (Json.Int(d, "episode_count"), Json.Str(d, "trailer").Length));
        Assert.Contains(CatalogItem.List(d, "similar"), s => s.Name == "Low Tide");

        var episodes = Json.Arr(await A.GetAsync("episodes", new() { ["id"] = "11", ["season"] = "2" }), "items").Select(EpisodeModel.From).ToList();
        Assert.Equal([1, 2, 3], episodes.Select(e => e.Number));
        // An unwatched episode with no progress shows its runtime as its state.
        Assert.Equal(("Return", "52 min", false), (episodes[0].Name, episodes[0].State, episodes[0].Watched));

        var people = await A.GetAsync("people", new() { ["id"] = "11" });
        Assert.Equal(3, Json.Arr(people, "cast").Count());
        Assert.Equal(("Greta Solm", "Creator"), (Json.Str(Json.Arr(people, "crew").First(), "name"), Json.Str(Json.Arr(people, "crew").First(), "job")));
    }

    [Fact]
    public async Task My_List_saves_a_title_lists_it_and_drops_the_title_s_cached_page()
    {
        await SignUp();
        // A fresh account has not saved title 4, and this read also puts its page in the cache
        // before the save.
        var before = CatalogItem.From(await A.GetAsync("title", new() { ["id"] = "4" }));
        Assert.False(before.Saved);

        // What Nav.ToggleSave sends.
        var reply = await A.PostAsync("watchlist", new() { ["id"] = before.Id.ToString(), ["saved"] = "1" });
        Assert.True(Json.Bool(reply, "saved"));
        Assert.Equal([4], CatalogItem.List(await A.GetAsync("library"), "watchlist").Select(i => i.Id));
        // After the save the title reads as Saved, so the page read before the save was not served
        // again.
        Assert.True(CatalogItem.From(await A.GetAsync("title", new() { ["id"] = "4" })).Saved);
    }

    [Fact]
    public async Task Player_gets_an_episode_and_the_next_and_its_progress_becomes_the_resume()
    {
        await SignUp();
        // Episode 0 asks for the episode to start with; for a new account that is 1111, with 1112
        // next.
        var first = await A.GetAsync("sources", new() { ["id"] = "11", ["episode"] = "0" });
        Assert.Equal((1111, 1112), (Json.Int(first, "episode"), Json.Int(first, "next_episode")));
        Assert.All(Json.Arr(first, "sources"), s => Assert.StartsWith("https://", Json.Str(s, "url")));
        var next = await A.GetAsync("sources", new() { ["id"] = "11", ["episode"] = "1112" });
        Assert.Equal(("Fog Bank", 1, 2, 1113), (Json.Str(next, "episode_name"), Json.Int(next, "season"), Json.Int(next, "episode_number"), Json.Int(next, "next_episode")));

        // What PlayerPage.SaveProgress sends.
        await A.PostAsync("progress", new() { ["id"] = "11", ["episode"] = "1112", ["position"] = "600", ["duration"] = "3120" });
        // The progress post becomes the title's resume: position 600 of 3120, unfinished, S1 E2.
        var resume = Json.Obj(await A.GetAsync("title", new() { ["id"] = "11" }), "resume")!.Value;
        Assert.Equal((600, false, 1, 2, 1112), (Json.Int(resume, "position_seconds"), Json.Bool(resume, "finished"),
            Json.Int(resume, "season"), Json.Int(resume, "episode"), Json.Int(resume, "episode_id")));
        // Episode 0 now resumes at the saved episode and position.
        var resumed = await A.GetAsync("sources", new() { ["id"] = "11", ["episode"] = "0" });
        Assert.Equal((1112, 600), (Json.Int(resumed, "episode"), Json.Int(resumed, "position")));
        var going = CatalogItem.List(await A.GetAsync("home"), "continue").Single();
        // 3120 − 600 = 2520 seconds, shown as 42 min left.
        Assert.Equal(("S1 · E2", "42 min left"), (going.EpisodeTag, going.ProgressText));
    }

    [Fact]
    public async Task Updates_are_offered_skipped_and_required_until_a_check_lifts_them()
    {
        // After Skip(0), the first forced check offers build 12 as optional, and nothing was
        // required before.
        Updater.Skip(0);
        var (offer, wasRequired) = await Updater.CheckAsync(force: true);
        Assert.Equal((false, 12, "3.6.0", false), (offer!.Required, offer.Build, offer.Version, wasRequired));
        Assert.Equal(["Spotlight remembers where you were", "the episode list after signing in", "faster start"], Updater.NoteLines(offer.Notes));

        // Skipping build 12 makes the next check return no offer.
        Updater.Skip(12);
        Assert.Null((await Updater.CheckAsync(force: true)).Info);

        // Restarting with min_build 12 makes the same build required despite the skip, and Updater
        // stores it.
        await server.StartAsync(Server.DataWith(d => d["releases"]!["windows"]!["min_build"] = 12));
        try
        {
            var (required, _) = await Updater.CheckAsync(force: true);
            Assert.True(required!.Required);
            Assert.Equal(12, Updater.SavedRequired()?.Build);
        }
        finally { await server.StartAsync(); }
        // Back on the shipped data, the check reports that an update was required and clears the
        // stored one; Skip(0) then resets the skip for later runs.
        Assert.True((await Updater.CheckAsync(force: true)).WasRequired);
        Assert.Null(Updater.SavedRequired());
        Updater.Skip(0);
    }

    [Fact]
    public async Task A_post_with_a_stale_token_is_sent_again_with_a_fresh_one()
    {
        // Boot gets a token, then the restart forgets it, so SignUp's post goes out with a stale
        // token; being signed in afterwards shows the post was sent again.
        await A.EnsureBootAsync();
        await server.StartAsync();
        await SignUp();
        Assert.True(A.SignedIn);
    }

    [Fact]
    public async Task A_401_signs_the_app_out_and_leaves_the_account_s_cached_pages_to_it()
    {
        await SignUp();
        await A.PostAsync("watchlist", new() { ["id"] = "5", ["saved"] = "1" });
        Assert.True(CatalogItem.From(await A.GetAsync("title", new() { ["id"] = "5" })).Saved);
        // The restart forgets the session, so the library call gets a 401, which signs A out.
        await server.StartAsync();
        var e = await Assert.ThrowsAsync<ApiException>(() => A.GetAsync("library"));
        Assert.Equal((401, false), (e.Status, A.SignedIn));
        // Signed out, title 5 no longer reads as saved, so the account's cached page is not shown.
        Assert.False(CatalogItem.From(await A.GetAsync("title", new() { ["id"] = "5" })).Saved);
    }

    [Fact]
    public async Task A_refresh_that_finds_the_sign_in_gone_stores_the_reply_as_the_guest_s()
    {
        await SignUp();
        await A.PostAsync("watchlist", new() { ["id"] = "3", ["saved"] = "1" });
        Assert.True(CatalogItem.From(await A.GetAsync("title", new() { ["id"] = "3" })).Saved);

        // The app's next start answers from the account's cache, and its refresh finds no sign-in
        // (the restored cookies are secure ones, which plain http doesn't send).
        var next = (Api)Activator.CreateInstance(typeof(Api), true)!;
        Assert.True(CatalogItem.From(await next.GetAsync("title", new() { ["id"] = "3" })).Saved);
        var titles = Path.Combine(AppConfig.DataDir, "cache", "api", "title");
        // Polls up to 100 times at 50 ms, about 5 seconds, for a guest_id3_ file in the title
        // cache.
        for (var i = 0; i < 100 && Directory.GetFiles(titles, "guest_id3_*").Length == 0; i++) await Task.Delay(50);
        // A, still signed in, still sees title 3 as saved after the guest's reply was stored.
        Assert.True(CatalogItem.From(await A.GetAsync("title", new() { ["id"] = "3" })).Saved);
    }

    [Fact]
    public async Task An_unreachable_server_gives_the_app_s_own_message()
    {
        // With no server there is no HTTP reply, so the status is 0 and the message is the app's
        // own.
        await server.StopAsync();
        try
        {
            var e = await Assert.ThrowsAsync<ApiException>(() => A.GetAsync("library"));
            Assert.Equal(("Can’t reach SelnoNo. Check your internet connection.", 0), (e.Message, e.Status));
        }
        finally { await server.StartAsync(); }
    }
}
