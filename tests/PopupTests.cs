using System.Reflection;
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
        Call(sheet.Controls.OfType<RaisedButton>().Single(), "OnClick", EventArgs.Empty);
        Assert.Equal("Dit webadres staat al in de webfilters.", Field(sheet, "_message"));

        // The remove cross at the right of the site's row.
        var list = Find<SheetList>(sheet);
        var row = WebFilterList.CurrentUrls().ToList().IndexOf("www.example.com");
        Call(list, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, list.Width - 10, row * 40 + 20, 0));
        Assert.DoesNotContain("www.example.com", Urls());
    }

    [Fact]
    public void TheSettingsItemRefusesAWrongPassword()
    {
        AppPassword.Set("abcd");
        // An account stored on this computer makes the password required.
        var account = ProtectedFile.PathFor("account-user.dat");
        File.WriteAllText(account, string.Empty);
        try
        {
            using var popup = Show();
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
            MenuItem(popup, "Settings").PerformClick();
            Assert.True(refused);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form is SystemConfigurationForm);
        }
        finally
        {
            AppPassword.Clear();
            File.Delete(account);
        }
    }

    [Fact]
    public void StartWithoutASubscriptionLeavesTheClockLockedAndAsksForTheAccount()
    {
        ProfileStore.Save(new ProfileFile
        {
            Selected = "Limit",
            Profiles = [new ProfileSettings { Name = "Limit", Schedule = new ScheduleSettings { Mode = "DailyLimit", MaxMinutesPerDay = 30 } }],
        });
        using var popup = Show();
        Press(popup, "Start");

        var clock = Find<SessionClock>(popup);
        Assert.Equal(ClockStatus.Locked, Field(clock, "_status"));
        Assert.Equal("DailyLimit", Field(clock, "_face").ToString());
        var login = Find<LoginSheet>(popup);
        Assert.True(login.Visible);
        Assert.Contains("active subscription", (string)Field(login, "_message"));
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
