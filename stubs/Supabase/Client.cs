// Stand-in for Supabase's C# client (not served by the package registry here): the members ObbeVan calls,
// speaking HTTP to the service at the URL it is given (here the stand-in in stubs/SupabaseService).
using System.Net.Http;
using System.Net.Http.Headers;

namespace Supabase;

public sealed class SupabaseOptions
{
    public bool AutoRefreshToken { get; set; } = true;
    public bool AutoConnectRealtime { get; set; }
    public Gotrue.Interfaces.IGotrueSessionPersistence<Gotrue.Session>? SessionHandler { get; set; }
}

public sealed class Client
{
    /// <summary>One client for the short requests; one over 20 seconds fails with a timeout.</summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public Client(string url, string key, SupabaseOptions? options = null)
    {
        Url = url;
        Key = key;
        Options = options ?? new SupabaseOptions();
        Auth = new Gotrue.GotrueClient(this);
        Realtime = new Realtime.RealtimeClient(this);
    }

    internal string Url { get; }
    internal string Key { get; }
    internal SupabaseOptions Options { get; }

    public Gotrue.GotrueClient Auth { get; }
    public Realtime.RealtimeClient Realtime { get; }

    /// <summary>The table named by the model's Table attribute.</summary>
    public Postgrest.Table<TModel> From<TModel>() where TModel : Postgrest.Models.BaseModel, new() => new(this);

    /// <summary>Restores the session saved through SessionHandler and refreshes it.</summary>
    public async Task InitializeAsync()
    {
        await Auth.RestoreAsync();
        if (Options.AutoConnectRealtime) await Realtime.ConnectAsync();
    }

    /// <summary>A request carrying the project's key and, once signed in, the session's token.</summary>
    internal HttpRequestMessage Request(HttpMethod method, string path, string? token = null)
    {
        var request = new HttpRequestMessage(method, Url + path);
        request.Headers.TryAddWithoutValidation("apikey", Key);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token ?? Auth.CurrentSession?.AccessToken ?? Key);
        return request;
    }
}
