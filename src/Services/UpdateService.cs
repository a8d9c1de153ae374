/*
 * Checks the update endpoint for a newer Windows build and can install it. CheckAsync returns info
 * only when versionName parses as a version above 6.9.15 and a download URL exists; any error
 * gives null. DownloadAndLaunchAsync requires https and a SHA-256, downloads into local app data,
 * verifies the hash (deleting the file on mismatch), then starts the installer.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
namespace PrileRo.Services;
public sealed class UpdateInfo { public string versionName { get; set; } = ""; public int versionCode { get; set; } public bool mandatory { get; set; } public string downloadUrl { get; set; } = ""; public string sha256 { get; set; } = ""; public string message { get; set; } = ""; }
public sealed class UpdateService
{
    private const string Endpoint = "https://media-portal.example/api/v1/update.php?platform=windows";
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    public UpdateService() => http.DefaultRequestHeaders.UserAgent.ParseAdd("AIROS-TV-WINDOWS/6.9.15");
    public async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            var json = await http.GetStringAsync(Endpoint);
            // Case-insensitive, so "VersionName" or "versionname" both bind.
            var u = JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (u is null || string.IsNullOrWhiteSpace(u.downloadUrl)) return null;
            // "6.9.16" passes, while "6.9.15" or an unparsable "v7" returns null.
            return Version.TryParse(u.versionName, out var v) && v > new Version("6.9.15") ? u : null;
        }
        catch { return null; }
    }
    public async Task<string> DownloadAndLaunchAsync(UpdateInfo u)
    {
        if (!u.downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("URL de mise à jour non HTTPS.");
        if (string.IsNullOrWhiteSpace(u.sha256)) throw new InvalidDataException("SHA-256 de la mise à jour manquant.");
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AirosTV", "updates");
        Directory.CreateDirectory(dir);
        // The file name embeds versionName, so a re-download of the same version overwrites the
        // earlier file.
        var file = Path.Combine(dir, "AirosTV-Setup-" + u.versionName + ".exe");
        using (var input = await http.GetStreamAsync(u.downloadUrl)) using (var output = File.Create(file)) await input.CopyToAsync(output);
        string hash;
        using (var sha = SHA256.Create())
        await using (var fs = File.OpenRead(file))
        {
            // ToHexString gives uppercase hex, so the case-insensitive comparison below still
            // accepts a lowercase manifest hash.
            hash = Convert.ToHexString(await sha.ComputeHashAsync(fs));
        }
        if (!hash.Equals(u.sha256.Trim(), StringComparison.OrdinalIgnoreCase)) { File.Delete(file); throw new InvalidDataException("SHA-256 de la mise à jour invalide."); }
        // Launched through the shell with installer switches; the method returns without waiting
        // for the setup to finish.
        Process.Start(new ProcessStartInfo(file, "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS") { UseShellExecute = true });
        return file;
    }
}
