/*
 * Records how long and how often each stream or series is watched and ranks items from that
 * history, persisting it as JSON in the local profile folder. StartWatching opens a session that
 * Pulse and StopWatching turn into counted seconds, and every change is saved immediately.
 */
using System.IO;
using System.Text.Json;
using PrileRo.Models;
namespace PrileRo.Services;
public sealed class ProfileService {
 string FilePath=>Path.Combine(dir,"watch-history.json");readonly string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PrileRo","profile");Dictionary<string,WatchStat> stats=new();
 string? activeKey; DateTime activeSince; StreamItem? activeItem;
 public ProfileService()=>Load();
 void Load(){try{if(File.Exists(FilePath))stats=JsonSerializer.Deserialize<Dictionary<string,WatchStat>>(File.ReadAllText(FilePath))??new();}catch{stats=new();}}
 void Save(){try{Directory.CreateDirectory(dir);File.WriteAllText(FilePath,JsonSerializer.Serialize(stats,new JsonSerializerOptions{WriteIndented=true}));}catch{}}
 /// <summary>
 /// Series are keyed by SeriesId and all other kinds by StreamId, so episodes of one series share a
 /// single entry.
 /// </summary>
 string Key(StreamItem x)=>$"{x.Kind}:{(x.Kind=="series"?x.SeriesId:x.StreamId)}";
 public void Watched(StreamItem x)=>StartWatching(x);
 /// <summary>
 /// Any open session is closed first so its time is credited before the new item takes over.
 /// </summary>
 public void StartWatching(StreamItem x){StopWatching();activeItem=x;activeKey=Key(x);activeSince=DateTime.UtcNow;var s=GetOrCreate(x);s.OpenCount++;s.Last=DateTimeOffset.Now.ToUnixTimeSeconds();Save();}
 /// <summary>
 /// Sessions shorter than five seconds add no time, though the open already counted in
 /// StartWatching.
 /// </summary>
 public void StopWatching(){if(activeKey==null||activeItem==null)return;var elapsed=Math.Max(0,(long)(DateTime.UtcNow-activeSince).TotalSeconds);if(elapsed>=5){var s=GetOrCreate(activeItem);s.Seconds+=elapsed;s.Last=DateTimeOffset.Now.ToUnixTimeSeconds();Save();}activeKey=null;activeItem=null;}
 /// <summary>
 /// After at least 15 seconds the elapsed time is banked and the start reset, so a later
 /// StopWatching adds only the remainder and nothing is counted twice.
 /// </summary>
 public void Pulse(){if(activeKey==null||activeItem==null)return;var elapsed=(long)(DateTime.UtcNow-activeSince).TotalSeconds;if(elapsed<15)return;var s=GetOrCreate(activeItem);s.Seconds+=elapsed;s.Last=DateTimeOffset.Now.ToUnixTimeSeconds();activeSince=DateTime.UtcNow;Save();}
 WatchStat GetOrCreate(StreamItem x){var key=Key(x);if(!stats.TryGetValue(key,out var s))stats[key]=s=new WatchStat();s.Kind=x.Kind;s.CategoryId=x.CategoryId??"";s.Name=x.Name;s.StreamId=x.StreamId;s.SeriesId=x.SeriesId;s.Image=x.Image;return s;}
 /// <summary>
 /// Seconds dominate, then open count; for example 120 seconds and 3 opens give 120,000,000 +
 /// 30,000 + Last, and unseen items score 0.
 /// </summary>
 long Score(StreamItem x)=>stats.TryGetValue(Key(x),out var s)?s.Seconds*1000000+s.OpenCount*10000+s.Last:0;
 public IEnumerable<StreamItem> Rank(IEnumerable<StreamItem> src)=>src.OrderByDescending(Score);
 public IEnumerable<StreamItem> MostWatched(IEnumerable<StreamItem> src,int max=24)=>src.Where(x=>stats.TryGetValue(Key(x),out var s)&&s.Seconds>=10).OrderByDescending(x=>stats[Key(x)].Seconds).ThenByDescending(x=>stats[Key(x)].Last).Take(max);
 public IEnumerable<StreamItem> Recent(IEnumerable<StreamItem> src,int max=24)=>src.Where(x=>stats.ContainsKey(Key(x))).OrderByDescending(x=>stats[Key(x)].Last).Take(max);
 /// <summary>
 /// Each category scores its seconds plus 60 per open; for example 300 seconds and 2 opens give
 /// 420. Returns null when no entry of that kind has a category.
 /// </summary>
 public string? FavoriteCategory(string kind)=>stats.Values.Where(x=>x.Kind==kind&&!string.IsNullOrEmpty(x.CategoryId)).GroupBy(x=>x.CategoryId!).OrderByDescending(g=>g.Sum(x=>x.Seconds+60L*x.OpenCount)).FirstOrDefault()?.Key;
}
public sealed class WatchStat{public string Kind{get;set;}="";public string CategoryId{get;set;}="";public string Name{get;set;}="";public int StreamId{get;set;}public string Image{get;set;}="";public int OpenCount{get;set;}public long Seconds{get;set;}public long Last{get;set;}public int SeriesId{get;set;}}
