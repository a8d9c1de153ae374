using System.Diagnostics;
using PrileRo.Models;
using PrileRo.Services;

namespace PrileRo.Tests;

public class PromoPushServiceTests(StubFixture fixture) : StubTests(fixture)
{
    [Fact]
    public async Task The_first_active_entry_of_a_wrapped_list_is_shown()
    {
        var banner = await new PromoPushService().GetActiveAsync();
        // The whole record is compared, so the id, texts, logo address and 6000 ms duration read
        // from promo.json must all come through unchanged.
        Assert.Equal(new PromoBanner("printemps-2027", "Offre de printemps", "Trois mois offerts pour tout abonnement annuel.", "https://media-portal.example/api/v1/promo-logo.php?id=printemps", 6000), banner);
    }

    /// <summary>
    /// One document turns the promo off with active false; the other has no active field but
    /// targets android; both must give null.
    /// </summary>
    [Theory]
    [InlineData("""{"active":false,"promo":{"id":"a","title":"Offre"}}""")]
    [InlineData("""{"promo":{"id":"a","title":"Offre","target":"android"}}""")]
    public async Task A_switched_off_or_foreign_promo_gives_no_banner(string document)
    {
        Stub.Promo = document;
        Assert.Null(await new PromoPushService().GetActiveAsync());
    }

    /// <summary>
    /// Worked cases: 45000 ms comes back as 30000, a duration of 0 as 1000, and a string duration
    /// "6" with a null duration_ms as 3000. Only the first case has a logo, an http one, and all
    /// three expect an empty logo.
    /// </summary>
    [Theory]
    [InlineData("""{"id":"a","title":"Offre","logo":"http://cdn.example/l.png","duration_ms":45000}""", 30000)]
    [InlineData("""{"id":"a","title":"Offre","duration":0}""", 1000)]
    [InlineData("""{"id":"a","title":"Offre","duration":"6","duration_ms":null}""", 3000)]
    public async Task A_plain_http_logo_is_dropped_and_the_duration_is_clamped_or_falls_back(string document, int duration)
    {
        Stub.Promo = document;
        var banner = await new PromoPushService().GetActiveAsync();
        Assert.Equal(("", duration), (banner!.Logo, banner.DurationMs));
    }
}

public class NotificationServiceTests(StubFixture fixture) : StubTests(fixture)
{
    [Fact]
    public async Task The_notices_come_back_with_their_fields()
    {
        var notices = await new NotificationService().LoadAsync();
        Assert.Equal(new[] { "n1", "n2" }, notices.Select(n => n.id));
        Assert.Equal(("Maintenance", "warning", "2026-12-10 09:00:00"), (notices[0].title, notices[0].type, notices[0].createdAt));
        Assert.StartsWith("Le serveur principal", notices[0].body);
    }

    [Fact]
    public async Task A_body_that_is_not_json_gives_an_empty_list()
    {
        // LoadAsync must absorb a body that is not JSON and give an empty list rather than throw.
        Stub.Notices = "<html>maintenance</html>";
        Assert.Empty(await new NotificationService().LoadAsync());
    }
}

public class TelemetryServiceTests(StubFixture fixture) : StubTests(fixture)
{
    [Fact]
    public async Task Login_play_and_heartbeat_events_reach_the_back_office()
    {
        var telemetry = new TelemetryService();
        var item = new StreamItem { StreamId = 4242, Name = "beIN Sports 1", Kind = "live", CategoryId = "7", CategoryName = "FRANCE SPORT" };
        telemetry.SetUser("abonne-42");
        telemetry.Playback(item);
        telemetry.Heartbeat(item, 95);
        var deviceId = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrileRo", "device-id.txt"));
        // Reset does not clear the stub's telemetry list, so events are picked by this test's user
        // name; the probe waits for exactly three: login, play and heartbeat.
        var events = await StubFixture.Eventually(() => Stub.Telemetry.Where(e => (string?)e.Body["username"] == "abonne-42").ToList() is { Count: 3 } l ? l : null);
        var login = events.Single(e => (string?)e.Body["event_type"] == "login").Body;
        Assert.Equal((deviceId, "windows"), ((string?)login["device_id"], (string?)login["platform"]));
        var play = events.Single(e => (string?)e.Body["event_type"] == "play").Body["data"]!;
        Assert.Equal((4242, "beIN Sports 1", "live", "FRANCE SPORT"), ((int)play["stream_id"]!, (string?)play["name"], (string?)play["stream_type"], (string?)play["category"]));
        var heartbeat = events.Single(e => (string?)e.Body["event_type"] == "heartbeat").Body["data"]!;
        // Heartbeat was passed 95, yet the event must carry a delta of 30.
        Assert.Equal(30, (int)heartbeat["watch_seconds_delta"]!);
    }
}

public class UpdateServiceTests(StubFixture fixture) : StubTests(fixture)
{
    static readonly string Installer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AirosTV", "updates", "AirosTV-Setup-6.10.0.exe");

    [Fact]
    public async Task A_newer_version_is_downloaded_checked_and_handed_to_the_opener()
    {
        // A fake xdg-open, placed first on PATH, writes its first argument to xdg-open.txt beside
        // itself, showing which file the service asked to open; on Unix it needs the execute bit
        // to run.
        var opener = Directory.CreateTempSubdirectory("opener-").FullName;
        var script = Path.Combine(opener, "xdg-open");
        File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > \"$0.txt\"\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", opener + ":" + path);
        try
        {
            var update = new UpdateService();
            var info = await update.CheckAsync();
            var file = await update.DownloadAndLaunchAsync(info!);
            Assert.Equal(Installer, file);
            // The opener runs apart from the test, so its output file is polled for; Trim drops
            // the newline that echo adds.
            Assert.Equal(file, (await StubFixture.Eventually(() => File.Exists(script + ".txt") ? File.ReadAllText(script + ".txt") : null)).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task A_version_not_above_the_current_one_is_no_update()
    {
        // Stub.Update is cloned on each update.php request, so this edit changes the very next
        // answer.
        Stub.Update["versionName"] = "6.9.15";
        Assert.Null(await new UpdateService().CheckAsync());
    }

    [Fact]
    public async Task A_wrong_hash_deletes_the_download_and_throws()
    {
        var update = new UpdateService();
        var info = (await update.CheckAsync())!;
        // Any value unlike the SHA-256 that the stub computes over the installer bytes would do
        // here; after the mismatch the file must be gone.
        info.sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => update.DownloadAndLaunchAsync(info));
        Assert.False(File.Exists(Installer));
    }

    [Fact]
    public async Task A_plain_http_address_is_refused_before_downloading()
    {
        var update = new UpdateService();
        var info = (await update.CheckAsync())!;
        info.downloadUrl = info.downloadUrl.Replace("https://", "http://");
        // Counting /downloads/ requests before and after shows that the http address is refused
        // without any request being made.
        var before = Stub.Requests.Count(r => r.Path.StartsWith("/downloads/"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => update.DownloadAndLaunchAsync(info));
        Assert.Equal(before, Stub.Requests.Count(r => r.Path.StartsWith("/downloads/")));
    }
}
