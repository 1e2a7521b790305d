using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ElriLor.Windows.Services;

/// <summary>
/// Talks to SelnoNo's mobile endpoint (mobile.php?action=…); every reply is {ok,data} or {ok,error}.
/// The session cookies are kept on disk, so you stay signed in between visits.
/// </summary>
public sealed class Api
{
    /// <summary>
    /// One client for the whole app, so the cookie jar, CSRF token and signed-in state are shared
    /// by every screen.
    /// </summary>
    public static Api Shared { get; } = new();

    public event EventHandler? AccountChanged;

    private readonly HttpClient http;
    private readonly CookieContainer cookies = new();
    private readonly Uri site = new(AppConfig.SiteUrl);
    private readonly SemaphoreSlim bootLock = new(1, 1);
    /// <summary>
    /// Maps a cache file to the time its background refresh began, so repeated opens within a
    /// minute start only one request.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> revalidating = new();
    /// <summary>
    /// Empty means no bootstrap has answered yet, or the token was dropped after a 401 or 403;
    /// EnsureBootAsync uses that to know it must fetch again.
    /// </summary>
    private string csrf = "";
    private string? savedKey;

    public JsonElement? User { get; private set; }
    public bool SignedIn => User is { ValueKind: JsonValueKind.Object };
    public string UserName => SignedIn ? Json.Str(User!.Value, "name") : "";
    public string UserEmail => SignedIn ? Json.Str(User!.Value, "email") : "";
    public bool RegistrationOpen { get; private set; } = true;

    private Api()
    {
        var handler = new HttpClientHandler
        {
            CookieContainer = cookies, UseCookies = true,
            AutomaticDecompression = DecompressionMethods.All
        };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(AppConfig.UserAgent);
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        RestoreCookies();
    }

    private static string CookieFile => Path.Combine(AppConfig.DataDir, "session.cookies");

    /// <summary>
    /// Each line is name, value, path, domain and optional UTC ticks, separated by tabs; lines with
    /// fewer than four fields are skipped.
    /// </summary>
    private void RestoreCookies()
    {
        try
        {
            if (!File.Exists(CookieFile)) return;
            foreach (var line in File.ReadAllLines(CookieFile))
            {
                var p = line.Split('\t');
                if (p.Length < 4) continue;
                var c = new Cookie(p[0], p[1], p[2], p[3]) { Secure = true, HttpOnly = true };
                // Zero or unparsable ticks leave Expires at default, which is kept as a session
                // cookie instead of being treated as expired.
                if (p.Length > 4 && long.TryParse(p[4], out var ticks) && ticks > 0)
                    c.Expires = new DateTime(ticks, DateTimeKind.Utc);
                if (c.Expires == default || c.Expires > DateTime.UtcNow) cookies.Add(c);
            }
        }
        catch { /* a corrupt session file just means signing in again */ }
    }

    /// <summary>
    /// Runs after every reply, so a cookie the server rotates is on disk before the next call.
    /// </summary>
    private void SaveCookies()
    {
        try
        {
            var lines = cookies.GetCookies(site).Cast<Cookie>()
                .Select(c => string.Join('\t', c.Name, c.Value, c.Path, c.Domain,
                    c.Expires == default ? "0" : c.Expires.ToUniversalTime().Ticks.ToString()));
            File.WriteAllLines(CookieFile, lines);
        }
        catch { }
    }

    /// <summary>Fetches the signed-in state and CSRF token once per session.</summary>
    public async Task EnsureBootAsync()
    {
        // Fast path without the lock; the second check inside the lock stops two callers from both
        // bootstrapping.
        if (csrf.Length > 0) return;
        await bootLock.WaitAsync();
        try { if (csrf.Length == 0) await SendAsync("bootstrap", null, false); }
        finally { bootLock.Release(); }
    }

    // ───────────────────────────── cache ─────────────────────────────

    // The last good reply for each show / episode / catalog page, so reopening one is instant.
    private static readonly HashSet<string> Cacheable = new(StringComparer.Ordinal)
    { "home", "title", "people", "trailer", "filters", "catalog", "spotlight", "episodes" };

    private static readonly string apiDir = Path.Combine(AppConfig.DataDir, "cache", "api");
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private static string KeyFile => Path.Combine(AppConfig.DataDir, "cache", "user.key");

