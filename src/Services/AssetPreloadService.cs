/*
 * Warms image caches for a list of live streams and supplies the image, sports-artwork and notice
 * lookups around it. PreloadAsync splits streams into non-sports channels and team names parsed
 * from sports titles, resolves a logo URL for each, then hands it to ImageService. ImageService
 * keeps decoded bitmaps in memory by URL and width, shares one load per key among concurrent
 * callers and stores raw bytes on disk. The artwork and notice services each query a remote JSON
 * endpoint.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows.Media.Imaging;
using PrileRo.Models;
namespace PrileRo.Services;
public sealed class AssetPreloadService {
 /// <summary>
 /// At most four preload jobs run at once, across all calls to PreloadAsync on this instance.
 /// </summary>
 readonly WebLogoService tv; readonly TeamLogoService teams; readonly ImageService images; readonly SemaphoreSlim workers=new(4,4);
 public AssetPreloadService(WebLogoService tv,TeamLogoService teams,ImageService images){this.tv=tv;this.teams=teams;this.images=images;}
 public async Task PreloadAsync(IEnumerable<StreamItem> live,ISet<string> sportsCategoryIds,Action<int,int,string>? progress=null){
  // Items with a null CategoryId are matched as an empty id, so they count as sports only if the
  // set contains an empty string.
  var tvItems=live.Where(x=>!sportsCategoryIds.Contains(x.CategoryId??"")).ToList();
  // Team names are deduplicated case-insensitively, so "Arsenal" appearing in several fixtures is
  // looked up once.
  var teamNames=live.Where(x=>sportsCategoryIds.Contains(x.CategoryId??"")).SelectMany(SplitTeams).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
  int total=tvItems.Count+teamNames.Count,done=0;
  var tasks=new List<Task>(Math.Min(total,20000));
  // If the structured lookup finds nothing, the stream's own image URL is used; with neither, the
  // job finishes without loading anything but still counts toward progress.
  foreach(var x in tvItems)tasks.Add(Run(async()=>{var u=await tv.FindStructuredAsync(x.Name,x.CategoryName);if(string.IsNullOrWhiteSpace(u))u=x.Image;if(!string.IsNullOrWhiteSpace(u))await images.GetAsync(u,220);},x.Name));
  foreach(var team in teamNames)tasks.Add(Run(async()=>{var u=await teams.FindAsync(team);if(!string.IsNullOrWhiteSpace(u))await images.GetAsync(u,180);},team));
  await Task.WhenAll(tasks);
  // Failures are swallowed so one bad logo cannot fail Task.WhenAll, and the counter is
  // incremented in finally so progress reaches total even when jobs throw.
  async Task Run(Func<Task> work,string label){await workers.WaitAsync();try{await work();}catch{}finally{workers.Release();int c=Interlocked.Increment(ref done);progress?.Invoke(c,total,label);}}
 }
 /// <summary>
 /// Yields nothing unless the title matches "A v B", "A vs B" or "A versus B"; for example "Arsenal
 /// vs Chelsea (20:00)" loses its parenthesised part and yields "Arsenal" and "Chelsea".
 /// </summary>
 static IEnumerable<string> SplitTeams(StreamItem x){var n=System.Text.RegularExpressions.Regex.Replace(x.Name,@"\([^\)]*\)"," ").Trim();var m=System.Text.RegularExpressions.Regex.Match(n,@"^(?<a>.+?)\s+(?:v|vs|versus)\s+(?<b>.+)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);if(m.Success){yield return m.Groups["a"].Value.Trim();yield return m.Groups["b"].Value.Trim();}}
}
public sealed class ImageService {
 readonly HttpClient http=new(){Timeout=TimeSpan.FromSeconds(9)};
 readonly string cacheDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PrileRo","image-cache-v6");
 /// <summary>
 /// memory holds finished bitmaps per "url|width" key; inflight holds the pending task for a key so
 /// concurrent callers await the same load; downloads caps network fetches at six.
 /// </summary>
 readonly ConcurrentDictionary<string,BitmapImage> memory=new(StringComparer.Ordinal);readonly ConcurrentDictionary<string,Task<BitmapImage?>> inflight=new(StringComparer.Ordinal);readonly SemaphoreSlim downloads=new(6,6);
 public ImageService(){Directory.CreateDirectory(cacheDir);http.DefaultRequestHeaders.UserAgent.ParseAdd("PrileRo/6.0 Windows");}
 static string Hash(string s)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s)));
 /// <summary>
 /// An existing local file path is decoded at once and bypasses the inflight table; any other
 /// string is treated as a URL.
 /// </summary>
 public Task<BitmapImage?> GetAsync(string? url,int decodeWidth=520){if(string.IsNullOrWhiteSpace(url))return Task.FromResult<BitmapImage?>(null);if(File.Exists(url))return Task.FromResult(LoadLocal(url,decodeWidth));string key=url+"|"+decodeWidth;if(memory.TryGetValue(key,out var b))return Task.FromResult<BitmapImage?>(b);return inflight.GetOrAdd(key,_=>Load(url,decodeWidth,key));}
 BitmapImage? LoadLocal(string path,int decodeWidth){string key=path+"|"+decodeWidth;if(memory.TryGetValue(key,out var c))return c;try{using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);var bi=new BitmapImage();bi.BeginInit();bi.CacheOption=BitmapCacheOption.OnLoad;bi.DecodePixelWidth=decodeWidth;bi.StreamSource=s;bi.EndInit();bi.Freeze();memory[key]=bi;return bi;}catch{return null;}}
 /// <summary>
 /// The disk file name hashes only the URL, so different decode widths share one download. A file
 /// under 64 bytes is treated as missing, and the check is repeated after the semaphore so a waiter
 /// does not fetch a file another caller just wrote. The finally clause drops the inflight entry on
 /// success or failure, so a failed key is retried on the next call.
 /// </summary>
 async Task<BitmapImage?> Load(string url,int decodeWidth,string key){try{var file=Path.Combine(cacheDir,Hash(url)+".img");if(!File.Exists(file)|| new FileInfo(file).Length<64){await downloads.WaitAsync();try{if(!File.Exists(file)||new FileInfo(file).Length<64){using var r=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead);r.EnsureSuccessStatusCode();using var input=await r.Content.ReadAsStreamAsync();using var output=File.Create(file);await input.CopyToAsync(output);}}finally{downloads.Release();}}using var fs=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);var bi=new BitmapImage();bi.BeginInit();bi.CacheOption=BitmapCacheOption.OnLoad;bi.DecodePixelWidth=decodeWidth;bi.StreamSource=fs;bi.EndInit();bi.Freeze();memory[key]=bi;return bi;}catch{return null;}finally{inflight.TryRemove(key,out _);}}
}
public sealed class SportsArtworkService {
 readonly HttpClient http=new(){Timeout=TimeSpan.FromSeconds(7)};readonly string cacheFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PrileRo","sports-artwork-v6.json");Dictionary<string,string> cache=new(StringComparer.OrdinalIgnoreCase);
 public SportsArtworkService(){http.DefaultRequestHeaders.UserAgent.ParseAdd("PrileRo/6.0 Windows");try{if(File.Exists(cacheFile))cache=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(cacheFile))??cache;}catch{}}
 /// <summary>
 /// Text from the first '(' on is cut unless it sits at index 0, and " v " becomes " vs "; for
 /// example "Arsenal v Chelsea (HD)" becomes "Arsenal vs Chelsea".
 /// </summary>
 static string Clean(string name){int i=name.IndexOf('(');if(i>0)name=name.Substring(0,i);return name.Replace(" v ", " vs ", StringComparison.OrdinalIgnoreCase).Trim();}
 /// <summary>
 /// Only found artwork is cached and saved, so misses are queried again each call. The thumbnail is
 /// preferred, then fanart, then banner, from the first event returned.
 /// </summary>
 public async Task<string?> FindEventArtworkAsync(string eventName){var key=Clean(eventName);if(cache.TryGetValue(key,out var hit))return hit;try{var url=$"https://www.thesportsdb.com/api/v1/json/123/searchevents.php?e={Uri.EscapeDataString(key)}";var json=await http.GetStringAsync(url);var data=JsonSerializer.Deserialize<SportsSearch>(json,new JsonSerializerOptions{PropertyNameCaseInsensitive=true});var ev=data?.Events?.FirstOrDefault();var found=ev?.Thumb??ev?.Fanart??ev?.Banner;if(!string.IsNullOrWhiteSpace(found)){cache[key]=found;Save();return found;}}catch{}return null;}
 void Save(){try{Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);File.WriteAllText(cacheFile,JsonSerializer.Serialize(cache));}catch{}}
 sealed class SportsSearch{[JsonPropertyName("event")]public List<SportsEvent>? Events{get;set;}}
 sealed class SportsEvent{[JsonPropertyName("strThumb")]public string? Thumb{get;set;}[JsonPropertyName("strFanart")]public string? Fanart{get;set;}[JsonPropertyName("strBanner")]public string? Banner{get;set;}}
}
public sealed class AdminNotice { public string id { get; set; } = ""; public string title { get; set; } = ""; public string body { get; set; } = ""; public string type { get; set; } = "info"; public string createdAt { get; set; } = ""; }
sealed class NoticeEnvelope { public bool ok { get; set; } public List<AdminNotice> messages { get; set; } = new(); }
public sealed class NotificationService {
 const string Endpoint = "https://notices.example/api/v1/messages.php?platform=windows";
 readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
 public NotificationService() { http.DefaultRequestHeaders.UserAgent.ParseAdd("CYDETOR-TV-WINDOWS/6.9.14"); }
 public async Task<List<AdminNotice>> LoadAsync() {
  try {
   // The timestamp query parameter and no-cache headers make each request distinct so a fresh list
   // is fetched.
   using var req = new HttpRequestMessage(HttpMethod.Get, Endpoint + "&_=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
   req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
   using var r = await http.SendAsync(req); r.EnsureSuccessStatusCode();
   var json = await r.Content.ReadAsStringAsync();
   var env = JsonSerializer.Deserialize<NoticeEnvelope>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
   // Any failure, including a bad status or unparsable JSON, yields an empty list rather than an
   // exception.
   return env?.messages ?? new List<AdminNotice>();
  } catch { return new List<AdminNotice>(); }
 }
}
