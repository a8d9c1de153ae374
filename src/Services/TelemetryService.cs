/*
 * Posts telemetry events as JSON in the background, each tagged with a persistent device id, the
 * BIOS model and manufacturer, the OS version and the current username. SetUser, Playback,
 * Heartbeat and Error all funnel into Send, which returns immediately and swallows every failure.
 */
using System.Text;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;

namespace PrileRo.Services;

public sealed class TelemetryService
{
    private const string Endpoint = "https://media-portal.example/api/v1/telemetry.php";
    private const string AppKey = "YOUR_APP_KEY";
    /// <summary>
    /// Any registry failure or missing value yields "".
    /// </summary>
    private static string ReadBios(string key)
    {
        try { return Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", key, "")?.ToString()?.Trim() ?? ""; }
        catch { return ""; }
    }
    /// <summary>
    /// Cuts the product name to 190 characters and falls back to "Windows PC" when it is blank.
    /// </summary>
    private static string GetModel()
    {
        var product = ReadBios("SystemProductName");
        if (!string.IsNullOrWhiteSpace(product))
            return product.Length <= 190 ? product : product[..190];
        return "Windows PC";
    }
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly string deviceId;
    /// <summary>
    /// Static, so the registry is read once per process.
    /// </summary>
    private static string DeviceModel { get; } = GetModel();
    private static string Manufacturer { get; } = ReadBios("SystemManufacturer");
    private string username = "";

    public TelemetryService()
    {
        http.DefaultRequestHeaders.UserAgent.ParseAdd("AIROS-TV-WINDOWS/6.9.14");
        // The file access is not wrapped, so an I/O error here fails the constructor.
        deviceId = LoadDeviceId();
    }

    /// <summary>
    /// The first run writes a new 32-hex-digit GUID; later runs reuse the trimmed contents of the
    /// file.
    /// </summary>
    private string LoadDeviceId()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrileRo");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "device-id.txt");
        if (File.Exists(file)) return File.ReadAllText(file).Trim();
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(file, id);
        return id;
    }

    /// <summary>
    /// A null user is stored as "", and a login event is sent right away.
    /// </summary>
    public void SetUser(string u) { username = u ?? ""; Send("login", null); }
    public void Playback(Models.StreamItem x) => Send("play", new { stream_id = x.StreamId, name = x.Name, stream_type = x.Kind, category = x.CategoryName ?? x.CategoryId });
    /// <summary>
    /// The delta is clamped to 0–30 seconds, and without a stream the delta sent is always 0.
    /// </summary>
    public void Heartbeat(Models.StreamItem? x, int watchSecondsDelta = 0) => Send("heartbeat", x == null ? (object)new { watch_seconds_delta = 0 } : new { stream_id = x.StreamId, name = x.Name, stream_type = x.Kind, category = x.CategoryName ?? x.CategoryId, watch_seconds_delta = Math.Clamp(watchSecondsDelta, 0, 30) });

    public void Error(string area, string message)
        => Send("error", new { area, message = message.Length > 500 ? message[..500] : message });

    private void Send(string evt, object? data)
    {
        // The task is discarded, so callers never wait; the username is read when the task runs.
        _ = Task.Run(async () =>
        {
            try
            {
                var body = JsonSerializer.Serialize(new
                {
                    event_type = evt,
                    username,
                    device_id = deviceId,
                    platform = "windows",
                    app_version = "6.9.14",
                    os_version = Environment.OSVersion.VersionString,
                    device_model = DeviceModel,
                    manufacturer = Manufacturer,
                    fcm_token = "",
                    data
                });
                using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint);
                req.Headers.Add("X-Tortavel-App-Key", AppKey);
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                // The response is disposed unread, and its status is ignored.
                using var _ = await http.SendAsync(req);
            }
            catch { }
        });
    }
}
