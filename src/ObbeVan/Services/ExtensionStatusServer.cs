using System.Net;
using System.Text;

namespace ObbeVan.Services;

/// <summary>
/// The local listener on http://127.0.0.1:18492/ that the browser comes back to after a sign-in with
/// Google (/auth/callback). The code or error goes to <see cref="Account.ReceiveBrowserSignIn"/>, and the
/// browser tab is answered with the outcome.
/// </summary>
internal sealed class ExtensionStatusServer
{
    /// <summary>The port must match the one in Account's RedirectTo.</summary>
    private const string Prefix = "http://127.0.0.1:18492/";

    public static ExtensionStatusServer Instance { get; } = new();

    private readonly HttpListener _listener = new() { Prefixes = { Prefix } };

    private ExtensionStatusServer()
    {
    }

    public bool IsListening => _listener.IsListening;

    public void Start()
    {
        if (_listener.IsListening) return;
        try
        {
            _listener.Start();
        }
        // Mono reports a port another program holds with a SocketException.
        catch (Exception e) when (e is HttpListenerException or System.Net.Sockets.SocketException)
        {
            // Account tells the user when Google sign-in is tried.
            Log.Info("Poort 18492 is bezet, inloggen met Google werkt niet: " + e.Message);
            return;
        }
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            _ = AnswerAsync(context);
        }
    }

    private static async Task AnswerAsync(HttpListenerContext context)
    {
        var response = context.Response;
        string text;
        if (context.Request.Url.AbsolutePath != "/auth/callback")
        {
            response.StatusCode = 404;
            text = "Niet gevonden.";
        }
        else if (Account.Instance.ReceiveBrowserSignIn(context.Request.QueryString["code"], context.Request.QueryString["error"]) is { } outcome)
        {
            text = await outcome ?? "Je bent aangemeld bij ObbeVan. Je kunt dit tabblad sluiten.";
        }
        else
        {
            text = "Er wacht geen aanmelding met Google. Begin opnieuw in ObbeVan.";
        }

        var body = Encoding.UTF8.GetBytes("<!doctype html><meta charset=\"utf-8\"><title>ObbeVan</title><p>"
            + WebUtility.HtmlEncode(text) + "</p>");
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = body.Length;
        try
        {
            await response.OutputStream.WriteAsync(body, 0, body.Length);
            response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The browser tab was closed before the answer came.
        }
    }
}
