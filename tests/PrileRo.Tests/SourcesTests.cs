using PrileRo.Services;
using PrileRo.Stubs;

namespace PrileRo.Tests;

public class WebLogoServiceTests(StubFixture fixture) : StubTests(fixture)
{
    /// <summary>
    /// Same name, other category: Nationale 1 is found under TUNISIE but not FRANCE, and BBC One
    /// Extra only when the category gives UK, so the category's country narrows the match.
    /// </summary>
    [Theory]
    [InlineData("BBC One HD", "UK | ENGLISH", "https://i.imgur.com/bbcone.png")]
    [InlineData("Sport TV", "ITALIA", "https://i.imgur.com/sporttv-it.png")]
    [InlineData("Nationale 1", "TUNISIE", "https://i.imgur.com/watania1.png")]
    [InlineData("Nationale 1", "FRANCE", null)]
    [InlineData("BBC One Extra", "UK", "https://i.imgur.com/bbcone.png")]
    [InlineData("BBC One Extra", null, null)]
    public async Task FindStructuredAsync_matches_names_countries_and_formats(string name, string? category, string? logo)
        => Assert.Equal(logo, await new WebLogoService().FindStructuredAsync(name, category));

    [Fact]
    public async Task FindAsync_falls_back_to_wikipedia_then_commons_and_asks_once()
    {
        var logos = new WebLogoService();
        string?[] expected = ["https://upload.wikimedia.org/wikipedia/en/echorouk-tv.png", "https://upload.wikimedia.org/wikipedia/commons/ennahar-tv-logo.png", null];
        string[] names = ["Echorouk TV", "Ennahar TV", "Chaîne Fantôme"];
        foreach (var (name, logo) in names.Zip(expected)) Assert.Equal(logo, await logos.FindAsync(name, "ALGERIE"));
        // The second round must be answered without any request, so the miss for Chaîne Fantôme is
        // kept along with the two hits.
        var asked = Stub.Requests.Count;
        foreach (var (name, logo) in names.Zip(expected)) Assert.Equal(logo, await logos.FindAsync(name, "ALGERIE"));
        Assert.Equal(asked, Stub.Requests.Count);
    }

    [Fact]
    public async Task A_lookup_cut_off_by_the_network_is_asked_again()
    {
        var logos = new WebLogoService();
        // While Offline the stub closes each tunnel before it opens; the null from that failure
        // must not be kept, or the second call would give null too.
        Stub.Offline = true;
        Assert.Null(await logos.FindAsync("TF1", "FRANCE"));
        Stub.Offline = false;
        Assert.Equal("https://i.imgur.com/tf1.png", await logos.FindAsync("TF1", "FRANCE"));
    }
}

public class TeamLogoServiceTests(StubFixture fixture) : StubTests(fixture)
{
    [Theory]
    [InlineData("Brazil U20", "flagcdn.com", "/w320/br.png")]
    [InlineData("Man Utd", "raw.githubusercontent.com", "/luukhopman/football-logos/master/logos/England%20-%20Premier%20League/Manchester%20United.png")]
    [InlineData("Club Africain", "upload.wikimedia.org", "/wikipedia/commons/club-africain-logo.png")]
    [InlineData("Stade Tunisien", "upload.wikimedia.org", "/wikipedia/en/stade-tunisien.png")]
    public async Task FindAsync_downloads_the_badge_from_the_first_source_that_has_it(string team, string host, string path)
    {
        // Served records the raw path with an empty query, so the football-logos case expects the
        // percent-encoded file name, and Man Utd must be looked up as Manchester United.
        var asked = Stub.Requests.Count;
        var file = await new TeamLogoService().FindAsync(team);
        Assert.True(File.Exists(file));
        Assert.Contains(new Served(host, path, ""), Stub.Requests.Skip(asked));
    }

    [Fact]
    public async Task A_found_team_is_not_asked_again_and_a_one_letter_name_gives_null()
    {
        var teams = new TeamLogoService();
        var file = await teams.FindAsync("France W");
        // Counted after the first lookup, so both the cached France W and the one-letter X must
        // cost no request.
        var asked = Stub.Requests.Count;
        Assert.Equal(file, await teams.FindAsync("France W"));
        Assert.Null(await teams.FindAsync("X"));
        Assert.Equal(asked, Stub.Requests.Count);
    }
}

public class SportsArtworkServiceTests(StubFixture fixture) : StubTests(fixture)
{
    [Theory]
    [InlineData("Arsenal v Chelsea (HD)", "Arsenal%20vs%20Chelsea", "https://www.thesportsdb.com/images/media/event/thumb/arsenal-chelsea.jpg")]
    [InlineData("Real Madrid vs Barcelona", "Real%20Madrid%20vs%20Barcelona", "https://www.thesportsdb.com/images/media/event/fanart/real-barcelona.jpg")]
    [InlineData("Lyon v Marseille", "Lyon%20vs%20Marseille", "https://www.thesportsdb.com/images/media/event/banner/lyon-marseille.jpg")]
    public async Task The_event_is_asked_as_a_vs_b_and_a_hit_is_kept(string name, string asked, string artwork)
    {
        var sports = new SportsArtworkService();
        Assert.Equal(artwork, await sports.FindEventArtworkAsync(name));
        Assert.Equal(artwork, await sports.FindEventArtworkAsync(name));
        // Reset leaves Stub.Requests alone, so it spans the whole run; a single matching query
        // proves the second call was answered from what was kept, with v turned into vs and (HD)
        // dropped.
        Assert.Single(Stub.Requests, r => r.Query == "e=" + asked);
    }

    [Fact]
    public async Task A_miss_is_asked_again()
    {
        var sports = new SportsArtworkService();
        Assert.Null(await sports.FindEventArtworkAsync("Nantes v Lens"));
        Assert.Null(await sports.FindEventArtworkAsync("Nantes v Lens"));
        // Two requests for one name show that a miss is not kept.
        Assert.Equal(2, Stub.Requests.Count(r => r.Query == "e=Nantes%20vs%20Lens"));
    }
}
