/*
 * Finds a logo image URL for a TV channel from a raw list label and an optional category.
 * FindAsync cleans the name, guesses a country code from the category and label text, then tries
 * the iptv-org channel and logo lists, then Wikipedia page thumbnails, then Wikimedia Commons file
 * thumbnails, and stops at the first URL that is not blank. Results are kept in a case-insensitive
 * dictionary keyed by country and normalized name. That dictionary is loaded from a JSON file
 * under local application data at construction and rewritten after each new entry. The iptv-org
 * lists are downloaded once, on the first lookup that needs them, and indexed by normalized name
 * and by channel id; FindStructuredAsync uses only that path and skips the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
namespace PrileRo.Services
{
    public sealed class WebLogoService
    {
        /// <summary>
        /// Set only after both indexes are built, so a failed download leaves it false and the next
        /// lookup tries again.
        /// </summary>
        private bool ready;
        private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string cacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrileRo", "tv-logo-map-v61.json");
        private readonly SemaphoreSlim initGate = new(1,1);
        private readonly ConcurrentDictionary<string,string> resolved = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One normalized name can map to several channels, for example the same brand in different
        /// countries; country scoring picks among them.
        /// </summary>
        private Dictionary<string,List<ChannelRow>> byName = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string,List<LogoRow>> logosByChannel = new(StringComparer.OrdinalIgnoreCase);
        public WebLogoService(){
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PrileRo/6.2 Windows");
            // A missing, unreadable or malformed cache file leaves the cache empty instead of
            // failing construction; a JSON null also counts as empty.
            try { if(File.Exists(cacheFile)) foreach(var kv in JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(cacheFile)) ?? new()) resolved[kv.Key]=kv.Value; } catch {}
        }
        public async Task<string?> FindStructuredAsync(string rawName, string? category = null)
        {
            // A name that cleans to fewer than two characters returns null with no network call.
            // Any exception from the lookup also yields null.
            string clean=CanonicalChannel(rawName,category); if(clean.Length<2) return null; string country=CountryCode(category,rawName);
            try{return await FindIptvOrg(clean,country);}catch{return null;}
        }
        public async Task<string?> FindAsync(string rawName, string? category = null){
            string clean=CanonicalChannel(rawName,category); if(clean.Length<2) return null; string country=CountryCode(category,rawName);
            // Lookups that find nothing are cached as an empty string so they are not retried; one
            // that hit an error and found nothing is not cached. The key carries the country so the
            // same name can resolve differently per country.
            string cacheKey=country+"|"+Normalize(rawName); if(resolved.TryGetValue(cacheKey,out var cached)) return cached.Length==0 ? null : cached;
            // Each later source runs only while the URL is still blank, and an exception in one
            // source does not stop the next.
            string? url=null; bool failed=false; try{url=await FindIptvOrg(clean,country);}catch{failed=true;}
            if(string.IsNullOrWhiteSpace(url)) try{url=await FindWikipediaLogo(clean,CountryName(country));}catch{failed=true;}
            if(string.IsNullOrWhiteSpace(url)) try{url=await FindCommonsLogo(clean,CountryName(country));}catch{failed=true;}
            if(failed && string.IsNullOrWhiteSpace(url)) return null;
            // Save rewrites the whole dictionary to disk for every new entry.
            resolved[cacheKey]=url ?? ""; Save(); return url;
        }
        private async Task EnsureReady(){
            // The flag is checked again inside the gate, so concurrent first callers wait and only
            // one of them downloads.
            if(ready) return; await initGate.WaitAsync();
            // Both downloads start before either is awaited, so they run at the same time.
            try{ if(ready) return; var c=http.GetStringAsync("https://iptv-org.github.io/api/channels.json"); var l=http.GetStringAsync("https://iptv-org.github.io/api/logos.json"); await Task.WhenAll(c,l);
                var opt=new JsonSerializerOptions{PropertyNameCaseInsensitive=true}; var channels=JsonSerializer.Deserialize<List<ChannelRow>>(c.Result,opt) ?? new(); var logos=JsonSerializer.Deserialize<List<LogoRow>>(l.Result,opt) ?? new();
                // Every name and alternative name of two or more characters becomes a key, so one
                // channel can be listed under several keys.
                foreach(var ch in channels) foreach(string n in new[]{ch.Name}.Concat(ch.AltNames ?? Enumerable.Empty<string>())){ string key=Normalize(n); if(key.Length<2)continue; if(!byName.TryGetValue(key,out var list))byName[key]=list=new(); list.Add(ch);}
                logosByChannel = logos.GroupBy(x=>x.Channel,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.ToList(),StringComparer.OrdinalIgnoreCase); ready=true;
            } finally { initGate.Release(); }
        }
        private async Task<string?> FindIptvOrg(string key,string country){
            await EnsureReady(); var keys=NameVariants(key).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); ChannelRow? best=null; int score=0;
            // The first variant with an exact key wins and scores 100. Among channels sharing that
            // key, one whose country matches sorts first (25 against -15). Otherwise the stable
            // sort keeps list order.
            foreach(string variant in keys){ string nk=Normalize(variant); if(byName.TryGetValue(nk,out var exact)){best=exact.OrderByDescending(c=>CountryScore(c.Country,country)).FirstOrDefault();if(best!=null){score=100;break;}} }
            if(best==null){
                // Fuzzy fallback scores shared words against the longer word count. For example,
                // "CANAL PLUS SPORT" against key "CANAL PLUS" gives 100*2/3 = 66; a matching
                // country adds 25 for 91, and a wrong one gives 51.
                var terms=Normalize(key).Split(' ',StringSplitOptions.RemoveEmptyEntries);
                foreach(var kv in byName){int hit=terms.Intersect(kv.Key.Split(' ',StringSplitOptions.RemoveEmptyEntries)).Count(); if(hit==0)continue; int s=(int)(100.0*hit/Math.Max(terms.Length,kv.Key.Split(' ',StringSplitOptions.RemoveEmptyEntries).Length));
                    // The comparison is strict, so on a tie the first channel found is kept, and a
                    // total of zero or less never becomes a candidate.
                    foreach(var c in kv.Value){int total=s+CountryScore(c.Country,country); if(total>score){score=total;best=c;}}
                }
            }
            // The 72 threshold lets every exact match through but drops a weak fuzzy one, such as
            // 66 with no country. A channel with no logo entries also yields null.
            if(best==null || score<72 || !logosByChannel.TryGetValue(best.Id,out var logos)) return null;
            // Only in-use logos in a listed raster format qualify. PNG ranks above WEBP, JPEG and
            // the rest, and within a format the larger pixel area wins.
            return logos.Where(x=>x.InUse && RasterScore(x.Format)>0).OrderByDescending(x=>RasterScore(x.Format)).ThenByDescending(x=>x.Width*x.Height).Select(x=>x.Url).FirstOrDefault();
        }
        private async Task<string?> FindWikipediaLogo(string key,string country){
            foreach(string q in SearchQueries(key,country,"television channel")){
                string url="https://en.wikipedia.org/w/api.php?action=query&generator=search&gsrnamespace=0&gsrlimit=4&prop=pageimages&piprop=thumbnail&pithumbsize=360&format=json&origin=*&gsrsearch="+Uri.EscapeDataString(q);
                using var doc=JsonDocument.Parse(await http.GetStringAsync(url));
                if(!doc.RootElement.TryGetProperty("query",out var query) || !query.TryGetProperty("pages",out var pages)) continue;
                // Pages are ordered by their search index, with any page lacking one placed last,
                // so the highest-ranked page that has a thumbnail wins.
                foreach(var p in pages.EnumerateObject().Select(x=>x.Value).OrderBy(x=>x.TryGetProperty("index",out var i)?i.GetInt32():999)){
                    if(p.TryGetProperty("thumbnail",out var th) && th.TryGetProperty("source",out var src) && !string.IsNullOrWhiteSpace(src.GetString())) return src.GetString();
                }
            }
            return null;
        }
        private async Task<string?> FindCommonsLogo(string key,string country){
            foreach(string q in SearchQueries(key,country,"logo")){
                string url="https://commons.wikimedia.org/w/api.php?action=query&generator=search&gsrnamespace=6&gsrlimit=6&prop=imageinfo&iiprop=url&iiurlwidth=360&format=json&origin=*&gsrsearch="+Uri.EscapeDataString(q);
                using var doc=JsonDocument.Parse(await http.GetStringAsync(url));
                if(!doc.RootElement.TryGetProperty("query",out var query)||!query.TryGetProperty("pages",out var pages))continue;
                // Here pages are taken in the order the JSON object lists them. The first with
                // image info and a thumbnail URL wins.
                foreach(var p in pages.EnumerateObject().Select(x=>x.Value)){ if(p.TryGetProperty("imageinfo",out var infos)&&infos.ValueKind==JsonValueKind.Array&&infos.GetArrayLength()>0){ var i=infos[0]; if(i.TryGetProperty("thumburl",out var th)) return th.GetString(); } }
            }
            return null;
        }
        /// <summary>
        /// The query that includes the country comes first; with no country only the generic query
        /// runs.
        /// </summary>
        private static IEnumerable<string> SearchQueries(string key,string country,string suffix){ if(country.Length>0) yield return $"{key} {country} {suffix}"; yield return key+" "+suffix; }
        /// <summary>
        /// The first variant is the name unchanged. The others are normalized with word swaps, and
        /// duplicates are removed by the caller.
        /// </summary>
        private static IEnumerable<string> NameVariants(string s){ yield return s; string n=Normalize(s); yield return n.Replace("TELEVISION","TV"); yield return n.Replace("CHANNEL","TV"); yield return n.Replace(" PLUS ","+"); }
        /// <summary>
        /// Null or unlisted formats score 0, which removes them from the logo choice.
        /// </summary>
        private static int RasterScore(string? f) => f?.ToUpperInvariant() switch{"PNG"=>5,"WEBP"=>4,"JPEG"=>3,"JPG"=>3,"GIF"=>2,"APNG"=>2,"AVIF"=>1,_=>0};
        /// <summary>
        /// With no wanted country every candidate gets 0. Otherwise a match earns 25 and anything
        /// else, including a null country, loses 15.
        /// </summary>
        private static int CountryScore(string? actual,string wanted)=>string.IsNullOrWhiteSpace(wanted)?0:(string.Equals(actual,wanted,StringComparison.OrdinalIgnoreCase)?25:-15);
        /// <summary>
        /// Write failures are ignored, and the entry still stays in memory for this run.
        /// </summary>
        private void Save(){ try{ Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!); File.WriteAllText(cacheFile,JsonSerializer.Serialize(resolved)); } catch {} }
        /// <summary>
        /// Aliases apply only when the category or label mentions TUNIS or a standalone TN. For
        /// example, "Nationale 1 HD" normalizes to "NATIONALE 1" and becomes "WATANIA 1".
        /// </summary>
        private static string CanonicalChannel(string raw,string? category){string c=Normalize(raw); string tags=((category ?? "")+" "+raw).ToUpperInvariant(); if(tags.Contains("TUNIS")||Regex.IsMatch(tags,@"\bTN\b")){if(Regex.IsMatch(c,@"\b(WATANIA|NATIONAL|NATIONALE)\s*1\b"))return"WATANIA 1";if(Regex.IsMatch(c,@"\b(WATANIA|NATIONAL|NATIONALE)\s*2\b"))return"WATANIA 2";if(c.Contains("EL HIWAR"))return"EL HIWAR ETOUNSI";if(c.Contains("ATTESSIA")||Regex.IsMatch(c,@"\b9\s*TV\b"))return"ATTESSIA TV"; } return c;}
        /// <summary>
        /// Checks run in a fixed order and the first match wins, so "France TN" yields TN. No match
        /// gives an empty code.
        /// </summary>
        private static string CountryCode(string? c,string raw){string t=((c??"")+" "+raw).ToUpperInvariant(); if(t.Contains("TUNIS")||Regex.IsMatch(t,@"\bTN\b"))return"TN"; if(t.Contains("ALGER")||Regex.IsMatch(t,@"\bDZ\b"))return"DZ"; if(t.Contains("MAROC")||t.Contains("MOROCC")||Regex.IsMatch(t,@"\bMA\b"))return"MA"; if(t.Contains("FRANCE")||Regex.IsMatch(t,@"\bFR\b"))return"FR"; if(t.Contains("ITAL")||Regex.IsMatch(t,@"\bIT\b"))return"IT"; if(t.Contains("SPAIN")||t.Contains("ESPAG")||Regex.IsMatch(t,@"\bES\b"))return"ES"; if(t.Contains("UK")||t.Contains("UNITED KINGDOM"))return"GB"; return"";}
        /// <summary>
        /// An unknown or empty code maps to an empty name, which drops the country query in
        /// SearchQueries.
        /// </summary>
        private static string CountryName(string c)=>c switch{"TN"=>"Tunisia","DZ"=>"Algeria","MA"=>"Morocco","FR"=>"France","IT"=>"Italy","ES"=>"Spain","GB"=>"United Kingdom",_=>""};
        /// <summary>
        /// The same function builds both the cache keys and the index keys, so both sides compare
        /// alike. For example, "Canal+ Sport (FR) [HD]" loses both brackets, turns + into PLUS and
        /// becomes "CANAL PLUS SPORT".
        /// </summary>
        public static string Normalize(string s){s=Regex.Replace(s,@"\[[^\]]*\]|\([^\)]*(FR|EN|TN|US|UK|CA|AR|BE|CH|FHD|HD|SD|4K)[^\)]*\)"," ",RegexOptions.IgnoreCase);s=Regex.Replace(s,@"\b(UHD|FHD|FULL\s*HD|HD\+?|SD|4K|8K|HEVC|H265|H264|VIP|BACKUP)\b"," ",RegexOptions.IgnoreCase);s=s.Replace("+"," PLUS ").Replace("&"," AND ");s=Regex.Replace(s,@"[^A-Za-z0-9À-ÿ]+"," ");return Regex.Replace(s,@"\s+"," ").Trim().ToUpperInvariant();}
        /// <summary>
        /// Id is matched against LogoRow.Channel to find a channel's logos.
        /// </summary>
        private sealed class ChannelRow{[System.Text.Json.Serialization.JsonPropertyName("id")]public string Id{get;set;}="";[System.Text.Json.Serialization.JsonPropertyName("name")]public string Name{get;set;}="";[System.Text.Json.Serialization.JsonPropertyName("alt_names")]public List<string>? AltNames{get;set;}[System.Text.Json.Serialization.JsonPropertyName("country")]public string? Country{get;set;}}
private sealed class LogoRow{[System.Text.Json.Serialization.JsonPropertyName("channel")]public string Channel{get;set;}="";[System.Text.Json.Serialization.JsonPropertyName("url")]public string Url{get;set;}="";[System.Text.Json.Serialization.JsonPropertyName("in_use")]public bool InUse{get;set;}[System.Text.Json.Serialization.JsonPropertyName("width")]public int Width{get;set;}[System.Text.Json.Serialization.JsonPropertyName("height")]public int Height{get;set;}[System.Text.Json.Serialization.JsonPropertyName("format")]public string? Format{get;set;}}
    }
}
