using System.Text.Json;
using ElriLor.Windows.Services;

namespace ElriLor.Windows.Models;

/// <summary>
/// One title as the API lists it: home rows, the catalog, the spotlight, the library and the
/// title page itself. Plain data read from the item's JSON.
/// </summary>
public sealed class CatalogItem
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Year { get; init; } = "";
    /// <summary>Comma-separated, e.g. "Drama,Crime".</summary>
    public string Genres { get; init; } = "";
    public string Runtime { get; init; } = "";
    /// <summary>The rating to one decimal, e.g. "8.1"; empty when unrated.</summary>
    public string RatingText { get; init; } = "";
    public int RatingCount { get; init; }
    public bool IsSeries { get; init; }
    public bool IsNew { get; init; }
    public string PosterArt { get; init; } = "";
    public string Backdrop { get; init; } = "";
    /// <summary>The landscape art of wide cards and heroes.</summary>
    public string Art => Backdrop;
    public bool Saved { get; set; }
    public bool Liked { get; set; }
    public int Position { get; init; }
    public int Duration { get; init; }
    public int Season { get; init; }
    public int Episode { get; init; }
    public bool Finished { get; init; }
    public JsonElement Raw { get; init; }

    /// <summary>How far into the title (or its episode) the viewer is, 0 to 1.</summary>
    public double Progress => Fraction(Position, Duration);
    public bool HasProgress => Position > 0 || Finished;
    public bool ShowProgress => Progress > 0 && !Finished;
    public string ProgressText => Finished ? "Watched"
        : Duration > 0 ? MinutesLeft(Position, Duration)
        : Position > 0 ? "Started" : "";
    /// <summary>"S1 · E3" for an episode in progress; empty for a movie.</summary>
    public string EpisodeTag => Season > 0 && Episode > 0 ? $"S{Season} · E{Episode}" : "";

    public string Meta => string.Join("  ·  ", new[]
    {
        IsSeries ? "Series" : "Movie", Year,
        string.Join(", ", Genres.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Take(2)),
        Runtime, RatingText.Length > 0 ? "★ " + RatingText : ""
    }.Where(s => s.Length > 0));
    public string ShortMeta => string.Join(" · ", new[] { Year, IsSeries ? "Series" : "Movie" }.Where(s => s.Length > 0));

    internal static double Fraction(int position, int duration) => duration > 0 ? Math.Clamp((double)position / duration, 0, 1) : 0;
    internal static string MinutesLeft(int position, int duration) => $"{Math.Max(1, (int)Math.Round((duration - position) / 60.0))} min left";

    public static CatalogItem From(JsonElement o)
    {
        var rating = Json.Dbl(o, "rating") ?? 0;
        var year = Json.Int(o, "year");
        var minutes = Json.Int(o, "runtime");
        return new CatalogItem
        {
            Id = Json.Int(o, "id"),
            Name = Json.Str(o, "title"),
            Description = Json.Str(o, "description"),
            Year = year > 0 ? year.ToString() : "",
            Genres = Json.Str(o, "genres"),
            Runtime = minutes <= 0 ? "" : minutes < 60 ? $"{minutes}m" : $"{minutes / 60}h {minutes % 60}m",
            RatingText = rating > 0 ? rating.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "",
            RatingCount = Json.Int(o, "rating_count"),
            IsSeries = Json.Str(o, "type") == "series",
            IsNew = Json.Bool(o, "is_new"),
            PosterArt = Json.Str(o, "poster"),
            Backdrop = Json.Str(o, "backdrop"),
            Saved = Json.Bool(o, "saved"),
            Liked = Json.Bool(o, "liked"),
            Position = Json.Int(o, "position"),
            Duration = Json.Int(o, "duration"),
            Season = Json.Int(o, "season"),
            Episode = Json.Int(o, "episode"),
            Finished = Json.Bool(o, "finished"),
            Raw = o.Clone(),
        };
    }

    /// <summary>The items of an array under key; a missing or non-array key gives an empty list.</summary>
    public static List<CatalogItem> List(JsonElement o, string key) => Json.Arr(o, key).Select(From).ToList();
}
