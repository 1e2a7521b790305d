// Stand-in for the site's mobile API (api/mobile.php?action=…), which is not on this machine.
// Written from the app's own calls (src/Services/Api.cs, Updater.cs and the pages; shared/mobile-api.md
// lists them). Every answer is computed from data.json and from what each account does; accounts,
// sessions, tokens and everything they did are kept in memory only, so a restart forgets them.
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MobileApiStandIn;

public static class StandIn
{
    /// <summary>The server on the addresses given by --urls, answering from --data (default: the data.json beside it).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var site = new Site(Catalog.Load(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
        app.Map("/api/mobile.php", site.HandleAsync);
        return app;
    }
}

/// <summary>An error reply: {"ok":false,"error":message} with its HTTP status.</summary>
sealed class Fail(int status, string message) : Exception(message)
{
    public int Status => status;
}

sealed class Session
{
    public string Csrf = Site.Token();
    public Account? User;
}

sealed class Progress
{
    public int Position, Duration;
    public bool Finished;
    /// <summary>Order of the last change, across all accounts.</summary>
    public long Seq;
    public DateTime At;
}

sealed class Account
{
    public readonly int Id;
    public readonly string Name, Email;
    readonly byte[] salt = RandomNumberGenerator.GetBytes(16), hash;
    /// <summary>Saved titles, the newest first.</summary>
    public readonly List<int> Watchlist = [];
    public readonly HashSet<int> Likes = [];
    /// <summary>Keyed by title and episode id (0 for a movie).</summary>
    public readonly Dictionary<(int Title, int Episode), Progress> Progress = [];
    public readonly HashSet<(int Title, int Episode)> Watched = [];

    public Account(int id, string name, string email, string password)
    {
        Id = id; Name = name; Email = email;
        hash = Hash(password);
    }

    byte[] Hash(string password) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
    public bool Checks(string password) => CryptographicOperations.FixedTimeEquals(Hash(password), hash);
    public JsonObject Json() => new() { ["id"] = Id, ["name"] = Name, ["email"] = Email };
}

sealed class Site
{
    const int CatalogPage = 6;      // small, so that the small catalog still comes in pages
    const int SpotlightPage = 20;
    static readonly HashSet<string> PostOnly = ["login", "register", "logout", "watchlist", "like", "progress", "mark_watched"];

    readonly Catalog data;
    readonly DateOnly today;
    readonly object gate = new();
    readonly Dictionary<string, Session> sessions = [];
    readonly List<Account> accounts = [];
    long seq;

    public Site(Catalog data)
    {
        this.data = data;
        today = data.Today;
    }

    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public async Task HandleAsync(HttpContext ctx)
    {
        var p = ctx.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
        var post = HttpMethods.IsPost(ctx.Request.Method);
        if (post && ctx.Request.HasFormContentType)
            foreach (var f in await ctx.Request.ReadFormAsync()) p[f.Key] = f.Value.ToString();
        JsonObject reply;
        var status = 200;
        lock (gate)
        {
            try { reply = new JsonObject { ["ok"] = true, ["data"] = Answer(Str(p, "action"), post, p, SessionOf(ctx)) }; }
            catch (Fail f) { status = f.Status; reply = new JsonObject { ["ok"] = false, ["error"] = f.Message }; }
        }
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(reply.ToJsonString());
    }

    /// <summary>The session of the request's cookie; a new one, with a new cookie, when it has none the server knows.</summary>
    Session SessionOf(HttpContext ctx)
    {
        if (ctx.Request.Cookies.TryGetValue("sid", out var sid) && sessions.TryGetValue(sid, out var known)) return known;
        sid = Token();
        var s = sessions[sid] = new Session();
        ctx.Response.Cookies.Append("sid", sid, new CookieOptions
        { HttpOnly = true, Path = "/", SameSite = SameSiteMode.Lax, Expires = DateTimeOffset.UtcNow.AddDays(30) });
        return s;
    }

