/*
 * Signs in to a provider over HTTP, loads its live categories and streams, and builds a category
 * list whose entries are deferred queries over the stream list. Selecting a category fills the
 * stream list with rows whose logos load asynchronously. Play builds a stream URL from the server,
 * user and password captured at login and hands it to libVLC, so it only works after a successful
 * login. A 15-second timer pings the profile and sends a telemetry heartbeat with the seconds
 * since the previous tick. CategoryFlags prefixes category labels with a flag emoji chosen by
 * keyword.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Collections.Concurrent;
using PrileRo.Services;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using PrileRo.Models;

namespace PrileRo
{
    /// <summary>
    /// Signs in to the provider, lists the live categories and channels and plays one through
    /// libVLC, with the admin notices and the promo banner beside them.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ProfileService profile = new();
        private readonly TelemetryService telemetry = new();
        private readonly WebLogoService tvLogos = new();
        private readonly TeamLogoService teamLogos = new();
        private readonly ImageService images = new();
        /// <summary>
        /// Assigned in the constructor because it wraps the three instances above, and a field
        /// initializer cannot read other instance fields.
        /// </summary>
        private readonly AssetPreloadService preload;
        private readonly SportsArtworkService artwork = new();
        private readonly NotificationService notices = new();
        private readonly PromoPushService promos = new();
        /// <summary>
        /// Both libVLC objects are created in the constructor and disposed in OnClosed, with the
        /// player disposed first.
        /// </summary>
        private readonly LibVLC libVLC;
        private readonly MediaPlayer player;
        private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Replaced as a whole at each login; the category queries read this field when they run,
        /// so they always see the latest list.
        /// </summary>
        private List<StreamItem> streams = new();
        /// <summary>
        /// Ids of categories whose name contains SPORT in any case; ShowLogoAsync uses it to choose
        /// between event artwork and a channel logo.
        /// </summary>
        private HashSet<string> sportsIds = new();
        private string server = "", user = "", password = "";
        /// <summary>
        /// The stream last passed to Play; it stays null until then, and the error handler turns
        /// null into an empty name.
        /// </summary>
        private StreamItem? current;
        /// <summary>
        /// Start of the current heartbeat interval; each tick reports whole seconds since it and
        /// then resets it. For example, a tick 15.7 s later reports 15.
        /// </summary>
        private DateTime lastTick = DateTime.UtcNow;

        public MainWindow()
        {
            InitializeComponent();
            preload = new AssetPreloadService(tvLogos, teamLogos, images);
            // The video shows in libVLC's own output window.
            Core.Initialize();
            // Created only after Core.Initialize has run on the line above.
            libVLC = new LibVLC();
            player = new MediaPlayer(libVLC);
            player.EncounteredError += (_, _) => telemetry.Error("playback", current?.Name ?? "");
            // DispatcherTimer ticks run on the UI thread, so reading current here is on the same
            // thread that Play writes it from.
            timer.Tick += (_, _) => { var now = DateTime.UtcNow; profile.Pulse(); telemetry.Heartbeat(current, (int)(now - lastTick).TotalSeconds); lastTick = now; };
            timer.Start();
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>
        /// The notice load sits outside the try, so an exception there leaves this async void
        /// handler for the dispatcher and the promo step is skipped.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each notice becomes one list string: its title, a newline, then its body.
            NoticeList.ItemsSource = (await notices.LoadAsync()).Select(n => n.title + "\n" + n.body).ToList();
            try
            {
                var promo = await promos.GetActiveAsync();
                if (promo == null) return;
                PromoTitle.Text = promo.Title;
                PromoMessage.Text = promo.Message;
                PromoLogo.Source = await images.GetAsync(promo.Logo);
                PromoPanel.Visibility = Visibility.Visible;
                // The panel fades in over 400 ms, stays for DurationMs and is then collapsed
                // without a fade-out.
                PromoPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400)));
                await Task.Delay(promo.DurationMs);
                PromoPanel.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) { telemetry.Error("promo", ex.Message); App.LogException("Promo", ex); }
        }

        private async void OnLogin(object sender, RoutedEventArgs e)
        {
            // Trailing slashes are stripped so the paths appended below are not doubled; the
            // password is taken exactly as typed.
            server = ServerBox.Text.Trim().TrimEnd('/'); user = UserBox.Text.Trim(); password = PasswordBox.Password;
            if (server.Length == 0 || user.Length == 0) { StatusText.Text = "Serveur et identifiant requis."; return; }
            try
            {
                StatusText.Text = "Connexion…";
                // Both credentials are escaped for the query string, and this base URL is reused
                // below for the category and stream actions.
                var api = server + "/player_api.php?username=" + Uri.EscapeDataString(user) + "&password=" + Uri.EscapeDataString(password);
                var auth = await http.GetFromJsonAsync<AuthEnvelope>(api);
                // A reply without user info counts as refused credentials, and no category or
                // stream request is made.
                if (auth?.UserInfo == null) { StatusText.Text = "Identifiants refusés."; return; }
                telemetry.SetUser(user);
                // A null JSON body yields an empty list instead of a null.
                var categories = await http.GetFromJsonAsync<List<Category>>(api + "&action=get_live_categories") ?? new();
                streams = await http.GetFromJsonAsync<List<StreamItem>>(api + "&action=get_live_streams") ?? new();
                // Each stream copies its category's name for the logo lookup; a stream whose id
                // matches no category keeps a null CategoryName.
                foreach (var x in streams) { x.Kind = "live"; x.CategoryName = categories.FirstOrDefault(c => c.Id == x.CategoryId)?.Name; }
                sportsIds = categories.Where(c => c.Name.Contains("SPORT", StringComparison.OrdinalIgnoreCase)).Select(c => c.Id).ToHashSet();
                CategoryList.Items.Clear();
                // The two fixed entries come first, so the server's category i ends up at list
                // index 2 + i.
                AddCategory("Les plus regardés", () => profile.MostWatched(streams));
                AddCategory("Récents", () => profile.Recent(streams));
                // Each entry stores a query rather than a list; it runs only when the entry is
                // selected.
                foreach (var c in categories) AddCategory(CategoryFlags.Label(c.Name), () => profile.Rank(streams.Where(x => x.CategoryId == c.Id)));
                var favorite = profile.FavoriteCategory("live");
                // A favorite that is not found gives -1, which is clamped to 0, so the first
                // server category is chosen. A favorite at position 3 selects index 5. Setting the
                // index raises OnCategorySelected, which fills the stream list; with no categories
                // nothing is selected.
                if (categories.Count > 0) CategoryList.SelectedIndex = 2 + Math.Max(0, categories.FindIndex(c => c.Id == favorite));
                StatusText.Text = streams.Count + " chaînes";
                // The progress callback posts through the dispatcher before it touches StatusText,
                // so the preload can report from any thread.
                await preload.PreloadAsync(streams, sportsIds, (done, total, _) => Dispatcher.InvokeAsync(() => StatusText.Text = "Logos " + done + "/" + total));
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
                telemetry.Error("login", ex.Message);
                App.LogException("Login", ex);
            }
        }

        /// <summary>
        /// The Tag holds the deferred query that OnCategorySelected pattern-matches and invokes.
        /// </summary>
        private void AddCategory(string label, Func<IEnumerable<StreamItem>> items) => CategoryList.Items.Add(new ListBoxItem { Content = label, Tag = items });

        private void OnCategorySelected(object sender, SelectionChangedEventArgs e)
        {
            StreamList.Items.Clear();
            // The list is cleared before this check, so a deselection leaves the stream list
            // empty.
            if (CategoryList.SelectedItem is not ListBoxItem { Tag: Func<IEnumerable<StreamItem>> items }) return;
            foreach (var x in items())
            {
                var logo = new Image { Width = 48, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(logo);
                row.Children.Add(new TextBlock { Text = x.Name, VerticalAlignment = VerticalAlignment.Center });
                StreamList.Items.Add(new ListBoxItem { Content = row, Tag = x });
                // Logo loads start without being awaited, so rows appear at once and each image
                // fills in when its lookup finishes.
                _ = ShowLogoAsync(x, logo);
            }
        }

        private async Task ShowLogoAsync(StreamItem x, Image target)
        {
            // Streams in a sports category get event artwork looked up by stream name; all other
            // streams get a channel logo looked up by name and category name.
            var url = sportsIds.Contains(x.CategoryId ?? "") ? await artwork.FindEventArtworkAsync(x.Name) : await tvLogos.FindAsync(x.Name, x.CategoryName);
            // An empty or whitespace lookup result falls back to the stream's own Image URL.
            target.Source = await images.GetAsync(string.IsNullOrWhiteSpace(url) ? x.Image : url, 220);
        }

        private void OnStreamActivated(object sender, MouseButtonEventArgs e) => Play();

        private void OnStreamKey(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) Play(); }

        private void Play()
        {
            // Does nothing unless the selected row carries a StreamItem.
            if (StreamList.SelectedItem is not ListBoxItem { Tag: StreamItem x }) return;
            // The URL takes the form server/live/user/password/StreamId.ts, built from the fields
            // captured in OnLogin. The Media is disposed when this method returns.
            using var media = new Media(libVLC, new Uri($"{server}/live/{user}/{password}/{x.StreamId}.ts"));
            player.Play(media);
            // current is set here so the player's error handler and the next heartbeat can name
            // this stream.
            current = x;
            profile.StartWatching(x);
            telemetry.Playback(x);
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // The timer stops first so no heartbeat fires during teardown; the player is stopped
            // and disposed before the LibVLC instance that created it.
            timer.Stop();
            profile.StopWatching();
            player.Stop();
            player.Dispose();
            libVLC.Dispose();
        }
    }

    internal static class CategoryFlags
    {
        /// <summary>
        /// Splits characters into base letters and combining marks (FormD), drops the marks,
        /// upper-cases the rest and recomposes. For example, "Algérie" becomes "ALGERIE", so
        /// accented and plain spellings match the same keyword.
        /// </summary>
        private static string Normalize(string value)
        {
            var formD = value.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var ch in formD)
            {
                var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (cat != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
        internal static string Label(string name)
        {
            var n = Normalize(name);
            // Each test needs flag still empty, so only the first matching keyword counts and
            // order matters when entries are added. ROMANIA is tested before OMAN, which it
            // contains, and UK is tested last, after UNITED KINGDOM.
            string flag = "";
            if (string.IsNullOrEmpty(flag) && n.Contains("UNITED KINGDOM")) flag="🇬🇧";
            if (string.IsNullOrEmpty(flag) && n.Contains("SPORTS DAILY")) flag="🌍";
            if (string.IsNullOrEmpty(flag) && n.Contains("MEDIA GROUPE")) flag="🇶🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("SPORT DAILY")) flag="🌍";
            if (string.IsNullOrEmpty(flag) && n.Contains("SPORTS MENA")) flag="🇶🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("DEUTSCHLAND")) flag="🇩🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("AFGHANISTAN")) flag="🇦🇫";
            if (string.IsNullOrEmpty(flag) && n.Contains("EUROSPORT")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("PALESTINE")) flag="🇵🇸";
            if (string.IsNullOrEmpty(flag) && n.Contains("KURDISTAN")) flag="🌍";
            if (string.IsNullOrEmpty(flag) && n.Contains("EMIRATES")) flag="🇦🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("PORTUGAL")) flag="🇵🇹";
            if (string.IsNullOrEmpty(flag) && n.Contains("PAKISTAN")) flag="🇵🇰";
            if (string.IsNullOrEmpty(flag) && n.Contains("CAMEROON")) flag="🇨🇲";
            if (string.IsNullOrEmpty(flag) && n.Contains("MOROCCO")) flag="🇲🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("TUNISIA")) flag="🇹🇳";
            if (string.IsNullOrEmpty(flag) && n.Contains("TUNISIE")) flag="🇹🇳";
            if (string.IsNullOrEmpty(flag) && n.Contains("ALGERIA")) flag="🇩🇿";
            if (string.IsNullOrEmpty(flag) && n.Contains("ALGERIE")) flag="🇩🇿";
            if (string.IsNullOrEmpty(flag) && n.Contains("LEBANON")) flag="🇱🇧";
            if (string.IsNullOrEmpty(flag) && n.Contains("GERMANY")) flag="🇩🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("UKRAINE")) flag="🇺🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("AUSTRIA")) flag="🇦🇹";
            if (string.IsNullOrEmpty(flag) && n.Contains("ROMANIA")) flag="🇷🇴";
            if (string.IsNullOrEmpty(flag) && n.Contains("BELGIUM")) flag="🇧🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("SENEGAL")) flag="🇸🇳";
            if (string.IsNullOrEmpty(flag) && n.Contains("SUISSE")) flag="🇨🇭";
            if (string.IsNullOrEmpty(flag) && n.Contains("FRANCE")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("DISNEY")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("ROTANA")) flag="🇸🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("KUWAIT")) flag="🇰🇼";
            if (string.IsNullOrEmpty(flag) && n.Contains("JORDAN")) flag="🇯🇴";
            if (string.IsNullOrEmpty(flag) && n.Contains("CANADA")) flag="🇨🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("ITALIA")) flag="🇮🇹";
            if (string.IsNullOrEmpty(flag) && n.Contains("POLAND")) flag="🇵🇱";
            if (string.IsNullOrEmpty(flag) && n.Contains("RUSSIA")) flag="🇷🇺";
            if (string.IsNullOrEmpty(flag) && n.Contains("GREECE")) flag="🇬🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("COTE D")) flag="🇨🇮";
            if (string.IsNullOrEmpty(flag) && n.Contains("AFRICA")) flag="🌍";
            if (string.IsNullOrEmpty(flag) && n.Contains("MAROC")) flag="🇲🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("SWISS")) flag="🇨🇭";
            if (string.IsNullOrEmpty(flag) && n.Contains("CANAL")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("ISLAM")) flag="🇸🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("DUBAI")) flag="🇦🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("YEMEN")) flag="🇾🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("QATAR")) flag="🇶🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("SYRIA")) flag="🇸🇾";
            if (string.IsNullOrEmpty(flag) && n.Contains("EGYPT")) flag="🇪🇬";
            if (string.IsNullOrEmpty(flag) && n.Contains("SPAIN")) flag="🇪🇸";
            if (string.IsNullOrEmpty(flag) && n.Contains("INDIA")) flag="🇮🇳";
            if (string.IsNullOrEmpty(flag) && n.Contains("SUDAN")) flag="🇸🇩";
            if (string.IsNullOrEmpty(flag) && n.Contains("LIBYA")) flag="🇱🇾";
            if (string.IsNullOrEmpty(flag) && n.Contains("DAZN")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("ARAB")) flag="🇸🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("OMAN")) flag="🇴🇲";
            if (string.IsNullOrEmpty(flag) && n.Contains("IRAQ")) flag="🇮🇶";
            if (string.IsNullOrEmpty(flag) && n.Contains("IRAN")) flag="🇮🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("MALI")) flag="🇲🇱";
            if (string.IsNullOrEmpty(flag) && n.Contains("RMC")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("NBA")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("MBC")) flag="🇸🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("USA")) flag="🇺🇸";
            if (string.IsNullOrEmpty(flag) && n.Contains("UK")) flag="🇬🇧";
            // With no match the name is returned unchanged; otherwise the flag and two spaces go
            // before the original name, not the normalized one.
            return string.IsNullOrEmpty(flag) ? name : flag + "  " + name;
        }
    }
}
