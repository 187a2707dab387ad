using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObbeVan.Forms;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;

namespace ObbeVan.Services;

using RealtimeChannel = Supabase.Realtime.RealtimeChannel;

/// The Windows app's part of the logged-in account, which makes the Chrome extension follow the session, the web filter
/// sites and the Short-Form Content Filter of this computer. The state is kept in a single row of the account, and the
/// site list is merged against the list that was last agreed with the account, so sites added or removed on either side
/// are both kept.
internal sealed partial class AccountSync
{
    /// How often the account is checked while no realtime channel is listening.
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    /// While the realtime channel is listening, the account is still checked once the last successful check is this long ago.
    private static readonly TimeSpan QuietInterval = TimeSpan.FromMinutes(5);

    private const int MaxSites = 2000;

    private const int MaxAttempts = 3;

    private static readonly string FilePath = Path.Combine(
        Path.GetDirectoryName(ProfileStore.FilePath)!, "sync.json");

    /// <summary>
    /// One shared client for all requests. A request over 20 seconds fails with a timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    // After the static fields above: the instance's timers read PollInterval, which is still zero before its
    // initializer has run.
    public static AccountSync Instance { get; } = new();

    private readonly System.Windows.Forms.Timer _pollTimer = new() { Interval = (int)PollInterval.TotalMilliseconds };
    /// <summary>
    /// 300 ms debounce for NoticeSoon.
    /// </summary>
    private readonly System.Windows.Forms.Timer _noticeTimer = new() { Interval = 300 };

    private SyncFile _file = new();

    /// What this computer published at the last check. Anything that then differs from this is a local change.
    private Published? _published;

    private RealtimeChannel? _channel;
    private Supabase.Client? _channelClient;
    private string? _channelUserId;

    private DateTime _lastSync;

    private bool _started;
    private bool _busy;
    private bool _again;
    private bool _failing;

    private AccountSync() { }

    public void Start()
    {
        // Start is idempotent, so handlers and timers are attached only once.
        if (_started) return;
        _started = true;
        _file = Load();

        Session.Instance.Changed += delegate { NoticeSoon(); };
        ShortFormFilter.Changed += delegate { NoticeSoon(); };
        WebFilterList.Changed += delegate { NoticeSoon(); };
        Account.Instance.Changed += delegate { _ = SyncAsync(); };

        // Several settings are changed one after the other, the check should go away once, with all of them.
        _noticeTimer.Tick += delegate
        {
            _noticeTimer.Stop();
            // Only changes that differ from what was published or agreed lead to a check. Settings
            // changed and changed back within the wait cause none.
            if (Published.Local() != _published || !SameSites(LocalSites(), _file.Sites)) _ = SyncAsync();
        };

        // Realtime events can be missed, so this also checks on its own: on every tick while the channel is not joined,
        // and otherwise once the last successful check is longer ago than the quiet interval.
        _pollTimer.Tick += delegate
        {
            // A joined channel still gets a check once every QuietInterval, so a missed event
            // waits at most about five minutes.
            if (_channel is { IsJoined: true } && DateTime.UtcNow - _lastSync < QuietInterval) return;
            _ = SyncAsync();
        };
        _pollTimer.Start();
    }

    public void Stop()
    {
        _pollTimer.Stop();
        _noticeTimer.Stop();
        StopListening();
    }

    /// Tells the account that nothing is blocked any more on this computer. A service failure is only logged.
    public async Task WithdrawAsync()
    {
        // Nothing is sent unless this computer is linked and the logged-in user is still that
        // account.
        if (!_started || _file.UserId is null) return;
        try
        {
            var auth = await AuthAsync();
            if (auth is not null && auth.UserId == _file.UserId)
                await RequestAsync(
                    auth,
                    HttpMethod.Patch,
                    "sync_state?user_id=eq." + Uri.EscapeDataString(auth.UserId),
                    new JsonObject { ["status"] = "stopped", ["pause_ends_at"] = null, ["updated_by"] = _file.DeviceId },
                    null);
        }
        catch (Exception ex) when (Account.IsServiceError(ex) || ex is JsonException)
        {
            Log.Info("Kon de Chrome-extensie niet laten weten dat er niets meer wordt geblokkeerd: " + ex.Message);
        }
    }

    /// Merges with the account as it is at the moment. Timers, changes and realtime events all go here, a call while one is
    /// running makes it run once more after, because whatever arrived while the first one was working would otherwise wait
    /// up to one more interval.
    public async Task SyncAsync()
    {
        if (!_started) return;
        // Re-entrant calls only set a flag, so at most one pass runs at a time and at most one
        // more follows it.
        if (_busy)
        {
            _again = true;
            return;
        }

        _busy = true;
        try
        {
            do
            {
                // Cleared before each pass, so only calls arriving during this pass cause another
                // one.
                _again = false;
                await SyncCoreAsync();
            }
            while (_again);
        }
        finally
        {
            _busy = false;
        }
    }