    JsonObject Answer(string action, bool post, Dictionary<string, string> p, Session s)
    {
        if (PostOnly.Contains(action))
        {
            if (!post) throw new Fail(405, "This action needs a POST.");
            if (Str(p, "csrf") != s.Csrf) throw new Fail(403, "Your session expired. Please try again.");
        }
        return action switch
        {
            "bootstrap" => Boot(s),
            "login" => Login(s, p),
            "register" => Register(s, p),
            "logout" => SignIn(s, null),
            "home" => Home(s.User),
            "spotlight" => new JsonObject
            {
                ["items"] = Items(data.Titles.Where(t => t.Backdrop.Length > 0).OrderByDescending(t => t.Rating).ThenBy(t => t.Id)
                    .Skip(Math.Max(0, Int(p, "page")) * SpotlightPage).Take(SpotlightPage), s.User)
            },
            "filters" => Filters(Str(p, "type")),
            "catalog" => CatalogPageOf(s.User, p),
            "title" => TitleData(s.User, Find(p)),
            "trailer" => new JsonObject { ["trailer"] = Find(p).Trailer },
            "people" => People(Find(p)),
            "episodes" => Episodes(s.User, Find(p), Int(p, "season")),
            "library" => Library(Need(s)),
            "watchlist" => SetSaved(Need(s), Find(p), Str(p, "saved") == "1"),
            "like" => SetLiked(Need(s), Find(p), Str(p, "value") == "1"),
            "sources" => Sources(s.User, Find(p), Int(p, "episode")),
            "progress" => SaveProgress(Need(s), Find(p), p),
            "mark_watched" => MarkWatched(Need(s), Find(p), Str(p, "watched") == "1", Int(p, "episode")),
            "app_release" => Release(Str(p, "platform"), Int(p, "installed")),
            _ => throw new Fail(404, "Unknown action."),
        };
    }

    // ── accounts ──

    JsonObject Boot(Session s) => new() { ["csrf"] = s.Csrf, ["user"] = s.User?.Json(), ["registration"] = data.Registration };

    /// <summary>Signing in or out starts a new token for the session.</summary>
    JsonObject SignIn(Session s, Account? a)
    {
        s.User = a;
        s.Csrf = Token();
        return Boot(s);
    }

    JsonObject Login(Session s, Dictionary<string, string> p)
    {
        var a = accounts.FirstOrDefault(x => x.Email.Equals(Str(p, "email").Trim(), StringComparison.OrdinalIgnoreCase));
        if (a is null || !a.Checks(Str(p, "password"))) throw new Fail(401, "Wrong email or password.");
        return SignIn(s, a);
    }

