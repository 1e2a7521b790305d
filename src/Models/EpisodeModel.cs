using System.Text.Json;
using ElriLor.Windows.Services;

namespace ElriLor.Windows.Models;

/// <summary>One episode of a season, as the episodes call lists it.</summary>
public sealed class EpisodeModel
{
    public int Id { get; init; }
    public int Number { get; init; }
    public string Name { get; init; } = "";
    /// <summary>The status line: watched, time left, or the runtime.</summary>
    public string State { get; init; } = "";
    public bool Watched { get; init; }
    /// <summary>0 to 1.</summary>
    public double Progress { get; init; }

    public static EpisodeModel From(JsonElement o)
    {
        var position = Json.Int(o, "position");
        var duration = Json.Int(o, "duration");
        var minutes = Json.Int(o, "runtime");
        var watched = Json.Bool(o, "watched");
        return new EpisodeModel
        {
            Id = Json.Int(o, "id"),
            Number = Json.Int(o, "number"),
            Name = Json.Str(o, "title"),
            Watched = watched,
            Progress = CatalogItem.Fraction(position, duration),
            State = watched ? "Watched"
                : position > 0 && duration > 0 ? CatalogItem.MinutesLeft(position, duration)
                : minutes > 0 ? $"{minutes} min" : "",
        };
    }
}
