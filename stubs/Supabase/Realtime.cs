// Stand-in for Supabase's C# client (not served by the package registry here): change notices (Realtime).
using System.Net.WebSockets;

namespace Supabase.Realtime
{
    public sealed class RealtimeClient
    {
        public Interfaces.IRealtimeSocket? Socket { get; private set; }

        public Task ConnectAsync() => throw Todo.Account;
        public RealtimeChannel Channel(string name) => throw Todo.Account;
        public void Remove(RealtimeChannel channel) => throw Todo.Account;
        public void Disconnect(WebSocketCloseStatus status, string reason) => throw Todo.Account;
    }

    public sealed class RealtimeChannel
    {
        public bool IsJoined { get; private set; }

        public void OnPostgresChange(Action<RealtimeChannel, PostgresChanges.PostgresChangesResponse> handler,
            PostgresChanges.PostgresChangesOptions.ListenType listenType, PostgresChanges.PostgresChangesFilter filter) => throw Todo.Account;
        public Task Subscribe() => throw Todo.Account;
    }
}

namespace Supabase.Realtime.Interfaces
{
    public interface IRealtimeSocket
    {
        bool IsConnected { get; }
    }
}

namespace Supabase.Realtime.PostgresChanges
{
    public static class PostgresChangesOptions
    {
        public enum ListenType { All, Inserts, Updates, Deletes }
    }

    public sealed class PostgresChangesFilter
    {
        public string? Table { get; set; }
        public string? Filter { get; set; }
    }

    public sealed class PostgresChangesResponse
    {
        public string? Payload { get; set; }
    }
}

namespace Supabase.Realtime.Exceptions
{
    public sealed class RealtimeException(string message) : Exception(message);
}
