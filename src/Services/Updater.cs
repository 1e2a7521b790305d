/*
 * Asks the server's app_release endpoint whether a newer Windows build exists, with checks spaced
 * at least 30 minutes apart unless forced. A required release is written to a JSON file so it can
 * be shown again at startup through SavedRequired, until the installed build reaches it. Optional
 * releases are hidden when their build number matches the one stored by Skip. The static busy flag
 * makes overlapping calls return at once.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElriLor.Windows.Services;

/// <summary>In-app update check: reads the server's `update` envelope, remembers a
/// required release until a newer build is installed.</summary>
public sealed record UpdateInfo(bool Required, string Version, int Build, string Notes, string Size, string DownloadUrl, string PageUrl);

public static class Updater
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(30);
    private const string Platform = "windows";

    private static string RequiredFile => Path.Combine(AppConfig.DataDir, "update_required.json");
    private static string SkipFile => Path.Combine(AppConfig.DataDir, "update_skip.txt");

    private static DateTime last = DateTime.MinValue;
    private static bool busy;

    /// <summary>
    /// Yields null when the file is missing, empty, unreadable or already satisfied.
    /// </summary>
    public static UpdateInfo? SavedRequired()
    {
        try
        {
            if (!File.Exists(RequiredFile)) return null;
            var ri = JsonSerializer.Deserialize<UpdateInfo>(File.ReadAllText(RequiredFile));
            // A saved required release at or below the installed build is already satisfied, so
            // the file is removed.
            if (ri is null || ri.Build <= AppConfig.Build) { File.Delete(RequiredFile); return null; }
            return ri;
        }
        catch { return null; }
    }

    /// <summary>(available, required-flag-was-previously-cached). Throttled unless forced.</summary>
    public static async Task<(UpdateInfo? Info, bool WasRequired)> CheckAsync(bool force = false)
    {
        // A skipped call returns the same (null, false) pair as "nothing new".
        if (busy || (!force && DateTime.UtcNow - last < Every)) return (null, false);
        busy = true;
        try
        {
            var res = await Api.Shared.GetAsync("app_release", new() { ["platform"] = Platform, ["installed"] = AppConfig.Build.ToString() });
            last = DateTime.UtcNow;
            if (Json.Obj(res, "update") is not { } u) return (null, false);
            var release = Json.Obj(u, "release");

            if (Json.Bool(u, "required") && release is { } rel)
            {
                var ri = From(rel, true);
                try { File.WriteAllText(RequiredFile, JsonSerializer.Serialize(ri)); } catch { }
                return (ri, false);
            }
            // WasRequired tells the caller that a release earlier flagged as required is no longer
            // reported as required, since the file is deleted just after.
            bool wasRequired = File.Exists(RequiredFile);
            try { File.Delete(RequiredFile); } catch { }
            if (!Json.Bool(u, "available") || release is not { } r) return (null, wasRequired);
            var info = From(r, false);
            // Skipping hides only optional releases; the required branch above returns before this
            // check.
            return (info.Build == Skipped() ? null : info, wasRequired);
        }
        catch
        {
            // Moves the throttle window so the next check is allowed after 5 minutes instead of
            // 30: elapsed time starts at 25 minutes and reaches 30 after 5.
            last = DateTime.UtcNow - Every + TimeSpan.FromMinutes(5);
            return (null, false);
        }
        finally { busy = false; }
    }

    private static UpdateInfo From(JsonElement r, bool required) => new(
        required, Json.Str(r, "version"), Json.Int(r, "build"), Json.Str(r, "notes"), Json.Str(r, "size_text"),
        Json.Str(r, "download_url"), Json.Str(r, "page_url"));

    private static int Skipped()
    {
        // A missing or unparsable file gives 0.
        try { return File.Exists(SkipFile) && int.TryParse(File.ReadAllText(SkipFile).Trim(), out int b) ? b : 0; }
        catch { return 0; }
    }

    public static void Skip(int build) { try { File.WriteAllText(SkipFile, build.ToString()); } catch { } }

    /// <summary>Opens the https download URL, else the release page, else the site's download section.</summary>
    public static bool OpenDownload(UpdateInfo u)
    {
        string target = u.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? u.DownloadUrl : u.PageUrl;
        if (!target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) target = "https://downloads.example/web/apps.php#download-windows";
        // UseShellExecute is needed for the URL to open in the system's default handler instead of
        // being started as an executable.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); return true; }
        catch { return false; }
    }

    /// <summary>One tidy plain-text line per release-note line, prefixes cleaned.</summary>
    public static IEnumerable<string> NoteLines(string notes)
    {
        foreach (string raw in notes.Split('\n'))
        {
            // Trim also strips the \r left by splitting CRLF text on \n.
            string line = raw.Trim().TrimStart('-', '•', '*').Trim();
            if (line.Length == 0) continue;
            // Drops a leading tag, so "- Fixed: crash on start" becomes "crash on start".
            line = Regex.Replace(line, @"^(new|improved|fixed|changed)\s*[:\-–]\s*", "", RegexOptions.IgnoreCase);
            yield return line;
        }
    }
}
