/*
 * Checks how CatalogItem and EpisodeModel turn API JSON into the values screens show, using
 * hand-written JSON rather than server replies. The cases cover numbers and booleans sent as text,
 * missing or null fields, progress and status text, and list keys that are absent or don't hold
 * arrays.
 */
using System.Text.Json;
using ElriLor.Windows.Models;
using Xunit;

namespace ElriLor.Windows.Tests;

/// <summary>What the models make of the API's JSON, which every screen shows.</summary>
public sealed class ModelTests
{
    static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void A_title_reads_numbers_sent_as_text_and_builds_its_lines()
    {
        // id "7" gives 7, runtime 125 gives "2h 5m", rating "8.05" gives "8.1", 3300.0 gives 3300,
        // and is_new 1 and saved "true" both read as true.
        var t = CatalogItem.From(Parse("""
            {"id":"7","type":"series","title":"Harbor Lights","year":"2023","genres":"Drama,Crime,Mystery","runtime":125,
             "rating":"8.05","rating_count":3300.0,"is_new":1,"saved":"true","liked":false,
             "poster":"https://img.example/p.jpg","backdrop":"https://img.example/b.jpg"}
            """));
        Assert.Equal((7, "2023", "2h 5m", "8.1", 3300), (t.Id, t.Year, t.Runtime, t.RatingText, t.RatingCount));
        Assert.Equal((true, true, true, false), (t.IsSeries, t.IsNew, t.Saved, t.Liked));
        // With both poster and backdrop present, Art takes the backdrop.
        Assert.Equal("https://img.example/b.jpg", t.Art);
        // Meta joins its parts with spaced dots and shows only the first two of the three genres.
        Assert.Equal("Series  ·  2023  ·  Drama, Crime  ·  2h 5m  ·  ★ 8.1", t.Meta);
        Assert.Equal("2023 · Series", t.ShortMeta);
        // Raw keeps the JSON as sent, so id is still a string there.
        Assert.Equal("7", t.Raw.GetProperty("id").GetString());
    }

    [Fact]
    public void Missing_fields_leave_a_movie_unrated_and_undated()
    {
        // Year 0 and a null rating give empty text, runtime "45" gives "45m", a missing type means
        // a movie, and Meta drops the empty parts.
        var t = CatalogItem.From(Parse("""{"id":3,"title":"Low Tide","year":0,"rating":null,"runtime":"45"}"""));
        Assert.Equal(("", "", "45m", false), (t.Year, t.RatingText, t.Runtime, t.IsSeries));
        Assert.Equal(("Movie  ·  45m", "Movie"), (t.Meta, t.ShortMeta));
        Assert.Equal(("", "", false, false), (t.ProgressText, t.EpisodeTag, t.HasProgress, t.ShowProgress));
    }

    [Fact]
    public void A_history_entry_shows_how_far_along_it_is()
    {
        // 600 of 3000 is 0.2, and the remaining 2400 seconds show as 40 min left.
        var going = CatalogItem.From(Parse("""{"id":11,"position":600,"duration":"3000","season":1,"episode":2,"finished":false}"""));
        Assert.Equal((0.2, true, true, "40 min left", "S1 · E2"), (going.Progress, going.HasProgress, going.ShowProgress, going.ProgressText, going.EpisodeTag));

        // A finished entry reads Watched and shows no progress bar or episode tag.
        var done = CatalogItem.From(Parse("""{"id":4,"position":3000,"duration":3000,"finished":true}"""));
        Assert.Equal((true, false, "Watched", ""), (done.HasProgress, done.ShowProgress, done.ProgressText, done.EpisodeTag));

        // An embed only reports its start: position 1, no duration.
        var started = CatalogItem.From(Parse("""{"id":3,"position":1,"duration":0}"""));
        Assert.Equal((0.0, true, false, "Started"), (started.Progress, started.HasProgress, started.ShowProgress, started.ProgressText));

        // A position past the duration gives a Progress of 1.0, yet the text still says 1 min
        // left.
        var past = CatalogItem.From(Parse("""{"id":5,"position":4000,"duration":3000}"""));
        Assert.Equal((1.0, "1 min left"), (past.Progress, past.ProgressText));
    }

    [Fact]
    public void A_list_under_a_missing_or_non_array_key_is_empty()
    {
        // The featured object, the null continue, the missing picks key and a root array all give
        // empty lists.
        var d = Parse("""{"items":[{"id":1},{"id":2}],"featured":{"id":3},"continue":null}""");
        Assert.Equal([1, 2], CatalogItem.List(d, "items").Select(i => i.Id));
        Assert.Empty(CatalogItem.List(d, "featured"));
        Assert.Empty(CatalogItem.List(d, "continue"));
        Assert.Empty(CatalogItem.List(d, "picks"));
        Assert.Empty(CatalogItem.List(Parse("[]"), "items"));
    }

    [Fact]
    public void An_episode_s_status_line_is_watched_time_left_or_its_runtime()
    {
        // watched 1 reads as true and wins over the partial position.
        var watched = EpisodeModel.From(Parse("""{"id":"1111","number":"1","title":"Landfall","watched":1,"position":3000,"duration":3120,"runtime":52}"""));
        Assert.Equal((1111, 1, "Landfall", true, "Watched"), (watched.Id, watched.Number, watched.Name, watched.Watched, watched.State));

        // 3120 − 600 = 2520 seconds, shown as 42 min left.
        var going = EpisodeModel.From(Parse("""{"id":1112,"number":2,"watched":false,"position":600,"duration":3120,"runtime":52}"""));
        Assert.Equal((false, "42 min left"), (going.Watched, going.State));
        Assert.Equal(600.0 / 3120, going.Progress, 6);

        // Without a title or progress, Name is empty and the state falls back to the runtime.
        var fresh = EpisodeModel.From(Parse("""{"id":1113,"number":3,"runtime":"52"}"""));
        Assert.Equal(("", "52 min", 0.0), (fresh.Name, fresh.State, fresh.Progress));
    }
}
