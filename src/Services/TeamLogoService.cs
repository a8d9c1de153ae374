/*
 * Resolves a team name to a local PNG badge path. FindAsync cleans and canonicalizes the name,
 * builds a normalized key, and returns a recorded file if it still exists. Otherwise it tries a
 * flag URL for recognized nations, then the club logo index, then Wikimedia Commons and Wikipedia
 * searches, and stops at the first URL found. The image is saved as a per-key file under the local
 * application data folder, and the key-to-path map is persisted to index.json so later instances
 * reuse it. The club index is fetched at most once per instance behind a semaphore.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrileRo.Services;

/// <summary>
/// Team-badge source: exact nation flags first, then club crests from the football logo index,
/// Wikimedia, Wikipedia, and downloaded cache.
/// </summary>
public sealed class TeamLogoService
{
    /// <summary>
    /// One client serves every lookup and download, and each request is cut off after 12 seconds.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrileRo", "team-assets-v64");
    private readonly string mapFile;
    /// <summary>
    /// Maps a normalized team key to a saved file path, ignoring case; FindAsync writes to it and
    /// Save serializes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> localMap = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim indexGate = new(1, 1);
    /// <summary>
    /// Maps a normalized club name to a raw logo URL; it is filled only inside EnsureClubIndex.
    /// </summary>
    private Dictionary<string, string> clubIndex = new(StringComparer.OrdinalIgnoreCase);
    private bool indexReady = false;

    public TeamLogoService()
    {
        Directory.CreateDirectory(root);
        mapFile = Path.Combine(root, "index.json");
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PrileRo/6.4 Windows");
        // Entries whose files no longer exist are dropped, and unreadable or malformed JSON leaves
        // the map empty instead of failing construction.
        try
        {
            if (File.Exists(mapFile))
            {
                var old = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(mapFile)) ?? new();
                foreach (var pair in old)
                    if (File.Exists(pair.Value)) localMap[pair.Key] = pair.Value;
            }
        }
        catch { }
    }

    public async Task<string?> FindAsync(string team)
    {
        // Example: "Arsenal FC (ENG)" becomes "Arsenal FC" after Clean, passes Canonical
        // unchanged, and normalizes to ARSENAL, so spellings with and without FC share one cache
        // entry.
        var clean = Canonical(Clean(team));
        var key = NormalizeTeam(clean);
        // Names that reduce to fewer than two characters, including empty input, get no badge.
        if (key.Length < 2) return null;
        if (localMap.TryGetValue(key, out var existing) && File.Exists(existing)) return existing;

        string? downloadUrl = null;
        // Nations take precedence over clubs: "Brazil U20" reduces to Brazil, maps to code br and
        // gives a flag URL, so the club and search lookups are skipped.
        var nation = NationName(clean);
        if (nation != null && countryCodes.TryGetValue(NormalizeTeam(nation), out var code))
            downloadUrl = "https://flagcdn.com/w320/" + code + ".png";
        // Each fallback swallows its own exceptions, so a failing service only passes control to
        // the next source.
        if (string.IsNullOrWhiteSpace(downloadUrl)) { try { downloadUrl = await FindClubBadge(clean); } catch { } }
        if (string.IsNullOrWhiteSpace(downloadUrl)) foreach (var query in TeamQueries(clean)) { try { downloadUrl = await Commons(query + " football crest"); } catch { } if (!string.IsNullOrWhiteSpace(downloadUrl)) break; }
        if (string.IsNullOrWhiteSpace(downloadUrl)) foreach (var query in TeamQueries(clean)) { try { downloadUrl = await Wikipedia(query); } catch { } if (!string.IsNullOrWhiteSpace(downloadUrl)) break; }
        if (string.IsNullOrWhiteSpace(downloadUrl)) return null;

        // Only a successful download is recorded, and the whole map is rewritten. Failures are not
        // cached, so the next call for that team searches again.
        var local = await DownloadLocal(downloadUrl, key);
        if (local is not null) { localMap[key] = local; Save(); }
        return local;
    }

    private async Task<string?> DownloadLocal(string url, string key)
    {
        try
        {
            // The file name derives from the key, so ARSENAL becomes arsenal.png. A file already
            // there with more than 64 bytes is reused without a request.
            var file = Path.Combine(root, SafeFile(key) + ".png");
            if (File.Exists(file) && new FileInfo(file).Length > 64) return file;
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // Bodies of fewer than 64 bytes are rejected and nothing is written.
            if (bytes.Length < 64) return null;
            await File.WriteAllBytesAsync(file, bytes);
            return file;
        }
        catch { return null; }
    }

    /// <summary>
    /// Lowercases the key and turns each run of characters outside a-z and 0-9 into one hyphen, so
    /// accented letters also become separators.
    /// </summary>
    private static string SafeFile(string s) => Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    private static string? NationName(string s)
    {
        // Strips youth and women's markers, so "England Women" or "Romania U 21" reduce to the
        // bare nation. The trimmed spelling is returned only when its normalized form is a known
        // country.
        var n = Regex.Replace(s, @"\b(U\s?17|U\s?19|U\s?20|U\s?21|U\s?23|WOMEN|W)\b", " ", RegexOptions.IgnoreCase);
        n = Regex.Replace(n, @"\s+", " ").Trim();
        return countryCodes.ContainsKey(NormalizeTeam(n)) ? n : null;
    }

    private async Task EnsureClubIndex()
    {
        // Checked again after taking the gate so concurrent callers download the tree only once.
        // If the download throws, the flag stays false and a later call retries.
        if (indexReady) return;
        await indexGate.WaitAsync();
        try
        {
            if (indexReady) return;
            var tree = await http.GetStringAsync("https://api.github.com/repos/luukhopman/football-logos/git/trees/master?recursive=1");
            using var doc = JsonDocument.Parse(tree);
            if (doc.RootElement.TryGetProperty("tree", out var arr))
                foreach (var item in arr.EnumerateArray())
                {
                    if (!item.TryGetProperty("path", out var p)) continue;
                    var path = p.GetString() ?? "";
                    // Only PNG files under logos/ become entries. The key is the normalized file
                    // name, and a later path with the same key overwrites an earlier one.
                    if (!path.StartsWith("logos/", StringComparison.OrdinalIgnoreCase) || !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                    var name = NormalizeTeam(Path.GetFileNameWithoutExtension(path));
                    // Each path segment is escaped separately, so slashes survive while spaces and
                    // other characters are percent-encoded.
                    if (name.Length >= 2)
                        clubIndex[name] = "https://raw.githubusercontent.com/luukhopman/football-logos/master/" + string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
                }
            // This is set even when the response has no tree, which leaves an empty index that
            // FindClubBadge treats as no match.
            indexReady = true;
        }
        finally { indexGate.Release(); }
    }

    private async Task<string?> FindClubBadge(string team)
    {
        await EnsureClubIndex();
        if (clubIndex.Count == 0) return null;
        // Exact matches come before fuzzy scoring. They are tried on the name, its canonical form,
        // and the form without FC, CF, SC, AFC, AS or US.
        foreach (var variant in ClubVariants(team))
            if (clubIndex.TryGetValue(NormalizeTeam(variant), out var direct)) return direct;

        var normalized = NormalizeTeam(team);
        var wanted = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string? best = null;
        double bestScore = 0;
        foreach (var pair in clubIndex)
        {
            var cand = pair.Key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var common = wanted.Intersect(cand, StringComparer.OrdinalIgnoreCase).Count();
            if (common == 0) continue;
            // Dice overlap of the word sets, plus 0.25 when either key contains the other as a
            // substring. Example: LENS against key RC LENS gives 2*1/(1+2)=0.67, plus 0.25, which
            // is 0.92 and passes 0.72. MANCHESTER UNITED against MANCHESTER CITY gives 0.5 and
            // fails.
            double score = 2.0 * common / (wanted.Length + cand.Length);
            if (pair.Key.Contains(normalized, StringComparison.OrdinalIgnoreCase) || normalized.Contains(pair.Key, StringComparison.OrdinalIgnoreCase)) score += 0.25;
            // The comparison is strictly greater, so on ties the entry met first in dictionary
            // enumeration is kept.
            if (score > bestScore) { bestScore = score; best = pair.Value; }
        }
        return bestScore >= 0.72 ? best : null;
    }

    private async Task<string?> Wikipedia(string q)
    {
        var url = "https://en.wikipedia.org/w/api.php?action=query&generator=search&gsrnamespace=0&gsrlimit=8&prop=pageimages&piprop=thumbnail&pithumbsize=360&format=json&origin=*&gsrsearch=" + Uri.EscapeDataString(q);
        using var doc = JsonDocument.Parse(await http.GetStringAsync(url));
        if (!doc.RootElement.TryGetProperty("query", out var qObj) || !qObj.TryGetProperty("pages", out var pages)) return null;
        // Pages arrive as an object keyed by page id. They are ordered by their search-rank index,
        // with unranked pages last, and the first one with a thumbnail wins.
        foreach (var page in pages.EnumerateObject().Select(x => x.Value).OrderBy(x => x.TryGetProperty("index", out var idx) ? idx.GetInt32() : 999))
            if (page.TryGetProperty("thumbnail", out var thumb) && thumb.TryGetProperty("source", out var src)) return src.GetString();
        return null;
    }

    private async Task<string?> Commons(string q)
    {
        var url = "https://commons.wikimedia.org/w/api.php?action=query&generator=search&gsrnamespace=6&gsrlimit=12&prop=imageinfo&iiprop=url&iiurlwidth=360&format=json&origin=*&gsrsearch=" + Uri.EscapeDataString(q);
        using var doc = JsonDocument.Parse(await http.GetStringAsync(url));
        if (!doc.RootElement.TryGetProperty("query", out var qObj) || !qObj.TryGetProperty("pages", out var pages)) return null;
        foreach (var page in pages.EnumerateObject().Select(x => x.Value))
        {
            var title = page.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
            // Only files whose title mentions logo, crest or badge count. The first such page with
            // a thumbnail URL is returned, in response order.
            if (!title.Contains("logo", StringComparison.OrdinalIgnoreCase) && !title.Contains("crest", StringComparison.OrdinalIgnoreCase) && !title.Contains("badge", StringComparison.OrdinalIgnoreCase)) continue;
            if (page.TryGetProperty("imageinfo", out var ii) && ii.ValueKind == JsonValueKind.Array && ii.GetArrayLength() > 0 && ii[0].TryGetProperty("thumburl", out var thumb)) return thumb.GetString();
        }
        return null;
    }

    private static IEnumerable<string> TeamQueries(string k)
    {
        // Yields lazily, so FindAsync issues no further queries after a hit. Example: "Romania
        // U20" yields itself, then "Romania national under-20 football team", then the football
        // club and football team suffixes.
        yield return k;
        if (Regex.IsMatch(k, @"\bU\s?20\b", RegexOptions.IgnoreCase)) yield return Regex.Replace(k, @"\bU\s?20\b", "", RegexOptions.IgnoreCase).Trim() + " national under-20 football team";
        if (Regex.IsMatch(k, @"\bU\s?21\b", RegexOptions.IgnoreCase)) yield return Regex.Replace(k, @"\bU\s?21\b", "", RegexOptions.IgnoreCase).Trim() + " national under-21 football team";
        yield return k + " football club";
        yield return k + " football team";
    }

    private static IEnumerable<string> ClubVariants(string s)
    {
        yield return s;
        // FindAsync already passes a canonical name, so this usually repeats the first variant.
        var c = Canonical(s);
        yield return c;
        yield return Regex.Replace(c, @"\b(FC|CF|SC|AFC|AS|US)\b", " ", RegexOptions.IgnoreCase).Trim();
    }

    /// <summary>
    /// Keys are looked up with normalized names, so several spellings can share one code; the code
    /// is placed into the flag image URL.
    /// </summary>
    private static readonly Dictionary<string, string> countryCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ARGENTINA"]="ar",["BOLIVIA"]="bo",["BRAZIL"]="br",["URUGUAY"]="uy",["CHILE"]="cl",["COLOMBIA"]="co",["PERU"]="pe",["PARAGUAY"]="py",["ECUADOR"]="ec",["VENEZUELA"]="ve",
        ["FRANCE"]="fr",["BELGIUM"]="be",["GERMANY"]="de",["NETHERLANDS"]="nl",["SPAIN"]="es",["ITALY"]="it",["PORTUGAL"]="pt",["DENMARK"]="dk",["NORWAY"]="no",["SWEDEN"]="se",["SWITZERLAND"]="ch",
        ["ENGLAND"]="gb-eng",["WALES"]="gb-wls",["SCOTLAND"]="gb-sct",["IRELAND"]="ie",["HUNGARY"]="hu",["GEORGIA"]="ge",["CROATIA"]="hr",["SLOVENIA"]="si",["ROMANIA"]="ro",["GREECE"]="gr",["CZECH REPUBLIC"]="cz",["CZECHIA"]="cz",["POLAND"]="pl",["TURKEY"]="tr",
        ["TUNISIA"]="tn",["EGYPT"]="eg",["MOROCCO"]="ma",["ALGERIA"]="dz",["CAMEROON"]="cm",["CAMEROUN"]="cm",["KENYA"]="ke",["GUINEA"]="gn",["SOUTH AFRICA"]="za",["CONGO DR"]="cd",["DR CONGO"]="cd",["CONGO"]="cg",["ERITREA"]="er"
    };

    /// <summary>
    /// Removes parenthesized parts such as "(ENG)" and collapses the leftover whitespace.
    /// </summary>
    private static string Clean(string s) => Regex.Replace(Regex.Replace(s, @"\([^\)]*\)", " "), @"\s+", " ").Trim();
    private static string NormalizeTeam(string s)
    {
        // Example: "Brighton & Hove Albion FC" becomes BRIGHTON AND HOVE ALBION. The ampersand is
        // spelled out, FC is dropped, other punctuation turns into spaces, and runs of spaces
        // collapse.
        s = s.ToUpperInvariant().Replace("&", " AND ");
        s = Regex.Replace(s, @"\b(FC|CF|SC|AFC|F C|A S)\b", " ");
        s = Regex.Replace(s, @"[^A-Z0-9À-Ÿ]+", " ");
        return Regex.Replace(s, @"\s+", " ").Trim();
    }
    private static string Canonical(string s)
    {
        // Compares the whole trimmed name against a few nicknames, ignoring case. Anything else
        // comes back trimmed with its original casing.
        var u = s.Trim().ToUpperInvariant();
        return u switch
        {
            "AC MILAN" or "MILAN" => "AC Milan",
            "INTER" or "INTER MILAN" or "INTERNAZIONALE" => "Inter Milan",
            "PARIS SG" or "PSG" => "Paris Saint-Germain",
            "MANCHESTER UTD" or "MAN UTD" => "Manchester United",
            "MAN CITY" => "Manchester City",
            "BARCA" or "BARCELONA" => "FC Barcelona",
            "LECCE" => "US Lecce",
            "BAYERN" => "Bayern Munich",
            "DORTMUND" => "Borussia Dortmund",
            _ => s.Trim()
        };
    }
    /// <summary>
    /// Rewrites the whole map each time. Write errors are ignored, so the in-memory map still
    /// serves the current instance.
    /// </summary>
    private void Save() { try { File.WriteAllText(mapFile, JsonSerializer.Serialize(localMap)); } catch { } }
}