    private string UserKey
    {
        get
        {
            // Until the first answer arrives assume the stored key (signed-in or guest),
            // so the cached pages of that account are used.
            if (csrf.Length == 0 && User == null)
            {
                // Read once and kept in savedKey; a missing or unreadable file falls back to the
                // guest cache.
                try { savedKey ??= File.Exists(KeyFile) ? File.ReadAllText(KeyFile).Trim() : "guest"; }
                catch { savedKey = "guest"; }
                return savedKey.Length > 0 ? savedKey : "guest";
            }
            var id = SignedIn ? Json.Str(User!.Value, "id") : "";
            // Account ids get a "u" prefix, so a user key can never equal "guest".
            var fresh = id.Length > 0 ? $"u{id}" : "guest";
            // The key file is rewritten only when the account changes, so the next start reads
            // that account's cache before any reply arrives.
            if (fresh != savedKey)
            {
                savedKey = fresh;
                try { Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!); File.WriteAllText(KeyFile, fresh); }
                catch { }
            }
            return fresh;
        }
    }

    private string CacheFile(string action, Dictionary<string, string> p)
    {
        // Empty values are dropped and keys sorted ordinally, so {b=2,a=1} and {a=1,b=2,c=""} both
        // hash "a=1&b=2" and share one file.
        var raw = string.Join("&", p.Where(kv => kv.Value.Length > 0).OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => $"{kv.Key}={kv.Value}"));
        // Only the first 16 hex characters of the SHA-1 are kept, 64 bits, which is enough to tell
        // one page's parameters from another's.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 16);
        // Each show's cached pages carry its id, so changing that title in your library
        // can evict exactly those files.
        var title = p.TryGetValue("id", out var tid) && tid.Length > 0 ? $"_id{tid}_" : "_";
        return Path.Combine(apiDir, action, UserKey + title + hash + ".json");
    }

    private static JsonElement? ReadCache(string file)
    {
        try
        {
            var fi = new FileInfo(file);
            // Files older than seven days count as missing, so the caller fetches them live.
            if (!fi.Exists || DateTime.UtcNow - fi.LastWriteTimeUtc > MaxAge) return null;
            return JsonDocument.Parse(File.ReadAllText(file)).RootElement.Clone();
        }
        catch { return null; }
    }

    private static void WriteCache(string file, JsonElement data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Written to a .tmp file and then moved over the target, so a reader never sees a
            // half-written reply.
            File.WriteAllText(file + ".tmp", data.GetRawText());
            File.Move(file + ".tmp", file, true);
        }
        catch { }
    }

    /// <summary>Drops the home page and this show's cached pages after we change your library.</summary>
    private void Invalidate(Dictionary<string, string>? p)
    {
        try
        {
            var home = Path.Combine(apiDir, "home");
            // The home page is cleared for every account, not only the current one.
            if (Directory.Exists(home)) foreach (var f in Directory.GetFiles(home)) File.Delete(f);
            if (p?.TryGetValue("id", out var id) == true && id.Length > 0)
                foreach (var act in new[] { "title", "episodes" })
                {
                    var dir = Path.Combine(apiDir, act);
                    if (Directory.Exists(dir))
                        foreach (var f in Directory.GetFiles(dir, $"*_id{id}_*")) File.Delete(f);
                }
        }
        catch { }
    }

    /// <summary>GETs an action. Cacheable reads answer from disk at once and refresh in the background.</summary>
    public async Task<JsonElement> GetAsync(string action, Dictionary<string, string>? p = null)
    {
        p ??= new();
        // Actions outside Cacheable always go to the network.
        if (!Cacheable.Contains(action))
        {
            await EnsureBootAsync();
            return await SendAsync(action, p, false);
        }
        var file = CacheFile(action, p);
        if (ReadCache(file) is { } cached)
        {
            // The parameters are copied because the caller may change its dictionary while the
            // background refresh is still running.
            Revalidate(action, new Dictionary<string, string>(p), file);
            return cached;
        }
        await EnsureBootAsync();
        var data = await SendAsync(action, p, false);
        // The path is worked out again because the reply may have changed the account, and the
        // data then belongs under the new user key.
        if (ShouldStore(action, data)) WriteCache(CacheFile(action, p), data);
        return data;
    }

    // Replies still waiting for a trailer or the cast, and trailer lookups that came back empty,
    // are not cached.
    private static bool ShouldStore(string action, JsonElement d) =>
        !Json.Bool(d, "trailer_pending") && !Json.Bool(d, "people_pending") &&
        !(action == "trailer" && Json.Str(d, "trailer").Length == 0);

    private void Revalidate(string action, Dictionary<string, string> p, string file)
    {
        // A refresh that started less than 60 seconds ago is not repeated; after that a new one
        // may run even if the old one never ended.
        if (revalidating.TryGetValue(file, out var began) && DateTime.UtcNow - began < TimeSpan.FromSeconds(60)) return;
        revalidating[file] = DateTime.UtcNow;
        _ = Task.Run(async () =>
        {
            try
            {
                await EnsureBootAsync();
                var data = await SendAsync(action, p, false);
                // As in GetAsync, the path is worked out again in case the reply changed the account.
                if (ShouldStore(action, data)) WriteCache(CacheFile(action, p), data);
            }
            catch { /* refreshed silently; the stale copy stays on screen */ }
        });
    }

    /// <summary>POSTs an action; your CSRF token is inserted automatically, and a stale token is redone once.</summary>
    public async Task<JsonElement> PostAsync(string action, Dictionary<string, string>? p = null)
    {
        // Cleared before the write so a reader in the meantime can't pick up the old page, and
        // again in finally so a refresh that finished during the write is dropped too.
        Invalidate(p);
        // Lets every page refresh at once after a change, without waiting out the 60-second
        // window.
        revalidating.Clear();
        await EnsureBootAsync();
        try { return await SendAsync(action, p, true); }
        catch (ApiException e) when (e.Status == 403)
        {
            // Retried once with a fresh token; a second 403 goes to the caller.
            csrf = "";
            await EnsureBootAsync();
            return await SendAsync(action, p, true);
        }
        finally { Invalidate(p); }
    }

    private async Task<JsonElement> SendAsync(string action, Dictionary<string, string>? p, bool post)
    {
        p ??= new Dictionary<string, string>();
        HttpResponseMessage resp;
        try
        {
            if (post)
            {
                var form = new Dictionary<string, string>(p) { ["action"] = action, ["csrf"] = csrf };
                resp = await http.PostAsync($"{AppConfig.MobileApi}?action={Uri.EscapeDataString(action)}",
                    new FormUrlEncodedContent(form));
            }
            else
            {
                var qs = string.Join("&", p.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));
                resp = await http.GetAsync($"{AppConfig.MobileApi}?action={Uri.EscapeDataString(action)}{(qs.Length > 0 ? "&" + qs : "")}");
            }
        }
        catch (TaskCanceledException) { throw new ApiException("SelnoNo took too long to answer. Check your connection and try again."); }
        catch (HttpRequestException) { throw new ApiException("Can’t reach SelnoNo. Check your internet connection."); }

        int code = (int)resp.StatusCode;
        var body = await resp.Content.ReadAsStringAsync();
        // Saved before the body is checked, so cookies from failed replies are kept as well.
        SaveCookies();
        JsonElement root;
        try { root = JsonDocument.Parse(body).RootElement; }
        catch { throw new ApiException($"The server sent an unexpected response (HTTP {code}). Please try again later.", code); }

        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            var msg = Json.Str(root, "error", $"Request failed (HTTP {code}).");
            // A 401 signs the client out locally and forces a new bootstrap on the next call. The
            // user key turns to guest before the token is dropped, so the old account's cached
            // pages are not served to the guest.
            if (code == 401) { User = null; _ = UserKey; csrf = ""; } // sign-in expired → guest mode
            if (code == 403) csrf = "";      // stale token → next call re-bootstraps
            throw new ApiException(msg, code);
        }
        var data = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
            ? d : JsonDocument.Parse("{}").RootElement;

        if (data.TryGetProperty("csrf", out var t) && t.ValueKind == JsonValueKind.String)
            csrf = t.GetString() ?? "";
        if (data.TryGetProperty("user", out var u))
        {
            var wasSignedIn = SignedIn;
            User = u.ValueKind == JsonValueKind.Object ? u.Clone() : null;
            // Bootstrap only sets the starting state and raises no change event.
            if (wasSignedIn != SignedIn && action != "bootstrap")
                AccountChanged?.Invoke(this, EventArgs.Empty);
        }
        if (data.TryGetProperty("registration", out var reg)) RegistrationOpen = reg.ValueKind == JsonValueKind.True;
        // Cloned so the data outlives the JsonDocument it was parsed from.
        return data.Clone();
    }

    /// <summary>Other screens call this after they change the signed-in state themselves.</summary>
    public void NotifyAccountChanged() => AccountChanged?.Invoke(this, EventArgs.Empty);
}
