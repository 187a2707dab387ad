using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace ObbeVan.NativeHost;

// A bridge, not a second app: it holds no state, parses no policy, and teaches no
// rules. It frames messages between Chrome's native-messaging channel (four length
// bytes followed by UTF-8 JSON, on the host's stdin/stdout) and the running app's
// pipe. The app owns every decision, so a stale copy of this binary has nothing to
// disagree with — it simply speaks the same protocol.
internal static partial class Program
{
    // Reconnect often enough that an app started late gets picked up, rarely enough
    // that an app that is not installed costs next to nothing.
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    // Chrome caps messages at 1 MB; enforce the same bound rather than trust it.
    private const int MaxMessageBytes = 1 << 20;

    private static readonly UTF8Encoding Utf8 = new(false);

    private static readonly string Offline = new JsonObject
    {
        ["type"] = "state",
        ["connected"] = false,
        ["active"] = false
    }.ToJsonString();

    private static readonly Stream Stdout = Console.OpenStandardOutput();
    private static readonly SemaphoreSlim StdoutGate = new(1, 1);
    private static readonly object AppGate = new();
    private static StreamWriter? _app;

    private static async Task Main()
    {
        // Runs unawaited; once stdin closes and Main returns, the process exits without it.
        _ = Task.Run(RelayFromAppAsync);
        using var stdin = Console.OpenStandardInput();
        while (await ReadMessageAsync(stdin) is { } message)
        {
            await RelayToAppAsync(message);
        }
        // Chrome closes the pipe when the extension goes away; a host with nothing
        // to bridge has no reason to linger.
    }

    private static async Task<string?> ReadMessageAsync(Stream stdin)
    {
        var header = new byte[4];
        if (!await ReadExactlyAsync(stdin, header)) return null;
        // Header bytes 10 00 00 00 give a 16-byte body.
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A negative or oversized length ends the session rather than being skipped, since the
        // stream cannot be resynced past a bad header.
        if (length < 0 || length > MaxMessageBytes) return null;
        var body = new byte[length];
        return await ReadExactlyAsync(stdin, body) ? Utf8.GetString(body) : null;
    }

    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer);
            return true;
        }
        catch (EndOfStreamException)
        {
            // End of input, even partway through a frame, counts as the channel closing.
            return false;
        }
    }

    private static async Task WriteMessageAsync(string json)
    {
        var body = Utf8.GetBytes(json);
        // An oversized reply is dropped whole, never cut, so every frame written stays valid.
        if (body.Length > MaxMessageBytes) return;
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        // One writer at a time, so the header and body of concurrent replies never interleave.
        await StdoutGate.WaitAsync();
        try
        {
            await Stdout.WriteAsync(header);
            await Stdout.WriteAsync(body);
            await Stdout.FlushAsync();
        }
        catch (IOException)
        {
        }
        finally
        {
            StdoutGate.Release();
        }
    }
}
