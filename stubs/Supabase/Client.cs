// Stand-in for Supabase's C# client (not served by the package registry here): the members ObbeVan calls.
namespace Supabase;

public sealed class SupabaseOptions
{
    public bool AutoRefreshToken { get; set; } = true;
    public bool AutoConnectRealtime { get; set; }
    public Gotrue.Interfaces.IGotrueSessionPersistence<Gotrue.Session>? SessionHandler { get; set; }
}

public sealed class Client(string url, string key, SupabaseOptions? options = null)
{
    public Gotrue.GotrueClient Auth { get; } = new();
    public Realtime.RealtimeClient Realtime { get; } = new();

    public Task InitializeAsync() => throw Todo.Account;
}

internal static class Todo
{
    public static NotImplementedException Account => new("Account, subscription and account sync, against a Supabase stand-in");
}
