using System.IO.Pipes;

namespace ObbeVan.NativeHost;

// The app's side of the bridge: its pipe carries one JSON message a line, both ways.
internal static partial class Program
{
    // Keeps the app's pipe open for as long as the host runs: every line the app writes goes to
    // Chrome, and Chrome hears it is offline whenever the app is missing or goes away.
    private static async Task RelayFromAppAsync()
    {
        var connected = true;
        while (true)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", ExtensionPipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds);
                using var reader = new StreamReader(pipe, Utf8);
                var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true };
                lock (AppGate) _app = writer;
                connected = true;
                try
                {
                    while (await reader.ReadLineAsync() is { } line)
                    {
                        if (line.Length > 0) await WriteMessageAsync(line);
                    }
                }
                finally
                {
                    lock (AppGate) _app = null;
                }
            }
            catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
            }

            // Told once when the app goes away or is not there, not on every retry.
            if (connected) await WriteMessageAsync(Offline);
            connected = false;
            await Task.Delay(RetryDelay);
        }
    }

    // One message, one line: a line break inside JSON can only be white space, so it becomes a space.
    private static async Task RelayToAppAsync(string message)
    {
        StreamWriter? app;
        lock (AppGate) app = _app;
        if (app is null)
        {
            // Nobody to hand it to: the extension learns that the app is offline.
            await WriteMessageAsync(Offline);
            return;
        }
        try
        {
            await app.WriteLineAsync(message.Replace('\r', ' ').Replace('\n', ' '));
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            await WriteMessageAsync(Offline);
        }
    }
}
