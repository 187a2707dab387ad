using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ObbeVan.Controls;
using ObbeVan.Forms;
using ObbeVan.Models;
using ObbeVan.Services;
using Xunit;
using RectangleF = System.Drawing.RectangleF;

namespace ObbeVan.Tests;

// The tray popup as Program shows it, driven through its real controls as a user's clicks and typing would.
public sealed class PopupTests
{
    [Fact]
    public void TheSecuritySheetSetsChangesAndDeletesThePasswordAndRefusesAWrongOne()
    {
        using var popup = Show();
        var header = Find<PopupHeader>(popup);
        Raise(header, "LockClicked", EventArgs.Empty);
        var sheet = Find<SecuritySheet>(popup);

        Press(sheet, "Set password");
        Type(sheet, "abcd", "abcd");
        Press(sheet, "Save");
        Assert.True(AppPassword.IsSet && AppPassword.Verify("abcd"));
        Assert.True(header.Locked);

        Press(sheet, "Change");
        Type(sheet, "wrong", "efgh", "efgh");
        Press(sheet, "Save");
        Assert.True(AppPassword.Verify("abcd"));
        Type(sheet, "abcd", "efgh", "efgh");
        Press(sheet, "Save");
        Assert.True(AppPassword.Verify("efgh"));

        var delete = (RectangleF)Field(sheet, "_deleteBounds");
        Call(sheet, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, (int)(delete.X + delete.Width / 2), (int)(delete.Y + delete.Height / 2), 0));
        Type(sheet, "abcd");
        Press(sheet, "Delete password");
        Assert.True(AppPassword.IsSet);
        Type(sheet, "efgh");
        Press(sheet, "Delete password");
        Assert.False(AppPassword.IsSet);
        Assert.False(header.Locked);
    }

    [Fact]
    public void AWebsiteAddedAndRemovedInTheSheetReachesTheProfileFile()
    {
        using var popup = Show();
        MenuItem(popup, "Blocked websites").PerformClick();
        var sheet = All<ListSheet>(popup).Single(s => s.Visible);
        var field = Find<FieldBox>(sheet);

        field.Value = "www.example.com/page";
        Raise(field, "Submitted", EventArgs.Empty);
        Assert.Contains("www.example.com", Urls());
        field.Value = "example.com";
        Press(sheet, "Add");
        Assert.Equal("Dit webadres staat al in de webfilters.", Field(sheet, "_message"));

        // The remove cross at the right of the site's row.
        var list = Find<SheetList>(sheet);
        var row = WebFilterList.CurrentUrls().ToList().IndexOf("www.example.com");
        Call(list, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, list.Width - 10, row * 40 + 20, 0));
        Assert.DoesNotContain("www.example.com", Urls());
    }

    [Fact]
    public void StartWithoutASubscriptionLeavesTheClockLockedAndAsksForTheAccount()
    {
        ProfileStore.Save(new ProfileFile
        {
            Selected = "Limit",
            Profiles = [new ProfileSettings { Name = "Limit", Schedule = new ScheduleSettings { Mode = "DailyLimit", MaxMinutesPerDay = 150 } }],
        });
        using var popup = Show();
        Press(popup, "Start");

        var clock = Find<SessionClock>(popup);
        Assert.Equal(ClockStatus.Locked, Field(clock, "_status"));
        Assert.Equal("DailyLimit", Field(clock, "_face").ToString());
        // Two hours or more left show their hours, the minutes under 60.
        var digits = typeof(SessionClock).GetMethod("FormatRemaining", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [Field(clock, "_remaining")]);
        Assert.Matches(@"^0[12]:[0-5]\d,[0-5]\d$", (string)digits!);
        var login = Find<LoginSheet>(popup);
        Assert.True(login.Visible);
        Assert.Contains("active subscription", (string)Field(login, "_message"));
    }

    // Signed in with a paid subscription, as only a test's own service key can make it: the password guards the
    // settings and Stop, and a stopped session shows its schedule and STOPPED on the clock.
    [Fact]
    public void WithThePasswordSetSettingsAndStopRefuseAWrongOneAndStopShowsOnTheClock()
    {
        var serviceKey = Guid.NewGuid().ToString("N");
        using var standIn = Programs.StartStandIn(serviceKey);
        ProfileStore.Save(new ProfileFile { Selected = "Werk", Profiles = [new ProfileSettings { Name = "Werk" }] });
        var previous = SynchronizationContext.Current;
        using var popup = Show();
        try
        {
            Wait(Account.Instance.StartAsync);
            Raise(Find<PopupHeader>(popup), "AccountClicked", EventArgs.Empty);
            var login = Find<LoginSheet>(popup);
            Type(login, "ada@example.com", "ada-wachtwoord");
            SynchronizationContext.SetSynchronizationContext(Posted);
            Press(login, "Login");
            Until(() => Account.Instance.HasSession);
            using var pay = new HttpRequestMessage(HttpMethod.Post, AppConfig.Supabase!.Url + "/rest/v1/subscriptions")
            {
                Content = new StringContent($"{{\"user_id\":\"{Account.Instance.UserId}\",\"status\":\"active\"}}", Encoding.UTF8, "application/json"),
            };
            pay.Headers.Authorization = new AuthenticationHeaderValue("Bearer", serviceKey);
            pay.Headers.TryAddWithoutValidation("Prefer", "resolution=merge-duplicates");
            using var http = new HttpClient();
            Wait(() => http.SendAsync(pay));
            Wait(Subscription.Instance.CheckAsync);
            Press(popup, "Start");
            Assert.Equal(SessionState.Active, Session.Instance.State);

            // The lock's sheet, shown and closed once, then opened with a password set: the unlock page has its
            // password field laid out between the subtitle and Unlock access.
            Raise(Find<PopupHeader>(popup), "LockClicked", EventArgs.Empty);
            var security = Find<SecuritySheet>(popup);
            Raise(security, "CloseRequested", EventArgs.Empty);
            AppPassword.Set("abcd");
            Raise(Find<PopupHeader>(popup), "LockClicked", EventArgs.Empty);
            var field = security.Controls.OfType<FieldBox>().Single(box => box.Visible);
            Assert.True(field.Top >= ((RectangleF)Field(security, "_subtitleBounds")).Bottom
                && field.Bottom <= All<RaisedButton>(security).Single(button => button.Visible).Top, "the password field was not laid out");
            Assert.True(RefusedWrongPassword(() => MenuItem(popup, "Settings").PerformClick()));
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form is SystemConfigurationForm);
            Assert.True(RefusedWrongPassword(() => Press(popup, "Stop")));
            Assert.Equal(SessionState.Active, Session.Instance.State);
            AppPassword.Clear();

            Press(popup, "Stop");
            var clock = Find<SessionClock>(popup);
            Assert.Equal(ClockStatus.Stopped, Field(clock, "_status"));
            Assert.Equal("AllDay", Field(clock, "_face").ToString());
        }
        finally
        {
            AppPassword.Clear();
            Wait(Account.Instance.SignOutAsync);
            Wait(Subscription.Instance.CheckAsync);
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    // Continue with Google pressed again while the browser is still out: the second attempt, finished through the
    // callback, signs in and closes the sheet; the first, which it abandoned, shows no error over it.
    [Fact]
    public void ASecondGooglePressTakesOverFromTheFirstAttempt()
    {
        using var standIn = Programs.StartStandIn(Guid.NewGuid().ToString("N"));
        var opened = Programs.BrowserStandIn();
        ExtensionStatusServer.Instance.Start();
        var previous = SynchronizationContext.Current;
        using var popup = Show();
        try
        {
            Wait(Account.Instance.StartAsync);
            Raise(Find<PopupHeader>(popup), "AccountClicked", EventArgs.Empty);
            var login = Find<LoginSheet>(popup);
            SynchronizationContext.SetSynchronizationContext(Posted);
            Press(login, "Continue with Google");
            Until(() => File.Exists(opened));
            File.Delete(opened);
            Assert.True(All<RaisedButton>(login).All(button => button.Enabled), "the sheet stayed busy");
            Press(login, "Continue with Google");
            Until(() => File.Exists(opened));
            Assert.Equal("Finish signing in in your browser.", Field(login, "_message"));

            // The browser: the stand-in's account choice, where the test picks the first account.
            var url = new Uri(File.ReadAllText(opened));
            using var http = new HttpClient();
            Wait(async () =>
            {
                var link = Regex.Match(await http.GetStringAsync(url), "href=\"([^\"]*user=[^\"]*)\"").Groups[1].Value;
                await http.GetStringAsync(new Uri(url, WebUtility.HtmlDecode(link)));
            });
            Until(() => !login.Visible);
            Assert.True(Account.Instance.HasSession);
        }
        finally
        {
            Wait(Account.Instance.SignOutAsync);
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    // Does what brings the password prompt, types a wrong password and cancels the prompt once it was refused.
    private static bool RefusedWrongPassword(Action act)
    {
        var typed = false;
        var refused = false;
        using var user = new System.Windows.Forms.Timer { Interval = 100 };
        user.Tick += (_, _) =>
        {
            var forms = Application.OpenForms.Cast<Form>().ToList();
            if (forms.OfType<PasswordPromptForm>().FirstOrDefault() is not { } prompt) return;
            if (forms.FirstOrDefault(form => form is not PasswordPromptForm and not TrayPopup) is { } message)
            {
                refused = true;
                message.Close();
            }
            else if (!typed)
            {
                typed = true;
                prompt.Controls.OfType<UnderlineTextBox>().Single().Text = "wrong";
                // After this tick, so the message box's own loop runs outside it.
                prompt.BeginInvoke(new Action(() => prompt.AcceptButton!.PerformClick()));
            }
            else if (refused)
            {
                prompt.Close();
            }
        };
        user.Start();
        act();
        return refused;
    }

    // Runs the popup's message loop and what is posted to this thread until the condition holds, ten seconds at most.
    private static void Until(Func<bool> condition)
    {
        for (var until = DateTime.Now.AddSeconds(10); !condition() && DateTime.Now < until; Thread.Sleep(20))
        {
            Application.DoEvents();
            Posted.Run();
        }
        Assert.True(condition());
    }

    // The account's awaits come back to the test's thread, as they come back to Program's. Not through Mono's
    // WindowsFormsSynchronizationContext, which posts to the thread that first made one (need not be this test's)
    // and which Mono puts in place again as controls are made; this one keeps what is posted for Until to run.
    private static readonly PostedHere Posted = new();

    private sealed class PostedHere : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _posted = new();

        public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));

        public void Run()
        {
            while (_posted.TryDequeue(out var posted)) posted.Callback(posted.State);
        }
    }

    // Starts what awaits with this thread's Posted as its context, and runs the loop until it is done.
    private static void Wait(Func<Task> start)
    {
        SynchronizationContext.SetSynchronizationContext(Posted);
        var task = start();
        Until(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    private static TrayPopup Show()
    {
        var popup = new TrayPopup();
        popup.ShowAtTray();
        Application.DoEvents();
        return popup;
    }

    private static IReadOnlyList<string> Urls() => ProfileStore.Load().Profiles.SelectMany(profile => profile.Urls).ToList();

    private static T Find<T>(Control root) where T : Control => All<T>(root).First();

    private static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(control => All<T>(control).Prepend(control as T)).OfType<T>();

    private static ToolStripItem MenuItem(TrayPopup popup, string text)
    {
        Find<PopupHeader>(popup).OpenMenu();
        var menu = (PopupMenu)typeof(TrayPopup).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(field => field.FieldType == typeof(PopupMenu)).GetValue(popup)!;
        return menu.Items.Cast<ToolStripItem>().Single(item => item.Text == text);
    }

    // A click on the visible button with this text.
    private static void Press(Control root, string text) =>
        Call(All<RaisedButton>(root).Single(button => button.Visible && button.Text == text), "OnClick", EventArgs.Empty);

    // Fills the visible fields from the top.
    private static void Type(Control sheet, params string[] values)
    {
        foreach (var (field, value) in sheet.Controls.OfType<FieldBox>().Where(field => field.Visible).Zip(values, (field, value) => (field, value)))
            field.Value = value;
    }

    private static object Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    private static void Call(Control target, string method, EventArgs args) =>
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, [args]);

    // Raises a control's own event as its click or key would.
    private static void Raise(Control source, string name, EventArgs args) =>
        ((Delegate)Field(source, name)).DynamicInvoke(source, args);
}