    JsonObject Register(Session s, Dictionary<string, string> p)
    {
        if (!data.Registration) throw new Fail(400, "New accounts can’t be created right now.");
        string name = Str(p, "name").Trim(), email = Str(p, "email").Trim(), password = Str(p, "password");
        if (name.Length == 0) throw new Fail(422, "Enter your name.");
        if (!MailAddress.TryCreate(email, out var mail) || mail.Address != email) throw new Fail(422, "Enter a valid email address.");
        if (password.Length < 6 || password.Length > 72) throw new Fail(422, "Use a password of 6 to 72 characters.");
        if (accounts.Any(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
            throw new Fail(409, "An account with this email already exists.");
        var a = new Account(accounts.Count + 1, name, email, password);
        accounts.Add(a);
        return SignIn(s, a);
    }

    static Account Need(Session s) => s.User ?? throw new Fail(401, "Sign in first.");

    // ── titles ──

    Entry Find(Dictionary<string, string> p) =>
        data.Titles.FirstOrDefault(t => t.Id == Int(p, "id")) ?? throw new Fail(404, "This title isn’t available.");

    bool IsNew(DateOnly added) => added.DayNumber > today.DayNumber - 30;

    /// <summary>A title as every list carries it, with this account's saved and liked flags.</summary>
    JsonObject Item(Entry t, Account? a) => new()
    {
        ["id"] = t.Id, ["type"] = t.Type, ["title"] = t.Title, ["description"] = t.Description, ["year"] = t.Year,
        ["genres"] = string.Join(",", t.Genres), ["runtime"] = t.Runtime, ["rating"] = t.Rating, ["rating_count"] = t.RatingCount,
        ["poster"] = t.Poster, ["backdrop"] = t.Backdrop, ["is_new"] = IsNew(t.Added),
        ["saved"] = a?.Watchlist.Contains(t.Id) == true, ["liked"] = a?.Likes.Contains(t.Id) == true,
    };

    JsonArray Items(IEnumerable<Entry> titles, Account? a) => new(titles.Select(t => (JsonNode?)Item(t, a)).ToArray());

    /// <summary>A title with where the account is in it: a history entry, a continue-watching card.</summary>
    JsonObject Watching(Account a, (int Title, int Episode) key, Progress pr)
    {
        var t = data.Titles.First(x => x.Id == key.Title);
        var ep = t.Episodes.FirstOrDefault(e => e.Id == key.Episode);
        var item = Item(t, a);
        item["position"] = pr.Position;
        item["duration"] = pr.Duration;
        item["finished"] = pr.Finished;
        item["hidden"] = false;
        item["season"] = ep?.Season ?? 0;
        item["episode"] = ep?.Number ?? 0;
        return item;
    }

    IEnumerable<Entry> Pool(string type) => data.Titles.Where(t => type is not ("movie" or "series") || t.Type == type);

    IEnumerable<Entry> TopRated() => data.Titles.Where(t => t.Rating > 0).OrderByDescending(t => t.Rating).ThenByDescending(t => t.RatingCount);

    /// <summary>Titles that share genres with t, the most shared first.</summary>
    IEnumerable<Entry> Similar(Entry t) => data.Titles.Where(x => x.Id != t.Id && x.Genres.Intersect(t.Genres).Any())
        .OrderByDescending(x => x.Genres.Intersect(t.Genres).Count()).ThenByDescending(x => x.Rating).Take(10);

    /// <summary>Titles of a type the account hasn't saved or started, closest to the genres of those it has.</summary>
    IEnumerable<Entry> Recommended(Account? a, string type)
    {
        var seen = a is null ? [] : a.Watchlist.Concat(a.Progress.Keys.Select(k => k.Title)).ToHashSet();
        var genres = data.Titles.Where(t => seen.Contains(t.Id)).SelectMany(t => t.Genres).ToHashSet();
        return data.Titles.Where(t => t.Type == type && !seen.Contains(t.Id))
            .OrderByDescending(t => t.Genres.Count(genres.Contains)).ThenByDescending(t => t.Rating).Take(10);
    }

    /// <summary>How many accounts watched the title in the last seven days.</summary>
    int Viewers(Entry t) => accounts.Count(a => a.Progress.Any(kv => kv.Key.Title == t.Id && kv.Value.At > DateTime.UtcNow.AddDays(-7)));

    /// <summary>Each title's latest entry, the latest first.</summary>
    IEnumerable<KeyValuePair<(int Title, int Episode), Progress>> History(Account a) => a.Progress.OrderByDescending(kv => kv.Value.Seq);

    JsonObject Home(Account? a)
    {
        var all = data.Titles;
        var latest = all.OrderByDescending(t => t.Added).ThenBy(t => t.Id).ToList();
        var movies = all.Where(t => t.Type == "movie").ToList();
        var viewers = all.ToDictionary(t => t.Id, Viewers);
        var activity = viewers.Values.Any(v => v > 0);
        var day = DateTime.UtcNow.DayOfYear;
        var home = new JsonObject
        {
            ["featured"] = Items(latest.Where(t => t.Backdrop.Length > 0).Take(5), a),
            ["picks"] = Items(all.Skip(day % all.Count).Concat(all.Take(day % all.Count)).Take(8), a),
            ["trending"] = Items(all.OrderByDescending(t => viewers[t.Id]).ThenByDescending(t => t.RatingCount).Take(10), a),
            ["movies"] = Items(latest.Where(t => t.Type == "movie").Take(12), a),
            ["rec_movies"] = Items(Recommended(a, "movie"), a),
            ["rec_shows"] = Items(Recommended(a, "series"), a),
            ["continue"] = new JsonArray(a is null ? [] : History(a).DistinctBy(kv => kv.Key.Title).Where(kv => !kv.Value.Finished)
                .Take(20).Select(kv => (JsonNode?)Watching(a, kv.Key, kv.Value)).ToArray()),
            ["top10"] = Items((activity ? all.Where(t => viewers[t.Id] > 0).OrderByDescending(t => viewers[t.Id]).ThenByDescending(t => t.Rating)
                : TopRated()).Take(10), a),
            ["top10_source"] = activity ? "activity" : "rating",
            ["series"] = Items(latest.Where(t => t.Type == "series").Take(12), a),
            ["top"] = Items(TopRated().Take(10), a),
        };
        if (movies.Count > 0) home["fotd"] = Item(movies[day % movies.Count], a);
        if (a is not null && History(a).FirstOrDefault() is { Value: not null } last)
        {
            var seed = data.Titles.First(t => t.Id == last.Key.Title);
            home["because"] = new JsonObject { ["seed_title"] = seed.Title, ["items"] = Items(Similar(seed), a) };
        }
        return home;
    }

    JsonObject Filters(string type)
    {
        var pool = Pool(type).ToList();
        var genres = pool.SelectMany(t => t.Genres).Distinct().Order().ToList();
        var years = pool.Select(t => t.Year).Distinct().OrderDescending().ToList();
        var genreCounts = new JsonObject();
        foreach (var g in genres) genreCounts[g] = pool.Count(t => t.Genres.Contains(g));
        var yearCounts = new JsonObject();
        foreach (var y in years) yearCounts[y.ToString()] = pool.Count(t => t.Year == y);
        return new JsonObject
        {
            ["genres"] = new JsonArray(genres.Select(g => (JsonNode?)g).ToArray()),
            ["years"] = new JsonArray(years.Select(y => (JsonNode?)y.ToString()).ToArray()),
            ["genre_counts"] = genreCounts, ["year_counts"] = yearCounts,
        };
    }

    JsonObject CatalogPageOf(Account? a, Dictionary<string, string> p)
    {
        string q = Str(p, "q").Trim(), genre = Str(p, "genre"), year = Str(p, "year");
        var hits = Pool(Str(p, "type"))
            .Where(t => q.Length == 0 || t.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || t.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Where(t => genre.Length == 0 || t.Genres.Contains(genre, StringComparer.OrdinalIgnoreCase))
            .Where(t => year.Length == 0 || t.Year.ToString() == year);
        var sorted = (Str(p, "sort") switch
        {
            "rating" => hits.OrderByDescending(t => t.Rating).ThenByDescending(t => t.RatingCount),
            "year" => hits.OrderByDescending(t => t.Year).ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase),
            "az" => hits.OrderBy(t => t.Title, StringComparer.OrdinalIgnoreCase),
            _ => hits.OrderByDescending(t => t.Added).ThenBy(t => t.Id),
        }).ToList();
        var page = Math.Max(1, Int(p, "page"));
        return new JsonObject
        {
            ["items"] = Items(sorted.Skip((page - 1) * CatalogPage).Take(CatalogPage), a),
            ["has_more"] = page * CatalogPage < sorted.Count,
            ["total"] = sorted.Count,
        };
    }

    /// <summary>
    /// Where the account goes on in a title: its latest entry, or the next episode when that one
    /// is finished. Null when it hasn't started the title.
    /// </summary>
    (Episode? Ep, Progress? Pr)? ResumePoint(Account a, Entry t)
    {
        if (History(a).FirstOrDefault(kv => kv.Key.Title == t.Id) is not { Value: { } pr } last) return null;
        var ep = t.Episodes.FirstOrDefault(e => e.Id == last.Key.Episode);
        if (pr.Finished && ep is not null && t.Next(ep) is { } next) return (next, null);
        return (ep, pr);
    }

    JsonObject TitleData(Account? a, Entry t)
    {
        var o = Item(t, a);
        var up = t.LikesUp + accounts.Count(x => x.Likes.Contains(t.Id));
        o["episode_count"] = t.Episodes.Count();
        o["language"] = t.Language;
        o["likes"] = new JsonObject
        {
            ["mine"] = a?.Likes.Contains(t.Id) == true ? 1 : 0, ["up"] = up, ["down"] = t.LikesDown,
            ["percent"] = up + t.LikesDown > 0 ? (int)Math.Round(100.0 * up / (up + t.LikesDown)) : 0,
        };
        o["new_episodes"] = t.Episodes.Count(e => IsNew(e.Added));
        if (a is not null && ResumePoint(a, t) is var (ep, pr))
            o["resume"] = new JsonObject
            {
                ["position_seconds"] = pr?.Position ?? 0, ["finished"] = pr?.Finished ?? false,
                ["season"] = ep?.Season ?? 0, ["episode"] = ep?.Number ?? 0, ["episode_id"] = ep?.Id ?? 0,
            };
        o["seasons"] = new JsonArray(t.Seasons.Select(s => (JsonNode?)s.Number).ToArray());
        o["similar"] = Items(Similar(t), a);
        o["reviews"] = t.Reviews.DeepClone();
        o["cast"] = t.Cast.DeepClone();
        o["crew"] = t.Crew.DeepClone();
        o["trailer"] = t.Trailer;
        o["trailer_pending"] = false;
        o["people_pending"] = false;
        return o;
    }

    static JsonObject People(Entry t) => new() { ["cast"] = t.Cast.DeepClone(), ["crew"] = t.Crew.DeepClone() };

    JsonObject Episodes(Account? a, Entry t, int season)
    {
        var s = t.Seasons.FirstOrDefault(x => x.Number == season) ?? throw new Fail(404, "This season isn’t available.");
        return new JsonObject
        {
            ["items"] = new JsonArray(s.Episodes.Select(e =>
            {
                var pr = a?.Progress.GetValueOrDefault((t.Id, e.Id));
                return (JsonNode?)new JsonObject
                {
                    ["id"] = e.Id, ["number"] = e.Number, ["title"] = e.Title, ["runtime"] = e.Runtime,
                    ["watched"] = a?.Watched.Contains((t.Id, e.Id)) == true || pr?.Finished == true,
                    ["position"] = pr?.Position ?? 0, ["duration"] = pr?.Duration ?? 0,
                };
            }).ToArray()),
        };
    }

    JsonObject Sources(Account? a, Entry t, int episodeId)
    {
        Episode? ep = null;
        if (t.Type == "series")
            ep = episodeId > 0 ? t.Episodes.FirstOrDefault(e => e.Id == episodeId) ?? throw new Fail(404, "This episode isn’t available.")
                : (a is null ? null : ResumePoint(a, t)?.Ep) ?? t.Episodes.FirstOrDefault() ?? throw new Fail(404, "This episode isn’t available.");
        var pr = a?.Progress.GetValueOrDefault((t.Id, ep?.Id ?? 0));
        return new JsonObject
        {
            ["episode"] = ep?.Id ?? 0, ["next_episode"] = ep is null ? 0 : t.Next(ep)?.Id ?? 0,
            ["title"] = t.Title, ["episode_name"] = ep?.Title ?? "", ["season"] = ep?.Season ?? 0, ["episode_number"] = ep?.Number ?? 0,
            ["sources"] = (ep?.Sources ?? t.Sources).DeepClone(),
            ["position"] = pr is { Finished: false } ? pr.Position : 0,
        };
    }

    // ── the account's own actions ──

    JsonObject Library(Account a) => new()
    {
        ["history"] = new JsonArray(History(a).Select(kv => (JsonNode?)Watching(a, kv.Key, kv.Value)).ToArray()),
        ["watchlist"] = Items(a.Watchlist.Select(id => data.Titles.First(t => t.Id == id)), a),
    };

    static JsonObject SetSaved(Account a, Entry t, bool saved)
    {
        a.Watchlist.Remove(t.Id);
        if (saved) a.Watchlist.Insert(0, t.Id);
        return new JsonObject { ["saved"] = saved };
    }

    static JsonObject SetLiked(Account a, Entry t, bool liked)
    {
        if (liked) a.Likes.Add(t.Id); else a.Likes.Remove(t.Id);
        return new JsonObject { ["liked"] = liked };
    }

    /// <summary>A series' entries are kept per episode, which must be one of its own; a movie's under 0.</summary>
    static (int, int) KeyOf(Entry t, int episodeId) => t.Type != "series" ? (t.Id, 0)
        : t.Episodes.Any(e => e.Id == episodeId) ? (t.Id, episodeId) : throw new Fail(404, "This episode isn’t available.");

    Progress Touch(Progress pr)
    {
        pr.Seq = ++seq;
        pr.At = DateTime.UtcNow;
        return pr;
    }

    /// <summary>
    /// A position and duration; 90% of the duration counts as finished. An embed's start (started=1)
    /// only moves a title it already has to the front.
    /// </summary>
    JsonObject SaveProgress(Account a, Entry t, Dictionary<string, string> p)
    {
        var key = KeyOf(t, Int(p, "episode"));
        if (Str(p, "started") == "1" && a.Progress.TryGetValue(key, out var old)) Touch(old);
        else
        {
            int position = Int(p, "position"), duration = Int(p, "duration");
            a.Progress[key] = Touch(new Progress { Position = position, Duration = duration, Finished = duration > 0 && position >= duration * 0.9 });
        }
        return new JsonObject { ["saved"] = true };
    }

    JsonObject MarkWatched(Account a, Entry t, bool watched, int episodeId)
    {
        var key = KeyOf(t, episodeId);
        if (watched) a.Watched.Add(key); else a.Watched.Remove(key);
        var pr = a.Progress.GetValueOrDefault(key) ?? new Progress();
        pr.Finished = watched;
        a.Progress[key] = Touch(pr);
        return new JsonObject { ["watched"] = watched };
    }

    JsonObject Release(string platform, int installed)
    {
        if (!data.Releases.TryGetValue(platform, out var pf) || pf.Builds.Count == 0) throw new Fail(404, "No releases for this platform.");
        var newest = pf.Builds.MaxBy(b => b.Build)!;
        bool required = installed < pf.MinBuild, available = newest.Build > installed;
        var update = new JsonObject { ["required"] = required, ["available"] = available };
        if (required || available) update["release"] = JsonSerializer.SerializeToNode(newest, Catalog.Options);
        return new JsonObject { ["update"] = update };
    }

    static string Str(Dictionary<string, string> p, string key) => p.TryGetValue(key, out var v) ? v : "";
    static int Int(Dictionary<string, string> p, string key) => int.TryParse(Str(p, key), out var n) ? n : 0;
}

// ── data.json ──

sealed class Catalog
{
    public static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public bool Registration { get; init; }
    public List<Entry> Titles { get; init; } = [];
    public Dictionary<string, Platform> Releases { get; init; } = [];

    /// <summary>The catalog's own today: the latest day anything in it was added.</summary>
    public DateOnly Today => Titles.SelectMany(t => t.Episodes.Select(e => e.Added).Append(t.Added)).Max();

    public static Catalog Load(string path)
    {
        var c = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), Options)!;
        foreach (var t in c.Titles)
            foreach (var s in t.Seasons)
                foreach (var e in s.Episodes) e.Season = s.Number;
        return c;
    }
}

