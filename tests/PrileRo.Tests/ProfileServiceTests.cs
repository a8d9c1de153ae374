/*
 * Tests ProfileService's watch history, which it keeps on disk under
 * LocalApplicationData/PrileRo/profile. One test records sessions and reads them back through a
 * second instance; the other writes watch-history.json by hand and checks ranking, most watched
 * and favourite category against it.
 */
using PrileRo.Models;
using PrileRo.Services;

namespace PrileRo.Tests;

public class ProfileServiceTests
{
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrileRo", "profile");

    /// <summary>
    /// xUnit builds a new instance for each test, so the profile folder is deleted before every
    /// test and no history leaks between them.
    /// </summary>
    public ProfileServiceTests() { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }

    static StreamItem Live(int id) => new() { Kind = "live", StreamId = id, Name = "Chaîne " + id, CategoryId = "c" + id };

    [Fact]
    public void A_watch_session_is_persisted_and_series_share_one_record()
    {
        var episode = new StreamItem { Kind = "series", StreamId = 101, SeriesId = 7, Name = "Épisode 1" };
        var profile = new ProfileService();
        profile.StartWatching(Live(1));
        profile.StartWatching(episode);
        profile.StopWatching();

        var reloaded = new ProfileService();
        var otherEpisode = new StreamItem { Kind = "series", StreamId = 102, SeriesId = 7 };
        // Live 2 was never watched, so only 1 comes back; episode 102 was never opened but shares
        // series 7's record with episode 101, so it counts as recent.
        Assert.Equal(new[] { 1 }, reloaded.Recent(new[] { Live(1), Live(2) }).Select(x => x.StreamId));
        Assert.Single(reloaded.Recent(new[] { otherEpisode }));
    }

    [Fact]
    public void Rank_most_watched_and_favourite_category_follow_the_history()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "watch-history.json"), """
        {
          "live:1": { "Kind": "live", "StreamId": 1, "Seconds": 9, "OpenCount": 1, "Last": 900 },
          "live:2": { "Kind": "live", "StreamId": 2, "Seconds": 100, "OpenCount": 1, "Last": 100 },
          "live:3": { "Kind": "live", "StreamId": 3, "Seconds": 100, "OpenCount": 3, "Last": 50 },
          "live:4": { "Kind": "live", "StreamId": 4, "Seconds": 50, "OpenCount": 9, "Last": 800, "CategoryId": "sport" },
          "series:10": { "Kind": "series", "SeriesId": 10, "Seconds": 100, "OpenCount": 1, "CategoryId": "drame" },
          "series:11": { "Kind": "series", "SeriesId": 11, "Seconds": 9, "OpenCount": 3, "CategoryId": "comedie" }
        }
        """);
        var profile = new ProfileService();
        // Live items 1 to 5: item 5 has no record, and the series records never match a live item.
        var all = Enumerable.Range(1, 5).Select(Live).ToList();

        // Seconds before opens, opens before recency; an unknown item comes last.
        Assert.Equal(new[] { 3, 2, 4, 1, 5 }, profile.Rank(all).Select(x => x.StreamId));
        // Under 10 seconds is left out; equal seconds go to the most recent.
        Assert.Equal(new[] { 2, 3, 4 }, profile.MostWatched(all).Select(x => x.StreamId));
        // 9 s and 3 opens (189) beat 100 s and 1 open (160); other kinds don't count.
        Assert.Equal("comedie", profile.FavoriteCategory("series"));
        // sport is the only live record with a category, so it wins.
        Assert.Equal("sport", profile.FavoriteCategory("live"));
    }
}
