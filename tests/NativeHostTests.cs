/*
 * Each test starts the native host and talks to it in Chrome's native messaging framing: a
 * four-byte little-endian length, then that many bytes of UTF-8 JSON. WriteFrameAsync and
 * ReadFrameAsync do this over the host's stdin and stdout. The app side is a named pipe server
 * that carries one JSON message per line, so the host has to move each message between framed form
 * and a single line. Every read is capped at ten seconds, so a host that stays silent fails the
 * test instead of hanging it.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace ObbeVan.Tests;

// Plays Chrome on the host's stdin/stdout and the app on the pipe.
public sealed class NativeHostTests
{
    /// <summary>
    /// What the host must frame back to Chrome when no app is listening on the pipe.
    /// </summary>
    private const string OfflineState = "{\"type\":\"state\",\"connected\":false,\"active\":false}";

    [Fact]
    public async Task RelaysBothWaysBetweenChromeAndTheApp()
    {
        // The pipe server exists before the host starts, so the host finds it when it tries to
        // connect.
        using var app = Programs.ServePipe();
        using var started = Programs.StartHost();
        var host = started.Process;
        await app.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var fromHost = new StreamReader(app, Encoding.UTF8);
        var toHost = new StreamWriter(app, new UTF8Encoding(false)) { AutoFlush = true };

        // The app's line first: once Chrome has it, the host holds the pipe, and Chrome's message is not answered
        // offline because the host had not finished connecting.
        await toHost.WriteLineAsync("{\"type\":\"state\",\"connected\":true,\"active\":true}");
        Assert.Equal("{\"type\":\"state\",\"connected\":true,\"active\":true}", await ReadFrameAsync(host));

        // The body holds a raw newline. The assertion expects it to arrive as a space, which keeps
        // the message on one pipe line.
        await WriteFrameAsync(host, "{\"type\":\"open\",\n\"url\":\"https://example.com/\"}");
        Assert.Equal("{\"type\":\"open\", \"url\":\"https://example.com/\"}",
            await fromHost.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// No pipe server is created, so the host's only answer to any frame is OfflineState.
    /// </summary>
    [Fact]
    public async Task TellsChromeTheAppIsOfflineWhenNobodyListens()
    {
        using var started = Programs.StartHost();
        var host = started.Process;
        await WriteFrameAsync(host, "{\"type\":\"hello\"}");
        Assert.Equal(OfflineState, await ReadFrameAsync(host));
    }

    /// <summary>
    /// A negative length, and one byte past 1 MiB (1048577).
    /// </summary>
    [Theory]
    [InlineData(-1)]
    [InlineData((1 << 20) + 1)]
    public async Task ABadLengthEndsTheHost(int length)
    {
        using var started = Programs.StartHost();
        var host = started.Process;
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, length);
        // Only the header is sent. The host has to reject it from the length alone, before any
        // body arrives.
        await host.StandardInput.BaseStream.WriteAsync(header, 0, 4);
        await host.StandardInput.BaseStream.FlushAsync();
        Assert.True(host.WaitForExit(10000), "the host kept running after a bad header");
    }

    internal static async Task WriteFrameAsync(Process host, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        var stdin = host.StandardInput.BaseStream;
        await stdin.WriteAsync(header, 0, 4);
        await stdin.WriteAsync(body, 0, body.Length);
        await stdin.FlushAsync();
    }

    internal static async Task<string> ReadFrameAsync(Process host)
    {
        var stdout = host.StandardOutput.BaseStream;
        var header = new byte[4];
        await stdout.ReadExactlyAsync(header).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        // The body is sized from the header's length. ReadExactlyAsync then waits until every byte
        // of it has come.
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await stdout.ReadExactlyAsync(body).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return Encoding.UTF8.GetString(body);
    }
}