    /// Restarts the short wait, so several changes in a row lead to a single check.
    private void NoticeSoon()
    {
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    /// The row is filled from the settings that are already on this computer.
    private async Task<bool> InsertAsync(Auth auth)
    {
        var local = Published.Local();
        var sites = LocalSites();
        var row = local.Columns();
        row["user_id"] = auth.UserId;
        row["updated_by"] = _file.DeviceId;
        row["sites"] = SitesColumn(sites);

        // `ignore-duplicates` keeps the existing row if a second computer is linked first.
        if ((await RequestAsync(auth, HttpMethod.Post, "sync_state", row, "return=representation,resolution=ignore-duplicates")).Count == 0) return false;

        // A fresh file for the new link keeps this computer's DeviceId, and the sites just
        // inserted (at most MaxSites) become the agreed base.
        _file = new SyncFile { UserId = auth.UserId, DeviceId = _file.DeviceId, Sites = [.. sites.Take(MaxSites)] };
        _published = local;
        Save();
        Log.Info("Gekoppeld aan het account: de Chrome-extensie volgt nu de sessie, de webadressen en de Short-Form Content Filter van deze computer.");
        return true;
    }

    /// Publishes what changed on this computer and takes over the merged site list. False when the row changed in between.
    private async Task<bool> PublishAsync(Auth auth, JsonObject row)
    {
        // The old base would wrongly treat the new account's sites as removed, so it is dropped.
        // DeviceId is kept.
        if (_file.UserId != auth.UserId)
        {
            // A different account than before, what was agreed with the old one says nothing about this one.
            _file = new SyncFile { UserId = auth.UserId, DeviceId = _file.DeviceId };
            Log.Info("Gekoppeld aan het account: de Chrome-extensie volgt nu de sessie, de webadressen en de Short-Form Content Filter van deze computer.");
        }

        // The state is only written when this computer's differs from the account's.
        var local = Published.Local();
        // An empty object means the state is not written. If sites also match, no request is made
        // at all.
        var columns = local == Published.Remote(row) ? new JsonObject() : local.Columns();

        // What it holds before and what this computer has done since, the two together are the list that is wanted, and what another computer has taken takes
        // part as it is. One added here and also already in the account is not added twice, and one left withdrawn while another had it is not brought back.
        var remote = row["sites"] is JsonArray column ? NormalizeSites(column.Select(Text).OfType<string>()) : [];
        var agreed = _file.Sites ?? [];
        // Three-way merge against the last agreed list. A local site is kept when it is
        // new here or the account still has it, and an account site is added when it is new there.
        // Example: base {a,b}, local {a,c}, remote {b,d} gives {c,d}. The a removed elsewhere and
        // the b removed here both stay removed. With an empty base, as after linking another
        // account, this is the plain union.
        var sites = NormalizeSites(LocalSites().Where(site => !agreed.Contains(site) || remote.Contains(site)).Concat(remote.Where(site => !agreed.Contains(site))));

        // The merged list replaces this computer's own where they differ.
        if (!SameSites(sites, LocalSites())) WebFilterList.TakeOverUrls(sites);

        var path = "sync_state?user_id=eq." + Uri.EscapeDataString(auth.UserId);

        // The write is made on what the account contained when it was read and carries for that what the column changed at was
        // then, so a change written in between is not lost, it is read and joined above on the next check instead.
        if (!SameSites([.. sites.Take(MaxSites)], remote))
        {
            columns["sites"] = SitesColumn(sites);
            // Compare-and-set on sites_changed_at. If another computer wrote the sites since the
            // row was read, the filter matches no row, the PATCH returns an empty array and
            // PublishAsync returns false. The base and published state are then left as they were,
            // so the next pass merges again.
            path += "&sites_changed_at=eq." + Uri.EscapeDataString(Text(row["sites_changed_at"]) ?? string.Empty);
        }

        if (columns.Count > 0)
        {
            columns["updated_by"] = _file.DeviceId;
            // With return=representation, an empty result means the filter matched nothing, not
            // that the write succeeded.
            if ((await RequestAsync(auth, HttpMethod.Patch, path, columns, "return=representation")).Count == 0) return false;
        }

        // The base and published state move only after the account accepted the write, or when
        // nothing needed writing. The base is what the account holds, so sites past MaxSites stay
        // new here and are not taken as removed elsewhere.
        _file.Sites = [.. sites.Take(MaxSites)];
        _published = local;
        Save();
        return true;
    }

    /// Drops the link with the account, so a later link starts as a first one.
    private void Forget()
    {
        StopListening();
        _published = null;

        if (_file.UserId is null) return;
        // DeviceId survives unlinking, so updated_by stays the same for this computer.
        _file = new SyncFile { DeviceId = _file.DeviceId };
        Save();
        Log.Info("Niet meer gekoppeld aan een account: de Chrome-extensie volgt deze computer niet meer.");
    }

    /// This computer's selected web filter sites, normalized.
    private static List<string> LocalSites() => NormalizeSites(WebFilterList.SelectedUrls());

    /// <summary>
    /// Trimmed, lowercased, passed through WebFilter.StripWww, with empties dropped, duplicates
    /// removed and ordinal sorting. This canonical form is what lets SameSites compare by sequence.
    /// </summary>
    private static List<string> NormalizeSites(IEnumerable<string> hosts) =>
        [.. hosts.Select(host => WebFilter.StripWww(host.Trim().ToLowerInvariant())).Where(host => host.Length > 0).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];

    /// <summary>
    /// A null base, never agreed with any account, always counts as different.
    /// </summary>
    private static bool SameSites(List<string> left, List<string>? right) => right is not null && left.SequenceEqual(right);

    /// The sites column of the row, at most MaxSites of them.
    private static JsonArray SitesColumn(List<string> sites)
    {
        var column = new JsonArray();
        // Only the first MaxSites in ordinal order are written.
        foreach (var site in sites.Take(MaxSites)) column.Add(JsonValue.Create(site));
        return column;
    }

    /// The logged-in account and a session that will not run out within a minute, or null when there is none.
    private static async Task<Auth?> AuthAsync()
    {
        var account = Account.Instance;
        if (account.Client is not { } client || account.UserId is not { } userId || AppConfig.Supabase is not { } settings) return null;

        var session = client.Auth.CurrentSession;
        // The session is refreshed when it expires within a minute, so a request does not start
        // with a token that runs out mid-flight.
        if (session is not null && session.CreatedAt.AddSeconds(session.ExpiresIn) < DateTime.UtcNow.AddMinutes(1))
            await client.Auth.RetrieveSessionAsync();

        string? token = null;
        // A token is only used while Account reports a session. Otherwise null, and nothing is
        // sent.
        if (account.HasSession) token = client.Auth.CurrentSession?.AccessToken;
        return token is { Length: > 0 } ? new Auth(userId, token, settings.Url, settings.PublishableKey) : null;
    }

    private static async Task<JsonObject?> FetchRowAsync(Auth auth) =>
        (await RequestAsync(auth, HttpMethod.Get, "sync_state?select=*&user_id=eq." + Uri.EscapeDataString(auth.UserId), null)).FirstOrDefault() as JsonObject;

    private static async Task<JsonArray> RequestAsync(Auth auth, HttpMethod method, string path, JsonObject? body, string? prefer = null)
    {
        using var request = new HttpRequestMessage(method, auth.Url + "/rest/v1/" + path);
        request.Headers.TryAddWithoutValidation("apikey", auth.Key);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.Token);
        if (prefer is not null) request.Headers.TryAddWithoutValidation("Prefer", prefer);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // At most 200 characters of the error body go into the message.
            var snippet = content.Length > 200 ? content[..200] : content;
            throw new HttpRequestException($"Supabase antwoordde {(int)response.StatusCode} op {method} sync_state: {snippet}");
        }

