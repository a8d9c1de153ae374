/*
 * Defines the JSON shapes read with System.Text.Json: a remote configuration with servers, a
 * maintenance flag, a message, an issue time and a signature, plus provider responses for user
 * info, categories, series episodes, EPG listings and live streams. Attributes map the snake_case
 * keys to properties, and defaults fill optional fields that are absent.
 */
using System.Text.Json.Serialization;

namespace PrileRo.Models;

/// <summary>
/// Only Servers has no default; the other members take false, null or 0 when their keys are
/// missing.
/// </summary>
public record RemoteConfig(
    [property: JsonPropertyName("servers")] List<ServerItem> Servers,
    [property: JsonPropertyName("maintenance")] bool Maintenance = false,
    [property: JsonPropertyName("message")] string? Message = null,
    [property: JsonPropertyName("issued_at")] long IssuedAt = 0,
    [property: JsonPropertyName("signature")] string? Signature = null
);

/// <summary>
/// Priority falls back to 1 when the key is absent.
/// </summary>
public record ServerItem(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("priority")] int Priority = 1
);

public class AuthEnvelope
{
    [JsonPropertyName("user_info")]
    public UserInfo? UserInfo { get; set; }
}

public class Category
{
    [JsonPropertyName("category_id")] public string Id { get; set; } = "";
    [JsonPropertyName("category_name")] public string Name { get; set; } = "";
}

public class SeriesInfo
{
    /// <summary>
    /// Starts empty, so a response without episodes gives an empty dictionary rather than null.
    /// </summary>
    [JsonPropertyName("episodes")] public Dictionary<string, List<Episode>> Episodes { get; set; } = new();
}

public class EpgEnvelope
{
    [JsonPropertyName("epg_listings")] public List<EpgItem> Listings { get; set; } = new();
}

/// <summary>
/// One entry of the provider's live stream list; Kind and CategoryName are set by the window after
/// loading.
/// </summary>
public class StreamItem
{
    [JsonPropertyName("stream_id")] public int StreamId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("stream_icon")] public string Image { get; set; } = "";
    [JsonPropertyName("category_id")] public string? CategoryId { get; set; }
    [JsonPropertyName("series_id")] public int SeriesId { get; set; }
    /// <summary>
    /// Neither property is read from or written to JSON.
    /// </summary>
    [JsonIgnore] public string Kind { get; set; } = "";
    [JsonIgnore] public string? CategoryName { get; set; }
}

/// <summary>
/// These three are empty, so deserializing into them discards every field of the matching JSON
/// object.
/// </summary>
public class UserInfo { }

public class Episode { }

public class EpgItem { }
