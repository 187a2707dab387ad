using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using Supabase.Gotrue;
using Supabase.Gotrue.Exceptions;
using Supabase.Gotrue.Interfaces;
using Supabase.Postgrest.Exceptions;
using Supabase.Realtime.Exceptions;
using static Supabase.Gotrue.Constants;
using SessionPersistence = Supabase.Gotrue.Interfaces.IGotrueSessionPersistence<Supabase.Gotrue.Session>;

namespace ObbeVan.Services;

/// <summary>
/// The signed-in account. One instance, started on the UI thread once the
/// configuration is loaded.
/// </summary>
///
/// <remarks>
/// Supabase's `Client.Auth.CurrentUser` lives in an in-memory session: after a
/// restart it is null until the library has restored the persisted session.
/// `Account` answers "am I signed in?" from a local file first, so the account
/// stays visible through a restart, and lets the library confirm it.
/// </remarks>
internal sealed class Account
{
    private readonly static string SessionPath = ProtectedFile.PathFor("account.dat");

    /// <summary>
    /// Which account last authenticated on this computer. The session file
    /// holds exactly one account at a time, so this is all it takes to notice
    /// that somebody signs in again with a different account. See
    /// <see cref="_remembered"/>.
    /// </summary>
    private readonly static string UserPath = ProtectedFile.PathFor("account-user.dat");

    public static Account Instance { get; } = new();

    private SynchronizationContext? _ui;

    /// <summary>
    /// The browser sign-in - Google - awaiting its redirect back to the local
    /// callback listener. Null while no such sign-in is in progress.
    /// </summary>
    private BrowserSignIn? _browserSignIn;

    private Account()
    {
    }

    /// <summary>Raised whenever the sign-in state changes.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The account last authenticated on this computer, read at start-up and
    /// cleared only at sign-out. Null until somebody signs in on this computer.
    /// </summary>
    ///
    /// <remarks>
    /// Sign-in compares what was entered against this, not against
    /// `Client.Auth.CurrentUser`, because the two can disagree: the library's
    /// session may be gone while the account is still remembered here.
    /// </remarks>
    private RememberedUser? _remembered = LoadRemembered();

    /// <summary>The library client, or null when Supabase is not configured.</summary>
    public Supabase.Client? Client { get; private set; }

    /// <summary>
    /// True once the library client has been created and has tried to restore
    /// the saved session.
    /// </summary>
    public bool IsStarted { get; private set; }

    /// <summary>
    /// The signed-in user's id - read from the account remembered on this
    /// computer first (<see cref="Remember"/>), so presence survives the
    /// window between the library's session object existing and its actually
    /// holding a session. Null when nobody has signed in on this device.
    /// </summary>
    public string? UserId =>
        _remembered?.Id ?? Client?.Auth.CurrentUser?.Id;

    /// <summary>The signed-in user's email, same precedence as <see cref="UserId"/>.</summary>
    public string? Email =>
        _remembered?.Email ?? Client?.Auth.CurrentUser?.Email;

    /// <summary>Whether somebody is signed in at all.</summary>
    public bool IsSignedIn =>
        UserId != null;

    /// <summary>
    /// Whether the signed-in account has a library session behind it -
    /// <see cref="IsSignedIn"/> may be true before that, when presence was
    /// restored from the remembered account alone.
    /// </summary>
    public bool HasSession =>
        UserId is { } id && Client?.Auth.CurrentSession != null
        && Client.Auth.CurrentUser?.Id == id;

    /// <summary>
    /// Somebody is remembered as signed in on this computer, but its session
    /// did not survive restoring - for example because it ran out while the
    /// computer was offline. Only once start-up has settled.
    /// </summary>
    public bool NeedsSignIn =>
        IsStarted && _remembered != null && Client != null && !HasSession;

