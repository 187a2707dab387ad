using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObbeVan.Services;

/// <summary>
/// The app's half of the browser extension's pipe (<see cref="ExtensionPipe.Name"/>), served from
/// the app's start. Each browser's native host connects on its own. Every host is told the state its
/// extension must enforce, again whenever it changes, and tells which sites its browser has open.
/// One JSON message a line both ways; the README lists the messages.
/// </summary>
internal sealed class BrowserMonitor
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly object _gate = new();
    // Each connected host, with the addresses its browser reported open last.
    private readonly Dictionary<StreamWriter, string[]> _clients = [];
    private string[] _blocked = [];
    private string[] _ruleSites = [];
    private bool _urlWatching;
    private string? _sent;
    // Replaced at each Start, so a serving loop that outlived a Stop ends by itself.
    private object? _serving;
    private NamedPipeServerStream? _waiting;

    public static BrowserMonitor Instance { get; } = new();

    private BrowserMonitor()
    {
        ShortFormFilter.Changed += (_, _) => Send();
        // Whether a session is active, and whether it counts time toward a daily limit.
        Session.Instance.Changed += (_, _) => Send();
    }

    /// <summary>Serves the pipe; while it is served, a second call does nothing.</summary>
    public void Start()
    {
        object serving = new();
        lock (_gate)
        {
            if (_serving is not null) return;
            _serving = serving;
        }
        Task.Run(() => ServeAsync(serving));
    }

    /// <summary>Ends the pipe, and with it every host's connection: each tells its extension the app is gone.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _serving = null;
            _waiting?.Dispose();
            _waiting = null;
            foreach (StreamWriter client in _clients.Keys) client.Dispose();
            _clients.Clear();
        }
    }

    /// <summary>The sites the session blocks now.</summary>
    public void Apply(IEnumerable<string> urls)
    {
        lock (_gate) _blocked = [.. urls];
        Send();
    }

    /// <summary>The sites Rules block now, and whether a rule waits for a site to be open.</summary>
    public void ApplyRules(IEnumerable<string> sites, bool urlWatching)
    {
        lock (_gate)
        {
            _ruleSites = [.. sites];
            _urlWatching = urlWatching;
        }
        Send();
    }

    /// <summary>Whether a browser has the site (or a subdomain of it) open, as its extension last reported.</summary>
    public bool IsOpen(string host)
    {
        if (WebFilter.NormalizeHost(host) is not { } site) return false;
        string[] domain = [WebFilter.StripWww(site)];
        lock (_gate) return _clients.Values.Any(urls => urls.Any(url => WebFilter.IsBlocked(url, domain)));
    }

    private string State() => JsonSerializer.Serialize(new
    {
        type = "state",
        connected = true,
        active = Session.Instance.State == SessionState.Active,
        blocked = _blocked,
        ruleBlocked = _ruleSites,
        // Open sites matter to Rules that wait for a site, and to a daily limit's count.
        reportOpen = _urlWatching || Session.Instance.TracksDailyLimit,
        elementBlocker = new
        {
            enabled = ShortFormFilter.IsEnabled,
            youtubeShorts = ShortFormFilter.YoutubeShorts,
            instagramReels = ShortFormFilter.InstagramReels,
            facebookReels = ShortFormFilter.FacebookReels,
            snapchatSpotlight = ShortFormFilter.SnapchatSpotlight,
            snapchatStories = ShortFormFilter.SnapchatStories,
            youtubeFeed = ShortFormFilter.YoutubeFeed,
            facebookFeed = ShortFormFilter.FacebookFeed,
            instagramFeed = ShortFormFilter.InstagramFeed,
            linkedInFeed = ShortFormFilter.LinkedInFeed,
        },
    });

    // Only a state that differs from the last one goes out: SegmentGuard hands over its rules every second.
    private void Send()
    {
        lock (_gate)
        {
            string state = State();
            if (state == _sent) return;
            _sent = state;
            foreach (StreamWriter client in _clients.Keys) Write(client, state);
        }
    }

    // A host that went away is dropped by its own read loop.
    private static void Write(StreamWriter client, string line)
    {
        try { client.WriteLine(line); }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { }
    }

    private async Task ServeAsync(object serving)
    {
        bool failed = false;
        while (true)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(ExtensionPipe.Name, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                lock (_gate)
                {
                    if (_serving != serving) { pipe.Dispose(); return; }
                    _waiting = pipe;
                }
                await pipe.WaitForConnectionAsync();
                failed = false;
                NamedPipeServerStream connected = pipe;
                _ = Task.Run(() => TalkAsync(connected));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                pipe?.Dispose();
                lock (_gate) if (_serving != serving) return;
                // Logged once, not on every retry, until a host connects again.
                if (!failed) Log.Info("Browserextensie: de verbinding voor de extensie kan niet worden geopend: " + error.Message);
                failed = true;
                await Task.Delay(RetryDelay);
            }
        }
    }

    private async Task TalkAsync(NamedPipeServerStream pipe)
    {
        var client = new StreamWriter(pipe, Utf8) { AutoFlush = true };
        using var reader = new StreamReader(pipe, Utf8);
        lock (_gate)
        {
            _clients[client] = [];
            Write(client, State());
        }
        try
        {
            while (await reader.ReadLineAsync() is { } line) Receive(client, line);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (_gate) _clients.Remove(client);
            pipe.Dispose();
        }
    }

    // {"type":"open","urls":[…]}: every address the host's browser has open now. Anything else is passed over.
    private void Receive(StreamWriter client, string line)
    {
        try
        {
            if (JsonNode.Parse(line) is not JsonObject { } message || (string?)message["type"] != "open"
                || message["urls"] is not JsonArray urls) return;
            string[] open = [.. urls.Select(url => (string?)url).OfType<string>()];
            lock (_gate)
            {
                if (_clients.ContainsKey(client)) _clients[client] = open;
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
        }
    }
}