sealed class Entry
{
    public int Id { get; init; }
    public string Type { get; init; } = "movie";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public int Year { get; init; }
    public List<string> Genres { get; init; } = [];
    public int Runtime { get; init; }
    public double Rating { get; init; }
    public int RatingCount { get; init; }
    public string Poster { get; init; } = "";
    public string Backdrop { get; init; } = "";
    public string Language { get; init; } = "";
    public DateOnly Added { get; init; }
    public string Trailer { get; init; } = "";
    public int LikesUp { get; init; }
    public int LikesDown { get; init; }
    public JsonArray Cast { get; init; } = [];
    public JsonArray Crew { get; init; } = [];
    public JsonArray Reviews { get; init; } = [];
    /// <summary>A movie's sources; a series keeps them per episode.</summary>
    public JsonArray Sources { get; init; } = [];
    public List<Season> Seasons { get; init; } = [];

    /// <summary>Every episode in viewing order.</summary>
    public IEnumerable<Episode> Episodes => Seasons.SelectMany(s => s.Episodes);
    public Episode? Next(Episode ep) => Episodes.SkipWhile(e => e.Id != ep.Id).Skip(1).FirstOrDefault();
}

sealed class Season
{
    public int Number { get; init; }
    public List<Episode> Episodes { get; init; } = [];
}

sealed class Episode
{
    public int Id { get; init; }
    public int Number { get; init; }
    public string Title { get; init; } = "";
    public int Runtime { get; init; }
    public DateOnly Added { get; init; }
    public JsonArray Sources { get; init; } = [];
    /// <summary>Set from the season it is listed in.</summary>
    public int Season { get; set; }
}

sealed class Platform
{
    public int MinBuild { get; init; }
    public List<ReleaseInfo> Builds { get; init; } = [];
}

sealed record ReleaseInfo(string Version, int Build, string Notes, string SizeText, string DownloadUrl, string PageUrl);