    /// <summary>
    /// Whether a session or a remembered account has been stored on this
    /// computer. Read from files, so it holds before the library starts.
    /// </summary>
    public static bool HasStoredSession =>
        File.Exists(SessionPath) || File.Exists(UserPath);

    /// <summary>
    /// Failures that are about reaching the service rather than about the
    /// credentials in use: connection errors, timeouts, and any failure the
    /// library reports.
    /// </summary>
    public static bool IsServiceError(Exception e) =>
        e is HttpRequestException
            or TaskCanceledException
            or GotrueException
            or PostgrestException
            or RealtimeException;

    /// <summary>
    /// Captures the UI thread's context so that Post can route library callbacks back to it. Until
    /// this runs, Post executes actions inline.
    /// </summary>
    public async Task StartAsync()
    {
        _ui = SynchronizationContext.Current;

        // Picks up the account of a session saved on an earlier run before
        // the library restores it.
        if (_remembered == null)
        {
            // Reads the saved session file directly, before InitializeAsync, so a session from an
            // earlier run yields a remembered account even when the library cannot restore it
            // offline.
            var user = new SessionStore().LoadSession()?.User;
            // Only a session whose user has an id is remembered. A missing or unreadable file
            // leaves nobody remembered.
            if (user?.Id is { } id) Remember(id, user.Email);
        }

        if (AppConfig.Supabase is { } settings)
        {
            // Assigned before initializing, so Client is non-null even when InitializeAsync fails.
            // That is what lets NeedsSignIn become true after an offline start.
            Client = CreateClient(settings);

            // InitializeAsync restores the session saved on the previous run
            // and refreshes the JWT. Without a connection it fails; the app
            // carries on without a confirmed session.
            try
            {
                await Client.InitializeAsync();
            }
            catch (Exception e) when (IsServiceError(e))
            {
                Log.Info("Supabase was niet bereikbaar bij het starten: " + e.Message);
            }
        }

        // Set even when Supabase is not configured or initialization failed. Start-up has settled
        // either way.
        IsStarted = true;

        Log.Info(!IsSignedIn
            ? "Niet aangemeld."
            : NeedsSignIn
                ? $"Aangemeld als {Email}, maar de sessie is niet meer geldig: opnieuw inloggen nodig."
                : $"Aangemeld als {Email}.");

        // Raised once here, in addition to any state events the library reported during
        // InitializeAsync.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Signs in with email and password. Returns an error message for the user
    /// on failure, or null on success.
    /// </summary>
    public async Task<string?> SignInAsync(string email, string password)
    {
        var error = await SignInWithPasswordAsync(email, password);
        // Runs whether or not the password sign-in succeeded. A refusal message takes precedence
        // over the sign-in's own result.
        return await RefuseOtherAccountAsync() ?? error;
    }

    private async Task<string?> SignInWithPasswordAsync(string email, string password)
    {
        if (Client == null)
        {
            return "ObbeVan is nog niet gekoppeld aan een Supabase-project: "
                + "appsettings.json ontbreekt of is onvolledig.";
        }

        try
        {
            // Only the email is trimmed. The password is passed exactly as typed.
            var session = await Client.Auth.SignIn(email.Trim(), password);
            if (session == null)
            {
                return "Aanmelden is mislukt. Probeer het later opnieuw.";
            }

            Log.Info($"Aangemeld als {Client.Auth.CurrentUser?.Email}.");
            return null;
        }
        catch (GotrueException e)
        {
            Log.Info($"Aanmelden mislukt ({e.Reason}): {e.Message}");
            // Every bad-credential reason collapses into one message, so the user is not told
            // whether the address or the password was wrong.
            return e.Reason switch
            {
                FailureHint.Reason.UserEmailNotConfirmed =>
                    "Je e-mailadres is nog niet bevestigd. Klik eerst op de link in de bevestigingsmail.",
                FailureHint.Reason.UserBadMultiple
                    or FailureHint.Reason.UserBadPassword
                    or FailureHint.Reason.UserBadLogin
                    or FailureHint.Reason.UserBadEmailAddress =>
                    "E-mailadres of wachtwoord klopt niet.",
                FailureHint.Reason.Offline =>
                    "Geen verbinding met de server. Controleer je internetverbinding.",
                _ => "Aanmelden is mislukt. Probeer het later opnieuw."
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Log.Info("Aanmelden mislukt: " + e.Message);
            return "Geen verbinding met de server. Controleer je internetverbinding.";
        }
    }

    // Browser sign-in ------------------------------------------------------

    /// <summary>
    /// How long the browser gets before the sign-in is abandoned rather than
    /// held open.
    /// </summary>
    private readonly static TimeSpan BrowserSignInTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Signs in with Google: opens the browser on Supabase's sign-in page and
    /// has the browser redirect back to the local callback listener, which
    /// hands the result to <see cref="ReceiveBrowserSignIn"/>. Returns an error
    /// message for the user on failure, or null once the session is in place.
    ///
    /// One sign-in at a time: a second <see cref="SignInWithGoogleAsync"/>
    /// abandons the first.
    /// </summary>
    public async Task<string?> SignInWithGoogleAsync()
    {
        if (Client == null)
        {
            return "ObbeVan is nog niet gekoppeld aan een Supabase-project: "
                + "appsettings.json ontbreekt of is onvolledig.";
        }

        // Without the callback listener the redirect comes back to nothing and
        // the successful sign-in looks exactly like a page that spins forever.
        if (!ExtensionStatusServer.Instance.IsListening)
        {
            // The port named here must match the one in RedirectTo below.
            return "Inloggen met Google lukt nu niet: poort 18492 is bezet. "
                + "Log in met je e-mailadres en wachtwoord.";
        }

        // Before the browser opens, not after the await: a second click during
        // the await must find a registration to abandon.
        var pending = new BrowserSignIn();
        // Swaps in the new registration atomically and abandons the previous one. The older call's
        // wait is cancelled and its cancellation propagates to that call's caller, while its
        // Outcome gets the "pressed again" message.
        Interlocked.Exchange(ref _browserSignIn, pending)?.Abandon();

        try
        {
            var state = await Client.Auth.SignIn(
                Constants.Provider.Google,
                new SignInOptions
                {
                    FlowType = Constants.OAuthFlowType.PKCE,
                    RedirectTo = "http://127.0.0.1:18492/auth/callback",

                    // Lets the user pick the account rather than Google
                    // choosing one silently.
                    QueryParams = new Dictionary<string, string>
                    {
                        ["prompt"] = "select_account"
                    }
                });

            // UseShellExecute is required to open a URL in the default browser. Without a handler,
            // Process.Start throws Win32Exception, which is caught below.
            Process.StartShell(new ProcessStartInfo(state.Uri.ToString()) { UseShellExecute = true });
            Log.Info("Inloggen met Google gestart in de browser.");

            // Bounded, so a browser that never comes back does not keep this
            // registration open.
            BrowserCallback callback;
            try
            {
                // WaitAsync throws TimeoutException after ten minutes. It is turned into
                // OperationCanceledException, which is not caught here and reaches the caller.
                callback = await pending.Callback.Task.WaitAsync(BrowserSignInTimeout);
            }
            catch (TimeoutException)
            {
                Log.Info("Inloggen met Google afgebroken: de browser kwam niet terug.");
                throw new OperationCanceledException();
            }

            // Without a code, Error is never null, because ReceiveBrowserSignIn substitutes
            // "no_code".
            var error = callback.Code is { } code
                ? await ExchangeAsync(state.PKCEVerifier, code)
                : DescribeBrowserError(callback.Error);

            // Answers the callback listener with the same result the caller gets. Null means
            // success.
            pending.Outcome.TrySetResult(error);
            return error;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Info("Browser niet geopend voor inloggen met Google: " + e.Message);
            return "De browser kon niet worden geopend om met Google in te loggen.";
        }
        finally
        {
            // Clears the slot only if it still holds this attempt. A newer attempt that replaced
            // it stays registered.
            Interlocked.CompareExchange(ref _browserSignIn, null, pending);

            // A sign-in that ends without an outcome still answers whoever is
            // waiting on the callback listener's side.
            pending.Outcome.TrySetResult("Het inloggen is niet afgerond.");
        }
    }

    /// <summary>
    /// Called by <see cref="ExtensionStatusServer"/> with the result of the
    /// browser's redirect to the callback listener: the authorization code, or
    /// the error Supabase reported. Returns the task that completes with the
    /// sign-in's outcome, or null when no browser sign-in is waiting.
    /// </summary>
    public Task<string>? ReceiveBrowserSignIn(string? code, string? error)
    {
        // Pairs with the Interlocked writes, so the listener thread sees the latest registration.
        var pending = Volatile.Read(ref _browserSignIn);
        // TrySetResult fails when the callback was already settled, by a repeated redirect, an
        // abandonment or a timeout. Such a redirect is treated like one with no sign-in waiting.
        if (pending == null
            || !pending.Callback.TrySetResult(new BrowserCallback(code, error ??
                (code == null ? "no_code" : null))))
        {
            return null;
        }

        return pending.Outcome.Task;
    }

    private async Task<string?> ExchangeAsync(string verifier, string code)
    {
        var error = await ExchangeCodeAsync(verifier, code);
        return await RefuseOtherAccountAsync() ?? error;
    }

    private async Task<string?> ExchangeCodeAsync(string verifier, string code)
    {
        try
        {
            // Client was checked before the browser opened. It is only ever replaced with a new
            // client, never set back to null.
            var session = await Client!.Auth.ExchangeCodeForSession(verifier, code);
            if (session == null)
            {
                return "Inloggen met Google is mislukt. Probeer het opnieuw.";
            }

            Log.Info($"Aangemeld met Google als {Client.Auth.CurrentUser?.Email}.");
            return null;
        }
        catch (GotrueException e)
        {
            Log.Info($"Inloggen met Google mislukt ({e.Reason}): {e.Message}");
            return e.Reason == FailureHint.Reason.Offline
                ? "Geen verbinding met de server. Controleer je internetverbinding."
                : "Inloggen met Google is mislukt. Probeer het opnieuw.";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Log.Info("Inloggen met Google mislukt: " + e.Message);
            return "Geen verbinding met de server. Controleer je internetverbinding.";
        }
    }

    /// <summary>
    /// What a rejected redirect means, in the same Dutch as the rest of the
    /// sign-in flow.
    /// </summary>
    private static string DescribeBrowserError(string? error)
    {
        Log.Info("Inloggen met Google niet afgerond: " + error);
        // "access_denied" is the error the provider reports when the user declines. Any other
        // error gets the generic message.
        return error == "access_denied"
            ? "Inloggen met Google is geannuleerd."
            : "Inloggen met Google is niet afgerond. Probeer het opnieuw.";
    }

    /// <summary>
    /// Signs out. The remembered account is forgotten even when the server
    /// cannot be reached: signing out while offline is still signing out.
    ///
    /// The account's data is withdrawn before the account goes.
    /// </summary>
    public async Task SignOutAsync()
    {
        // Nothing to do when Supabase is not configured or nobody is signed in. Nothing is
        // withdrawn or logged in that case.
        if (Client == null || !IsSignedIn)
        {
            return;
        }

        // Runs while the remembered account is still in place, before Forget clears it.
        await AccountSync.Instance.WithdrawAsync();

        // Forgets before contacting the server, so a failed server sign-out still leaves the
        // computer signed out. It also keeps the SignedOut event from being read as an expired
        // session.
        Forget();

        try
        {
            await Client.Auth.SignOut(SignOutScope.Local);
        }
        catch (Exception e) when (IsServiceError(e))
        {
            // The old client may still hold the session and keep its realtime
            // socket open: discard the saved session, close the socket and
            // start a fresh client.
            Log.Info("Afmelden bij de server mislukt, alleen lokaal afgemeld: " + e.Message);
            new SessionStore().DestroySession();
            // Closes the old client's socket before it is replaced. Nothing else would close it
            // once Client points at the new one.
            Client.Realtime.Disconnect(WebSocketCloseStatus.NormalClosure, "Programmatic Disconnect");
            // Any late event from the old client is now ignored by the client check in
            // OnAuthStateChanged.
            Client = CreateClient(AppConfig.Supabase!);
        }

        Log.Info("Afgemeld.");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Closes the realtime socket so the app can exit.
    /// </summary>
    public void Shutdown()
    {
        try
        {
            Client?.Realtime.Disconnect(WebSocketCloseStatus.NormalClosure, "Programmatic Disconnect");
        }
        catch (Exception e) when (IsServiceError(e) || e is InvalidOperationException)
        {
            Log.Info("Realtime-verbinding niet netjes gesloten: " + e.Message);
        }
    }

    /// <summary>
    /// Runs an action on the thread that owns the UI.
    /// </summary>
    public void Post(Action action)
    {
        // Runs inline before StartAsync has captured a context, and when already on the UI thread.
        // Otherwise the action is queued.
        if (_ui == null || SynchronizationContext.Current == _ui)
        {
            action();
        }
        else
        {
            _ui.Post(_ => action(), null);
        }
    }

    private Supabase.Client CreateClient(SupabaseSettings settings)
    {
        var client = new Supabase.Client(
            settings.Url,
            settings.PublishableKey,
            new Supabase.SupabaseOptions
            {
                AutoRefreshToken = true,
                AutoConnectRealtime = false,
                SessionHandler = new SessionStore()
            });

        // The handler captures its own client, so events from a replaced client can be told apart.
        client.Auth.AddStateChangedListener((_, state) => Post(() => OnAuthStateChanged(client, state)));
        return client;
    }

    private void OnAuthStateChanged(Supabase.Client client, AuthState state)
    {
        // After a sign-out the old client is replaced but may still report one
        // last event; acting on it would override the change made there.
        if (client != Client)
        {
            return;
        }

        if (client.Auth.CurrentUser is { Id: { } id })
        {
            // A different account never overwrites the remembered one here.
            // RefuseOtherAccountAsync signs it out again.
            if (_remembered == null || _remembered.Id == id)
            {
                Remember(id, client.Auth.CurrentUser.Email);
            }
        }
        else if (state == AuthState.SignedOut && _remembered != null)
        {
            // The account stays signed in until the same account signs in
            // again.
            Log.Info($"De sessie van {_remembered.Email} is niet meer geldig. "
                + "Het account blijft aangemeld en de blokkering loopt door tot je opnieuw inlogt.");
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    // Remembered account ---------------------------------------------------

    /// <summary>
    /// Signs the other account out again when somebody just signed in as a
    /// different one than the account remembered on this computer. Returns a
    /// message for the caller - with the remembered account named - or null
    /// when the sign-in stands.
    /// </summary>
    private async Task<string?> RefuseOtherAccountAsync()
    {
        // Returns null on a first sign-in on this computer, when nobody holds a session (for
        // example after a failed sign-in), and when the same account signed in again.
        if (_remembered is not { } remembered
            || Client?.Auth.CurrentUser?.Id is not { } id
            || id == remembered.Id)
        {
            return null;
        }

        Log.Info($"Aanmelden met een ander account geweigerd: {remembered.Email} is nog aangemeld.");

        try
        {
            // Only the local session is dropped, so the other account's sessions elsewhere are
            // untouched.
            await Client.Auth.SignOut(SignOutScope.Local);
        }
        catch (Exception e) when (IsServiceError(e))
        {
            new SessionStore().DestroySession();
            Client.Realtime.Disconnect(WebSocketCloseStatus.NormalClosure, "Programmatic Disconnect");
            Client = CreateClient(AppConfig.Supabase!);
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return $"Log opnieuw in met {remembered.Email}. "
            + "Wil je een ander account gebruiken, log dan eerst uit.";
    }

    /// <summary>
    /// Remembers `id` as the account signed in on this computer, persisted
    /// with the same file protection as the session.
    /// </summary>
    private void Remember(string id, string? email)
    {
        // Token refreshes report the same user repeatedly. Skipping unchanged values avoids
        // rewriting the file each time.
        if (_remembered is { } kept && kept.Id == id && kept.Email == email)
        {
            return;
        }

        _remembered = new RememberedUser(id, email);
        // The file holds one account. Writing replaces whatever was remembered before.
        ProtectedFile.Write(UserPath, JsonSerializer.Serialize(_remembered));
    }

    /// <summary>Forgets any remembered account, at sign-out.</summary>
    private void Forget()
    {
        _remembered = null;
        ProtectedFile.Delete(UserPath);
    }

    private static RememberedUser? LoadRemembered()
    {
        var json = ProtectedFile.Read(UserPath);
        if (json == null)
        {
            return null;
        }

        try
        {
            var user = JsonSerializer.Deserialize<RememberedUser>(json);
            // A record without an id, or a file holding JSON null, counts as nobody remembered.
            return user is { Id.Length: > 0 } ? user : null;
        }
        catch (JsonException e)
        {
            Log.Info("Onthouden account onleesbaar: " + e.Message);
            return null;
        }
    }

    private sealed record RememberedUser(string Id, string? Email);

    /// <summary>
    /// One browser sign-in in progress: the callback the redirect's parameters
    /// arrive through, and the outcome the caller of
    /// <see cref="ReceiveBrowserSignIn"/> observes.
    /// </summary>
    private sealed class BrowserSignIn
    {
        /// <summary>
        /// Continuations run asynchronously, so the listener thread that settles this does not
        /// itself run the rest of the sign-in.
        /// </summary>
        public TaskCompletionSource<BrowserCallback> Callback { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Settled with the sign-in's outcome - a message on failure, null on
        /// success.
        /// </summary>
        public TaskCompletionSource<string?> Outcome { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Cancels this registration's wait and answers its caller, when a
        /// newer attempt takes its place.
        /// </summary>
        public void Abandon()
        {
            Callback.TrySetCanceled();
            Outcome.TrySetResult("Er is opnieuw op Inloggen met Google gedrukt; gebruik het nieuwste tabblad.");
        }
    }

    private sealed record BrowserCallback(string? Code, string? Error);

    /// <summary>
    /// Keeps the library's session in the protected file `account.dat`.
    /// </summary>
    private sealed class SessionStore : SessionPersistence
    {
        /// <summary>
        /// Called by the library whenever it obtains or refreshes a session, replacing the previous
        /// file.
        /// </summary>
        public void SaveSession(Supabase.Gotrue.Session session)
        {
            ProtectedFile.Write(SessionPath, JsonSerializer.Serialize(session));
        }

        public void DestroySession()
        {
            ProtectedFile.Delete(SessionPath);
        }

        public Supabase.Gotrue.Session? LoadSession()
        {
            var json = ProtectedFile.Read(SessionPath);
            if (json == null)
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<Supabase.Gotrue.Session>(json);
            }
            catch (JsonException e)
            {
                // A fresh sign-in replaces the file; until then there is no
                // session, exactly as if the file had never been written.
                Log.Info("Opgeslagen aanmelding onleesbaar, opnieuw aanmelden nodig: " + e.Message);
                return null;
            }
        }
    }
}
