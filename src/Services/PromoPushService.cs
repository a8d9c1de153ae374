/*
 * Fetches the current promo banner from the back office and turns it into a PromoBanner, or
 * returns null when nothing should be shown. GetActiveAsync sends a cache-busting GET request and
 * parses the JSON. It honours top-level off switches, unwraps the first known wrapper key, and
 * picks the first active object when given an array. It then checks the id, the text, the target
 * platform and the logo, and clamps the duration. IsActive, Get, Number and Number64 read fields
 * leniently, so a missing or mistyped field falls back instead of throwing; HTTP and JSON parse
 * errors do reach the caller.
 */
using System.Net.Http;
using System.Text.Json;

namespace PrileRo.Services;

/// <summary>
/// Logo is either empty or an absolute https URL, and DurationMs is always between 1000 and 30000
/// when built by GetActiveAsync.
/// </summary>
public sealed record PromoBanner(string Id, string Title, string Message, string Logo, int DurationMs);

/// <summary>
/// Lecture côté client de la promo centralisée dans le back-office PrileRo.
/// Endpoint public, sans clé exposée dans l'interface.
/// </summary>
public sealed class PromoPushService
{
    /// <summary>
    /// Already carries a query string, which is why GetActiveAsync appends its timestamp with
    /// "&amp;".
    /// </summary>
    private const string Endpoint = "https://media-portal.example/api/v1/promo.php?platform=windows";

    /// <summary>
    /// Static, so all instances share one client and its 8-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    public async Task<PromoBanner?> GetActiveAsync()
    {
        // The millisecond timestamp makes every URL unique, so intermediate caches cannot serve a
        // stale promo; the no-cache headers below back this up.
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint + "&_=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Top-level kill switches are checked before unwrapping, and they only trigger on a JSON
        // literal false, not on "false" or 0.
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("active", out var activeFlag) &&
            activeFlag.ValueKind == JsonValueKind.False)
            return null;
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("enabled", out var enabledFlag) &&
            enabledFlag.ValueKind == JsonValueKind.False)
            return null;

        if (root.ValueKind == JsonValueKind.Object)
        {
            // Order matters, because the first key holding an object or array wins; for
            // {"data":[...],"promo":{...}} the promo object is used.
            foreach (var wrapper in new[] { "promo", "banner", "campaign", "data", "promos", "banners", "items" })
            {
                if (!root.TryGetProperty(wrapper, out var nested)) continue;
                if (nested.ValueKind == JsonValueKind.Object || nested.ValueKind == JsonValueKind.Array)
                {
                    root = nested;
                    break;
                }
            }
        }

        if (root.ValueKind == JsonValueKind.Array)
        {
            // A default JsonElement has ValueKind Undefined, so an empty array, or one with no
            // active object, returns null at the check below.
            JsonElement selected = default;
            foreach (var candidate in root.EnumerateArray())
            {
                if (candidate.ValueKind == JsonValueKind.Object && IsActive(candidate))
                {
                    selected = candidate;
                    break;
                }
            }

            if (selected.ValueKind != JsonValueKind.Object) return null;
            root = selected;
        }

        // Also rejects a root that is a string or number, and applies the date window to a single
        // object.
        if (root.ValueKind != JsonValueKind.Object || !IsActive(root))
            return null;

        // Get returns "" when absent, and a numeric id such as 42 becomes "42".
        var id = Get(root, "id", "push_id", "campaign_id");
        var title = Get(root, "title");
        var message = Get(root, "message", "body", "text");
        if (string.IsNullOrWhiteSpace(id) || (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(message)))
            return null;

        var target = Get(root, "target", "platform");
        // A missing target means every platform; the comparison is case-sensitive, so "Windows" is
        // rejected.
        if (!string.IsNullOrWhiteSpace(target) && target != "all" && target != "windows" && target != "desktop")
            return null;

        var logo = Get(root, "logo_url", "logoUrl", "logo");
        // A relative value such as a bare logo id is turned into a promo-logo URL with the value
        // escaped.
        if (!string.IsNullOrWhiteSpace(logo) && !Uri.TryCreate(logo, UriKind.Absolute, out _))
            logo = "https://media-portal.example/api/v1/promo-logo.php?id=" + Uri.EscapeDataString(logo);
        // Anything that is not an absolute https URL, including http links and "", ends up as "".
        if (!Uri.TryCreate(logo, UriKind.Absolute, out var logoUri) || logoUri.Scheme != Uri.UriSchemeHttps)
            logo = "";
        // duration_ms wins when it is a valid integer; otherwise duration is taken in seconds,
        // defaulting to 3, so 3000. For example, duration 60 gives 60000, which is clamped to
        // 30000.
        var duration = Number(root, "duration_ms", Number(root, "duration", 3) * 1000);
        return new PromoBanner(id, title, message, logo, Math.Clamp(duration, 1000, 30000));
    }

    /// <summary>
    /// Applies the off flags and then an optional window in Unix seconds; a start_at or stop_at of
    /// 0 or absent leaves that side open.
    /// </summary>
    private static bool IsActive(JsonElement item)
    {
        if (item.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.False)
            return false;
        if (item.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.False)
            return false;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var start = Number64(item, "start_at");
        var stop = Number64(item, "stop_at");
        if (start > 0 && start > now) return false;
        if (stop > 0 && stop < now) return false;
        return true;
    }

    /// <summary>
    /// The first alias present wins even when its value is null or boolean, so
    /// {"id":null,"push_id":"7"} yields "" rather than "7".
    /// </summary>
    private static string Get(JsonElement item, params string[] names)
    {
        foreach (var name in names)
            if (item.TryGetProperty(name, out var value))
                return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ValueKind == JsonValueKind.Number ? value.ToString() : "";
        return "";
    }

    /// <summary>
    /// Non-number, non-integer or out-of-range values, such as "6", null or 2.5, fall back instead
    /// of throwing.
    /// </summary>
    private static int Number(JsonElement item, string name, int fallback) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n : fallback;

    /// <summary>
    /// Missing or non-integer values give 0, which IsActive treats as no bound.
    /// </summary>
    private static long Number64(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var n) ? n : 0;
}
