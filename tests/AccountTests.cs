using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ObbeVan.Models;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

// The account, its subscription and the account sync against the Supabase stand-in. The tests run on one thread
// that stands for the app's UI thread, where Account.Post, the sync's passes and the realtime notices land.
public sealed class AccountTests : IDisposable
{
    private const string Ada = "5b0c1e2a-0000-4000-8000-000000000001";
    private const string Offline = "Geen verbinding met de server. Controleer je internetverbinding.";

    private static readonly HttpClient Http = new();
    private readonly string _serviceKey = Guid.NewGuid().ToString("N");
    private readonly Started _standIn;

    public AccountTests() => _standIn = Programs.StartStandIn(_serviceKey);

    public void Dispose() => _standIn.Dispose();

    [Fact]
    public Task SignInLinksTheComputerAndSignOutWithdrawsAndForgets() => OnUi(async () =>
    {
        Assert.Null(await Account.Instance.SignInAsync(" ada@example.com ", "ada-wachtwoord"));
        Assert.True(Account.Instance.HasSession);
        Assert.True(await Until(() => Linked()));
        Assert.Equal("scheduled", (string?)(await RowAsync())?["status"]);

        await Account.Instance.SignOutAsync();

        Assert.False(Account.Instance.IsSignedIn || Account.HasStoredSession);
        Assert.Equal("stopped", (string?)(await RowAsync())?["status"]);
        Assert.True(await Until(() => !Linked()));
    });

    [Theory]
    [InlineData("ada@example.com", "fout", "E-mailadres of wachtwoord klopt niet.")]
    [InlineData("cor@example.com", "cor-wachtwoord", "Je e-mailadres is nog niet bevestigd. Klik eerst op de link in de bevestigingsmail.")]
    [InlineData("ada@example.com", "ada-wachtwoord", Offline)]
    public Task SignInRefusesWithWhatTheServiceMeans(string email, string password, string message) => OnUi(async () =>
    {
        if (message == Offline) StopStandIn();
        Assert.Equal(message, await Account.Instance.SignInAsync(email, password));
        Assert.False(Account.Instance.IsSignedIn);
    });

    [Fact]
    public Task AnotherAccountIsRefusedWhileOneIsRemembered() => OnUi(async () =>
    {
        await SignInAsync();
        Assert.Equal("Log opnieuw in met ada@example.com. Wil je een ander account gebruiken, log dan eerst uit.",
            await Account.Instance.SignInAsync("bram@example.com", "bram-wachtwoord"));
        Assert.Equal(Ada, Account.Instance.UserId);
        Assert.Null(Account.Instance.Client!.Auth.CurrentUser);
    });

    // The browser, played by the test: the sign-in URL reaches a stand-in xdg-open, the test follows it to the
    // account choice and picks an account or declines; the redirect goes to ExtensionStatusServer's callback.
    [Theory]
    [InlineData(true, null, "Je bent aangemeld bij ObbeVan. Je kunt dit tabblad sluiten.")]
    [InlineData(false, "Inloggen met Google is geannuleerd.", "Inloggen met Google is geannuleerd.")]
    public Task GoogleSignInComesBackThroughTheCallback(bool choose, string? outcome, string page) => OnUi(async () =>
    {
        var opened = Programs.BrowserStandIn();
        ExtensionStatusServer.Instance.Start();
        var signIn = Account.Instance.SignInWithGoogleAsync();
        Assert.True(await Until(() => File.Exists(opened)));

        var url = new Uri(File.ReadAllText(opened));
        var choice = await Http.GetStringAsync(url);
        var link = Regex.Match(choice, choose ? $"href=\"([^\"]*user={Ada})\"" : "href=\"([^\"]*error=access_denied[^\"]*)\"").Groups[1].Value;
        Assert.Contains(page, await Http.GetStringAsync(new Uri(url, WebUtility.HtmlDecode(link))));
        Assert.Equal(outcome, await signIn);
        Assert.Equal(choose, Account.Instance.HasSession);
    });

