// Stand-in for Supabase's C# client (not served by the package registry here): change notices (Realtime).
// The notices come as a streamed HTTP response per channel, one JSON line per change.
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using Supabase.Realtime.Exceptions;
using Supabase.Realtime.PostgresChanges;

namespace Supabase.Realtime
{
    public sealed class RealtimeClient
    {
        private readonly Client _client;
        private readonly List<RealtimeChannel> _channels = [];

        internal RealtimeClient(Client client) => _client = client;

        public Interfaces.IRealtimeSocket? Socket { get; private set; }

        /// <summary>Makes sure the service's realtime side answers; each channel opens its own stream.</summary>
        public async Task ConnectAsync()
        {
            using var request = _client.Request(HttpMethod.Get, "/realtime/v1/");
            using var response = await Client.Http.SendAsync(request);
            if (!response.IsSuccessStatusCode) throw new RealtimeException($"Realtime answered {(int)response.StatusCode}");
            Socket = new Connection();
        }

        public RealtimeChannel Channel(string name)
        {
            var channel = new RealtimeChannel(_client);
            _channels.Add(channel);
            return channel;
        }

        public void Remove(RealtimeChannel channel)
        {
            channel.Leave();
            _channels.Remove(channel);
        }

        public void Disconnect(WebSocketCloseStatus status, string reason)
        {
            foreach (var channel in _channels) channel.Leave();
            _channels.Clear();
            Socket = null;
        }

        private sealed class Connection : Interfaces.IRealtimeSocket
        {
            public bool IsConnected => true;
        }
    }

    public sealed class RealtimeChannel
    {
        private readonly Client _client;
        private Action<RealtimeChannel, PostgresChangesResponse>? _handler;
        private string _query = string.Empty;

        /// <summary>The channel's own HTTP client, without a timeout: its stream stays open while the channel is joined.</summary>
        private HttpClient? _stream;
        private HttpResponseMessage? _response;

        internal RealtimeChannel(Client client) => _client = client;

        public bool IsJoined { get; private set; }

        public void OnPostgresChange(Action<RealtimeChannel, PostgresChangesResponse> handler,
            PostgresChangesOptions.ListenType listenType, PostgresChangesFilter filter)
        {
            // The app listens to every kind of change (ListenType.All), which is all the stream sends.
            _handler += handler;
            _query = "table=" + Uri.EscapeDataString(filter.Table ?? string.Empty)
                + "&filter=" + Uri.EscapeDataString(filter.Filter ?? string.Empty);
        }

        /// <summary>Joined once the service accepts the stream; it stays joined until the stream ends.</summary>
        public async Task Subscribe()
        {
            var stream = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            using var request = _client.Request(HttpMethod.Get, "/realtime/v1/changes?" + _query);
            HttpResponseMessage response;
            try
            {
                response = await stream.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            if (!response.IsSuccessStatusCode)
            {
                stream.Dispose();
                throw new RealtimeException($"Realtime refused the channel: {(int)response.StatusCode}");
            }
            (_stream, _response) = (stream, response);
            IsJoined = true;
            _ = ReadAsync(stream, response);
        }

        private async Task ReadAsync(HttpClient stream, HttpResponseMessage response)
        {
            try
            {
                using (response)
                using (var reader = new StreamReader(await response.Content.ReadAsStreamAsync()))
                {
                    // Empty lines only keep the connection alive.
                    while (await reader.ReadLineAsync() is { } line)
                    {
                        if (line.Length > 0) _handler?.Invoke(this, new PostgresChangesResponse { Payload = line });
                    }
                }
            }
            catch (Exception e) when (e is IOException or WebException or ObjectDisposedException or HttpRequestException)
            {
                // Left, or the connection broke: the channel is no longer joined.
            }
            finally
            {
                if (_stream == stream) IsJoined = false;
            }
        }

        internal void Leave()
        {
            IsJoined = false;
            _response?.Dispose();
            _stream?.Dispose();
            (_stream, _response) = (null, null);
        }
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
        public enum ListenType { All }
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