        // A blank body, 204 or a body that is not an array all give an empty array. Callers read
        // that as "no row".
        return string.IsNullOrWhiteSpace(content) || response.StatusCode == HttpStatusCode.NoContent
            ? []
            : JsonNode.Parse(content) as JsonArray ?? [];
    }

    /// Listens over Realtime for changes to the account's row, so a change made elsewhere is checked at once. When the
    /// subscription fails the poll timer keeps checking.
    private async Task ListenAsync(Supabase.Client client, string userId)
    {
        // The existing channel is reused only for the same client and user. Anything else is torn
        // down first.
        if (_channel is { IsJoined: true } && _channelClient == client && _channelUserId == userId) return;
        StopListening();

        RealtimeChannel? channel = null;
        try
        {
            if (client.Realtime.Socket is not { IsConnected: true }) await client.Realtime.ConnectAsync();
            channel = client.Realtime.Channel("sync-state:" + userId);
            channel.OnPostgresChange((_, _) => Account.Instance.Post(() => _ = SyncAsync()),
                PostgresChangesOptions.ListenType.All,
                new PostgresChangesFilter { Table = "sync_state", Filter = "user_id=eq." + userId });
            await channel.Subscribe();
            (_channel, _channelClient, _channelUserId) = (channel, client, userId);
        }
        catch (Exception ex) when (Account.IsServiceError(ex) || ex is InvalidOperationException)
        {
            Log.Info($"Kon niet luisteren naar wijzigingen van het account, controle blijft elke {PollInterval.TotalSeconds} seconden: {ex.Message}");
            // A channel that was created but failed to subscribe is removed, so it does not linger
            // on the socket.
            if (channel is not null) client.Realtime.Remove(channel);
        }
    }

    private void StopListening()
    {
        if (_channel is not null) _channelClient?.Realtime.Remove(_channel);
        _channel = null;
        _channelClient = null;
        _channelUserId = null;
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// A DateTime of unspecified kind is taken as already UTC.
    /// </summary>
    private static long UnixMs(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    /// <summary>
    /// Milliseconds are written as UTC ISO 8601 with millisecond precision, or null.
    /// </summary>
    private static string? Iso(long? ms) => ms is { } value
        ? DateTimeOffset.FromUnixTimeMilliseconds(value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
        : null;
    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    /// <summary>
    /// A missing, null or non-boolean column counts as off.
    /// </summary>
    private static bool Bool(JsonNode? node) => node is JsonValue value && value.TryGetValue<bool>(out var on) && on;
    /// <summary>
    /// Timestamps without an offset are read as UTC.
    /// </summary>
    private static long? Time(JsonNode? node) => Text(node) is { } text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value.ToUnixTimeMilliseconds() : null;

    private static SyncFile Load()
    {
        try
        {
            // A file holding JSON null also gives a fresh, unlinked state.
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<SyncFile>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Info("sync.json onleesbaar, het account wordt opnieuw gekoppeld: " + ex.Message);
        }
        // An unreadable file starts unlinked, so the next check links as a first one.
        return new SyncFile();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("Kon de koppeling met het account niet opslaan: " + ex.Message);
        }
    }

    /// The session and Short-Form Content Filter state as it is published, compared as a whole.
    private sealed record Published(string Status, long? PauseEndsAt, bool YoutubeShorts, bool InstagramReels, bool FacebookReels, bool SnapchatSpotlight, bool SnapchatStories)
    {
        /// This computer's state as it is published.
        public static Published Local()
        {
            var session = Session.Instance;
            var status = session.State switch
            {
                SessionState.Paused => "paused",
                SessionState.Stopped or SessionState.Completed => "stopped",
                _ => session.IsBlocking ? "running" : "scheduled",
            };
            var shortForm = ShortFormFilter.IsEnabled;
            return new Published(
                status,
                status == "paused" && session.ResumesAt is { } resumes ? UnixMs(resumes.ToUniversalTime()) : null,
                shortForm && ShortFormFilter.YoutubeShorts,
                shortForm && ShortFormFilter.InstagramReels,
                shortForm && ShortFormFilter.FacebookReels,
                shortForm && ShortFormFilter.SnapchatSpotlight,
                shortForm && ShortFormFilter.SnapchatStories);
        }

        /// The account's state as the row holds it. A pause without an end, or one that has ended, counts as running.
        public static Published Remote(JsonObject row)
        {
            // Any status the code does not know counts as stopped.
            var status = Text(row["status"]) is { } saved && saved is "scheduled" or "running" or "paused" ? saved : "stopped";
            var until = status == "paused" ? Time(row["pause_ends_at"]) : null;
            // Example: paused with pause_ends_at one minute ago is read as running with no end.
            // This matches the local side once its pause has ended too.
            if (status == "paused" && (until is null || until <= NowMs())) { status = "running"; until = null; }
            return new Published(
                status,
                until,
                Bool(row["youtube_shorts"]),
                Bool(row["instagram_reels"]),
                Bool(row["facebook_reels"]),
                Bool(row["snapchat_spotlight"]),
                Bool(row["snapchat_stories"]));
        }

        /// The row's columns for this state.
        public JsonObject Columns() => new()
        {
            ["status"] = Status,
            ["pause_ends_at"] = Iso(PauseEndsAt),
            ["youtube_shorts"] = YoutubeShorts,
            ["instagram_reels"] = InstagramReels,
            ["facebook_reels"] = FacebookReels,
            ["snapchat_spotlight"] = SnapchatSpotlight,
            ["snapchat_stories"] = SnapchatStories,
        };
    }

    /// What sync.json holds: the linked account, this computer's id and the sites last agreed with the account.
    private sealed class SyncFile
    {
        public string? UserId { get; set; }
        /// Random rather than anything Windows already has.
        public string DeviceId { get; set; } = $"windows-{Guid.NewGuid():N}";
        public List<string>? Sites { get; set; }
    }

    private sealed record Auth(string UserId, string Token, string Url, string Key);
}