    // Unpaid, the session stays Locked. Paid, inside its window it is Active and publishes "running"; a pause,
    // while one is left today, publishes "paused" until it resumes; Stop publishes "stopped".
    [Fact]
    public Task AnActiveSubscriptionUnlocksTheSession() => OnUi(async () =>
    {
        SaveProfile(new ScheduleSettings { Recurrence = "Daily", ActiveAllDay = true }, "a.com");
        await SignInAsync();
        await Subscription.Instance.CheckAsync();
        var session = Session.Instance;
        session.Start();
        Assert.Equal(("none", SessionState.Locked), (Subscription.Instance.Status, session.State));

        await PayAsync();
        await Subscription.Instance.CheckAsync();
        Assert.Equal(SessionState.Active, session.State);
        Assert.True(await PublishedAsync(row => (string?)row["status"] == "running"));

        session.Pause();
        Assert.Equal(SessionState.Paused, session.State);
        Assert.True(await PublishedAsync(row => (string?)row["status"] == "paused" && row["pause_ends_at"] is not null));
        session.Start(); // as the pause's timer does when it ends
        session.Pause();
        Assert.Equal(SessionState.Active, session.State);

        session.Stop();
        Assert.True(await PublishedAsync(row => (string?)row["status"] == "stopped"));
    });

    // Paid and inside its window, the session closes a program on the Blocked apps list, also one added while it
    // runs, and leaves running what is not on the list, and the blocked ones during a pause.
    [Fact]
    public Task APaidSessionClosesTheBlockedApps() => OnUi(async () =>
    {
        using var game = Programs.StartAs("game.exe");
        using var chat = Programs.StartAs("chat.exe");
        SaveProfile(new ScheduleSettings { Recurrence = "Daily", ActiveAllDay = true });
        var file = ProfileStore.Load();
        file.Profiles[0].Apps = [game.Process.StartInfo.FileName];
        ProfileStore.Save(file);
        await SignInAsync();
        await PayAsync();
        await Subscription.Instance.CheckAsync();
        var session = Session.Instance;
        session.Start();
        Assert.True(await Until(() => game.Process.HasExited), "the blocked app kept running");
        Assert.False(chat.Process.HasExited);

        session.Pause();
        using var paused = Programs.StartAs("game.exe");
        await Task.Delay(2000);
        Assert.False(paused.Process.HasExited, "a pause closed the blocked app");
        session.Start(); // as the pause's timer does when it ends
        Assert.True(await Until(() => paused.Process.HasExited));

        Assert.True(WebFilterList.TryAddApps([chat.Process.StartInfo.FileName], out _, out _, out _));
        Assert.True(await Until(() => chat.Process.HasExited), "the app added mid-session kept running");
        session.Stop();
    });

    [Fact]
    public Task OutsideItsWindowAPaidSessionIsScheduledAndDoesNotPause() => OnUi(async () =>
    {
        SaveProfile(new ScheduleSettings
        {
            Recurrence = "OneTime", ActiveAllDay = false, StartDate = DateTime.Today.AddDays(2),
            StartTime = TimeSpan.FromHours(10), EndTime = TimeSpan.FromHours(11),
        });
        await SignInAsync();
        await PayAsync();
        await Subscription.Instance.CheckAsync();
        Session.Instance.Start();
        Session.Instance.Pause();
        Assert.Equal(SessionState.Scheduled, Session.Instance.State);
        Session.Instance.Stop();
    });

