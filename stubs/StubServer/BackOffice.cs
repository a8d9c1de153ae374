// Part of the stand-in server (see StubServer.cs): the program's back office on
// media-portal.example and notices.example, answering from stubs/data/promo.json and
// backoffice.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PrileRo.Stubs;

public sealed partial class StubServer
{
    /// <summary>The promo document, served as it is; a test may hand another.</summary>
    public string Promo { get; set; } = "";
    /// <summary>The body that notices.example's messages.php answers with.</summary>
    public string Notices { get; set; } = "";
    /// <summary>The update document; downloadUrl and sha256 are added each time it is served.</summary>
    public JsonObject Update { get; set; } = new();
    /// <summary>Raised with each telemetry body received.</summary>
    public event Action<string>? TelemetryReceived;
    readonly List<(string AppKey, JsonNode Body)> telemetry = new();
    byte[] installer = [];
    HashSet<string> promoLogos = new();

    /// <summary>The telemetry events received, in order, with their app key header.</summary>
    public IReadOnlyList<(string AppKey, JsonNode Body)> Telemetry { get { lock (telemetry) return telemetry.ToList(); } }

    /// <summary>Puts the stub back online and the back office's documents back to those of the data files.</summary>
    public void Reset()
    {
        Offline = false;
        var data = JsonNode.Parse(Data("backoffice.json"))!;
        Promo = Data("promo.json");
        Notices = new JsonObject { ["ok"] = true, ["messages"] = data["notices"]!.DeepClone() }.ToJsonString();
        Update = data["update"]!.DeepClone().AsObject();
        installer = Encoding.UTF8.GetBytes(data["installer"]!.GetValue<string>());
        promoLogos = Strings(data["promoLogos"]);
    }

    void AddBackOffice()
    {
        Reset();
        Add("media-portal.example", r => r.Path switch
        {
            "/api/v1/promo.php" => StubResponse.Json(Promo),
            "/api/v1/promo-logo.php" => promoLogos.Contains(r.Param("id") ?? "") ? Image : null,
            "/api/v1/telemetry.php" when r.Method == "POST" => Keep(r),
            "/api/v1/update.php" => UpdateDocument(),
            "/downloads/AirosTV-Setup.exe" => new StubResponse(200, "application/octet-stream", installer),
            _ => null
        });
        Add("notices.example", r => r.Path == "/api/v1/messages.php" ? StubResponse.Json(Notices) : null);
    }

    StubResponse Keep(StubRequest r)
    {
        var body = JsonNode.Parse(r.Body)!;
        lock (telemetry) telemetry.Add((r.Headers.GetValueOrDefault("X-Tortavel-App-Key", ""), body));
        TelemetryReceived?.Invoke(body.ToJsonString());
        return StubResponse.Json("{\"ok\":true}");
    }

    StubResponse UpdateDocument()
    {
        var doc = Update.DeepClone().AsObject();
        doc["downloadUrl"] = "https://media-portal.example/downloads/AirosTV-Setup.exe";
        doc["sha256"] = Convert.ToHexString(SHA256.HashData(installer));
        return StubResponse.Json(doc.ToJsonString());
    }
}
