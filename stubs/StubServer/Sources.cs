// Part of the stand-in server (see StubServer.cs): the public sources of channel logos, team
// badges, flags and event artwork, answering from stubs/data/sources.json, and the image hosts
// that its addresses name.
using System.Text.Json.Nodes;

namespace PrileRo.Stubs;

public sealed partial class StubServer
{
    const string FootballLogos = "/luukhopman/football-logos/master/";

    void AddSources()
    {
        var data = JsonNode.Parse(Data("sources.json"))!;
        var channels = data["channels"]!.ToJsonString();
        var logos = data["logos"]!.ToJsonString();
        Add("iptv-org.github.io", r => r.Path switch { "/api/channels.json" => StubResponse.Json(channels), "/api/logos.json" => StubResponse.Json(logos), _ => null });
        Add("en.wikipedia.org", r => r.Path == "/w/api.php" ? Search(r, data["wikipedia"]!.AsArray(), 0, (page, e) => { if (e["thumbnail"] is { } t) page["thumbnail"] = new JsonObject { ["source"] = t.DeepClone() }; }) : null);
        Add("commons.wikimedia.org", r => r.Path == "/w/api.php" ? Search(r, data["commons"]!.AsArray(), 6, (page, e) => page["imageinfo"] = new JsonArray(new JsonObject { ["thumburl"] = e["image"]!.DeepClone(), ["url"] = e["image"]!.DeepClone() })) : null);
        var flags = Strings(data["flags"]);
        Add("flagcdn.com", r => r.Path.StartsWith("/w320/") && r.Path.EndsWith(".png") && flags.Contains(r.Path[6..^4]) ? Image : null);
        var files = Strings(data["footballLogos"]);
        Add("api.github.com", r => r.Path == "/repos/luukhopman/football-logos/git/trees/master" ? Tree(files) : null);
        Add("raw.githubusercontent.com", r => r.Path.StartsWith(FootballLogos) && files.Contains(Uri.UnescapeDataString(r.Path[FootballLogos.Length..])) ? Image : null);
        var events = data["events"]!.AsArray();
        Add("www.thesportsdb.com", r =>
        {
            if (r.Path != "/api/v1/json/123/searchevents.php") return null;
            var found = events.Where(e => string.Equals((string?)e!["strEvent"], r.Param("e"), StringComparison.OrdinalIgnoreCase)).Select(e => e!.DeepClone()).ToArray();
            return StubResponse.Json(new JsonObject { ["event"] = found.Length == 0 ? null : new JsonArray(found) }.ToJsonString());
        });
        var images = Urls(data).ToHashSet();
        foreach (var host in images.Select(u => new Uri(u).Host).Distinct()) Add(host, r => images.Contains("https://" + r.Host + r.Path) ? Image : null);
    }

    static HashSet<string> Strings(JsonNode? list) => list!.AsArray().Select(x => (string)x!).ToHashSet();

    static IEnumerable<string> Urls(JsonNode? node) => node switch
    {
        JsonObject o => o.SelectMany(p => Urls(p.Value)),
        JsonArray a => a.SelectMany(Urls),
        JsonValue v when v.TryGetValue<string>(out var s) && s.StartsWith("https://") => [s],
        _ => []
    };

    /// <summary>
    /// MediaWiki's generator=search: an entry matches when every word of gsrsearch occurs in its
    /// title or text, ignoring case; entries with more of the words in their title rank first.
    /// </summary>
    static StubResponse Search(StubRequest r, JsonArray entries, int ns, Action<JsonObject, JsonNode> media)
    {
        var words = (r.Param("gsrsearch") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool Has(JsonNode e, string field, string w) => ((string?)e[field] ?? "").Contains(w, StringComparison.OrdinalIgnoreCase);
        // Hits come from plain substring tests, ordered only by title word count, unlike
        // MediaWiki's search, which ranks by its own relevance score.
        var hits = entries.Select((e, i) => (Entry: e!, Id: 1000 * (ns + 1) + i))
            .Where(x => words.All(w => Has(x.Entry, "title", w) || Has(x.Entry, "text", w)))
            .OrderByDescending(x => words.Count(w => Has(x.Entry, "title", w)))
            .Take(int.TryParse(r.Param("gsrlimit"), out var limit) ? limit : 10).ToList();
        if (hits.Count == 0) return StubResponse.Json("{\"batchcomplete\":\"\"}");
        var pages = new JsonObject();
        for (var rank = 0; rank < hits.Count; rank++)
        {
            // Page ids are made up as 1000 × (ns + 1) + position: the third Commons entry (ns 6)
            // gets 7002.
            var page = new JsonObject { ["pageid"] = hits[rank].Id, ["ns"] = ns, ["title"] = (string?)hits[rank].Entry["title"], ["index"] = rank + 1 };
            media(page, hits[rank].Entry);
            pages[hits[rank].Id.ToString()] = page;
        }
        return StubResponse.Json(new JsonObject { ["batchcomplete"] = "", ["query"] = new JsonObject { ["pages"] = pages } }.ToJsonString());
    }

    /// <summary>A git tree listing, recursive: each folder of the files, then the files.</summary>
    static StubResponse Tree(IEnumerable<string> files)
    {
        // The tree is always recursive with only path and type per entry, unlike GitHub, which
        // lists one level unless recursive is asked for and adds sha, mode and url.
        var folders = files.SelectMany(f => { var parts = f.Split('/'); return Enumerable.Range(1, parts.Length - 1).Select(n => string.Join('/', parts[..n])); }).Distinct();
        var tree = folders.Select(f => new JsonObject { ["path"] = f, ["type"] = "tree" }).Concat(files.Select(f => new JsonObject { ["path"] = f, ["type"] = "blob" }));
        return StubResponse.Json(new JsonObject { ["sha"] = "master", ["tree"] = new JsonArray(tree.ToArray<JsonNode>()), ["truncated"] = false }.ToJsonString());
    }
}