    // Without a connection the last good check holds, through a restart too, for OfflineGrace and no longer.
    [Fact]
    public Task APaidSubscriptionOutlastsTheConnectionForTheOfflineGrace() => OnUi(async () =>
    {
        await SignInAsync();
        await PayAsync();
        await Subscription.Instance.CheckAsync();
        var verified = Subscription.Instance.VerifiedAt;
        StopStandIn();
        await Subscription.Instance.CheckAsync();
        Assert.True(Subscription.Instance.IsOffline && Subscription.Instance.IsActive);
        Assert.Equal(verified, Subscription.Instance.VerifiedAt);
        Assert.True(Restarted().IsActive);

        var kept = ProtectedFile.PathFor("subscription.dat");
        var check = JsonNode.Parse(ProtectedFile.Read(kept)!)!;
        check["VerifiedAt"] = DateTime.UtcNow - Subscription.OfflineGrace - TimeSpan.FromMinutes(1);
        ProtectedFile.Write(kept, check.ToJsonString());
        Assert.Equal(("active", false), (Restarted().Status, Restarted().IsActive));
        // Setting the clock back does not stretch the grace.
        check["VerifiedAt"] = DateTime.UtcNow + TimeSpan.FromDays(1);
        ProtectedFile.Write(kept, check.ToJsonString());
        Assert.False(Restarted().IsActive);
    });

    // Base {a,b}; this computer now has {a,c}, another computer wrote {b,d}: its notice brings the merge {c,d}.
    [Fact]
    public Task MergesTheSiteListsThreeWayWhenAnotherComputerWrites() => OnUi(async () =>
    {
        await LinkAsync("a.com", "b.com");
        SaveProfile(new ScheduleSettings(), "a.com", "c.com");
        await WriteSitesAsync("b.com", "d.com");

        Assert.True(await Until(async () => SameSites(await RowAsync(), "c.com", "d.com")));
        Assert.Equal(new[] { "c.com", "d.com" }, WebFilterList.SelectedUrls().Order());
    });

    // The other computer writes again while this one merges: the write is not lost, it joins the merge.
    [Fact]
    public Task AWriteInBetweenIsMergedAgainNotLost() => OnUi(async () =>
    {
        await LinkAsync("a.com", "b.com");
        SaveProfile(new ScheduleSettings(), "a.com", "c.com");
        var once = 0;
        EventHandler<WebFilterListChangedEventArgs> inBetween = (_, _) =>
        {
            if (Interlocked.Exchange(ref once, 1) == 0) Task.Run(() => WriteSitesAsync("b.com", "d.com", "e.com")).Wait();
        };
        WebFilterList.Changed += inBetween;
        try
        {
            await WriteSitesAsync("b.com", "d.com");
            Assert.True(await Until(async () => SameSites(await RowAsync(), "c.com", "d.com", "e.com")));
            Assert.Equal(new[] { "c.com", "d.com", "e.com" }, WebFilterList.SelectedUrls().Order());
        }
        finally
        {
            WebFilterList.Changed -= inBetween;
        }
    });

    // More sites than the account keeps: the ones past what it keeps stay on this computer, not taken as removed.
    [Fact]
    public Task SitesPastWhatTheAccountKeepsStayOnThisComputer() => OnUi(async () =>
    {
        await LinkAsync([.. Enumerable.Range(0, 2001).Select(i => $"site{i:0000}.com")]);
        var busy = typeof(AccountSync).GetField("_busy", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.True(await Until(() => !(bool)busy.GetValue(AccountSync.Instance)!));
        await AccountSync.Instance.SyncAsync();

        Assert.Contains("site2000.com", WebFilterList.SelectedUrls());
        Assert.Equal(2000, ((JsonArray)(await RowAsync())!["sites"]!).Count);
    });

    private static Task OnUi(Func<Task> test)
    {
        var done = new TaskCompletionSource<bool>();
        Ui.Value.Post(async _ =>
        {
            Exception? failure = null;
            try
            {
                await Account.Instance.StartAsync();
                AccountSync.Instance.Start();
                await Account.Instance.SignOutAsync();
                await test();
            }
            catch (Exception e)
            {
                failure = e;
            }
            try
            {
                // Signed out again, so the next test, and the session, start without this one's account.
                await Account.Instance.SignOutAsync();
                await Subscription.Instance.CheckAsync();
            }
            catch (Exception e)
            {
                failure ??= e;
            }
            if (failure is null) done.SetResult(true);
            else done.SetException(failure);
        }, null);
        return done.Task.WaitAsync(TimeSpan.FromMinutes(1));
    }

    // The tests' UI thread: one for all of them, running what is posted to it in order, as the app's does.
    // (Not a Windows Forms message loop: under Mono only one thread's loop is served, and other tests pump
    // Windows Forms on theirs.)
    private static readonly Lazy<UiThread> Ui = new(() => new UiThread());

    private sealed class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();

        public UiThread()
        {
            new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
            }) { IsBackground = true }.Start();
        }

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));
    }

    // Waits up to ten seconds for what another pass, a notice or the browser brings.
    private static async Task<bool> Until(Func<Task<bool>> condition)
    {
        for (var until = DateTime.Now.AddSeconds(10); DateTime.Now < until; await Task.Delay(100))
        {
            if (await condition()) return true;
        }
        return false;
    }

    private static Task<bool> Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    private static async Task SignInAsync() =>
        Assert.Null(await Account.Instance.SignInAsync("ada@example.com", "ada-wachtwoord"));

    private static bool Linked() => File.Exists(ProtectedFile.PathFor("sync.json")) && File.ReadAllText(ProtectedFile.PathFor("sync.json")).Contains(Ada);

    private static async Task LinkAsync(params string[] sites)
    {
        SaveProfile(new ScheduleSettings(), sites);
        await SignInAsync();
        Assert.True(await Until(() => Linked()));
    }

    // One pause left today, whichever of the tests paused before.
    private static void SaveProfile(ScheduleSettings schedule, params string[] sites) => ProfileStore.Save(new ProfileFile
    {
        Selected = "Werk",
        Profiles = [new ProfileSettings { Name = "Werk", Urls = [.. sites], TimesPerDay = DailyPauses.Instance.Count + 1, Schedule = schedule }],
    });

    private static bool SameSites(JsonObject? row, params string[] sites) =>
        row?["sites"] is JsonArray column && column.Select(site => (string?)site).SequenceEqual(sites);

    private void StopStandIn()
    {
        _standIn.Process.Kill();
        _standIn.Process.WaitForExit();
    }

    // A session's change reaches the account with the sync's next pass (in the app a short timer starts it).
    private async Task<bool> PublishedAsync(Func<JsonObject, bool> shows)
    {
        await AccountSync.Instance.SyncAsync();
        return await Until(async () => await RowAsync() is { } row && shows(row));
    }

    private async Task<JsonObject?> RowAsync() =>
        (JsonNode.Parse(await SendAsync(HttpMethod.Get, "sync_state?user_id=eq." + Ada, null)) as JsonArray)?.FirstOrDefault() as JsonObject;

    // As the billing service does once the account has paid: only the service key may.
    private Task PayAsync() => SendAsync(HttpMethod.Post, "subscriptions",
        new JsonObject { ["user_id"] = Ada, ["status"] = "active", ["current_period_end"] = DateTime.UtcNow.AddDays(30) },
        "resolution=merge-duplicates");

    // As another computer linked to the same account.
    private Task WriteSitesAsync(params string[] sites) => SendAsync(new HttpMethod("PATCH"), "sync_state?user_id=eq." + Ada,
        new JsonObject { ["sites"] = new JsonArray(sites.Select(site => (JsonNode?)JsonValue.Create(site)).ToArray()), ["updated_by"] = "windows-other" });

    private async Task<string> SendAsync(HttpMethod method, string path, JsonObject? body, string? prefer = null)
    {
        using var request = new HttpRequestMessage(method, AppConfig.Supabase!.Url + "/rest/v1/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _serviceKey);
        if (prefer is not null) request.Headers.TryAddWithoutValidation("Prefer", prefer);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    private static Subscription Restarted() => (Subscription)Activator.CreateInstance(typeof(Subscription), nonPublic: true)!;
}
