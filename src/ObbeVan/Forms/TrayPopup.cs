/*
 * Binds the popup's controls to the app-wide services (Session, Account, Subscription, AppUpdater,
 * AppPassword, WebFilterList, ProfileStore). The constructor lays out every control in logical
 * pixels scaled by U, routes control events to the handlers below and subscribes to the services'
 * Changed events. ShowState reads the whole state again on each call and redraws the header,
 * buttons, clock and pause rows; the one-second timer calls it only while the popup is visible.
 * Sheets are shown one at a time through OpenSheet and all hidden by CloseSheets. Dispose must
 * unsubscribe from every service event the constructor joined.
 */
using System.Diagnostics;
using System.IO;
using ObbeVan.Controls;
using ObbeVan.Models;
using ObbeVan.Services;

namespace ObbeVan.Forms;

/// <summary>
/// The tray popup: the header row over one dark card holding the profile choice, the session clock,
/// the pause rows and Start, Pause and Stop. The sheets (sign-in, security, the two block lists)
/// slide over the card below the header. The controls only raise events; this hands them to the
/// services and shows what the services say, refreshed every second while shown.
/// </summary>
internal sealed class TrayPopup : Form
{
    private readonly PopupHeader _header = new();
    private readonly Panel _body = new() { BackColor = PopupTheme.Card };
    private readonly ChoiceBox _profiles = new() { EmptyText = "No profiles yet: make one in Settings" };
    private readonly SessionClock _clock = new();
    private readonly PauseRoster _roster = new();
    private readonly RaisedButton _start = new("Start", primary: true);
    private readonly RaisedButton _pause = new("Pause", primary: false);
    private readonly RaisedButton _stop = new("Stop", primary: false);
    private readonly LoginSheet _login = new();
    private readonly SecuritySheet _security = new();
    private readonly ListSheet _websites = new("Blocked websites", "No websites are blocked yet.", "example.com", "Add", "Import a list file");
    private readonly ListSheet _apps = new("Blocked apps", "No apps are blocked yet.", null, "Add apps (.exe)", null);
    private readonly SheetCurtain _curtain = new();
    private readonly PopupMenu _menu = new();
    /// <summary>
    /// Runs only while the popup is visible, because OnVisibleChanged switches it with Visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 1000 };
    // Counts the sign-in attempts, so one that a newer attempt replaced knows it.
    private int _signIns;

    public TrayPopup()
    {
        Text = "ObbeVan";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = PopupTheme.Card;
        // The header takes the top 60 logical pixels and the body the other 530, so together they
        // fill the 590.
        ClientSize = new Size(U(400), U(590));

        _header.SetRowBounds(new Rectangle(U(22), U(16), U(356), U(PopupHeader.DesignHeight)));
        _body.Bounds = new Rectangle(0, U(60), U(400), U(530));
        _profiles.Bounds = new Rectangle(U(22), U(20), U(356), U(40));
        // The clock is centred: 82 + 236 + 82 makes the card's 400 width.
        _clock.Bounds = new Rectangle(U(82), U(68), U(236), U(236));
        // The roster starts with no height; ShowState sets it to its PreferredHeight on every
        // refresh.
        _roster.Bounds = new Rectangle(U(22), U(316), U(356), 0);
        // Three 112-wide faces with 10-pixel gaps at 22, 144 and 266; the last ends at 378,
        // keeping the same 22 margin on the right.
        _start.SetFaceBounds(new Rectangle(U(22), U(468), U(112), U(40)));
        _pause.SetFaceBounds(new Rectangle(U(144), U(468), U(112), U(40)));
        _stop.SetFaceBounds(new Rectangle(U(266), U(468), U(112), U(40)));
        foreach (var sheet in Sheets) sheet.Dock = DockStyle.Fill;
        // Controls added first sit on top of the z-order, so the curtain lies over the sheets and
        // the sheets over the card's own controls.
        _body.Controls.AddRange([_curtain, .. Sheets, _profiles, _clock, _roster, _start, _pause, _stop]);
        Controls.AddRange([_header, _body]);

        _header.AccountClicked += (_, _) => OpenAccount();
        _header.LockClicked += (_, _) =>
        {
            _security.Open();
            OpenSheet(_security, _security.FocusFirst);
        };
        _header.MenuRequested += (_, at) => ShowMenu(at);
        _menu.Closed += (_, _) => _header.MenuOpen = false;
        _profiles.ValueChanged += (_, _) => SelectProfile();
        _start.Click += (_, _) => StartSession();
        _pause.Click += (_, _) => Session.Instance.Pause();
        _stop.Click += (_, _) =>
        {
            // Stopping needs the app password confirmed; a refused prompt leaves the session
            // running.
            if (PasswordPromptForm.Confirm(this, "om de sessie te stoppen")) Session.Instance.Stop();
        };

        _login.CloseRequested += CloseSheets;
        // Only OperationCanceledException is caught inside SignInAsync, so any other exception
        // from the sign-in escapes this async handler.
        _login.SignInRequested += async (_, _) => await SignInAsync(() => Account.Instance.SignInAsync(_login.Email, _login.Password));
        _login.GoogleRequested += async (_, _) =>
        {
            _login.ShowMessage("Finish signing in in your browser.", error: false);
            // Not busy: a second press abandons this attempt, or the e-mail sign-in takes its place.
            await SignInAsync(Account.Instance.SignInWithGoogleAsync, busy: false);
        };
        _login.SignUpRequested += (_, _) => OpenWebsite();
        _security.CloseRequested += CloseSheets;
        _websites.CloseRequested += CloseSheets;
        _websites.Submitted += (_, text) =>
        {
            // TryAdd leaves error null on success, so the message line is cleared and the field
            // emptied; on failure the typed text stays for correcting.
            if (WebFilterList.TryAdd(text, out var error)) _websites.ClearField();
            _websites.ShowMessage(error ?? string.Empty);
        };
        _websites.RemoveRequested += (_, host) =>
            _websites.ShowMessage(WebFilterList.TryRemove(host, out var error) ? string.Empty : error!);
        _websites.LinkClicked += (_, _) => ImportList();
        _apps.CloseRequested += CloseSheets;
        _apps.ActionClicked += (_, _) => AddApps();
        _apps.RemoveRequested += (_, path) =>
            _apps.ShowMessage(WebFilterList.TryRemoveApp(path, out var error) ? string.Empty : error!);

        _refresh.Tick += ShowState;
        Session.Instance.Changed += ShowState;
        Subscription.Instance.Changed += ShowState;
        AppUpdater.Instance.Changed += ShowState;
        AppPassword.Changed += ShowState;
        Account.Instance.Changed += ShowAccount;
        WebFilterList.Changed += ShowLists;
        // Fills the header and both lists once now, since the events only fire on later changes.
        ShowAccount(this, EventArgs.Empty);
        ShowLists(this, EventArgs.Empty);
    }

    /// <summary>
    /// A new array on each read, in the same order as added to the body.
    /// </summary>
    private Control[] Sheets => [_login, _security, _websites, _apps];

    /// <summary>Shows the popup in the bottom-right corner of the working area, above the tray.</summary>
    public void ShowAtTray()
    {
        var area = Screen.PrimaryScreen.WorkingArea;
        // Keeps a 12-pixel logical margin from the right and bottom edges of the primary screen's
        // working area.
        Location = new Point(area.Right - Width - U(12), area.Bottom - Height - U(12));
        Show();
        Activate();
    }

    public void Toggle()
    {
        if (Visible) Hide();
        else ShowAtTray();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // The state is refreshed the moment the popup appears, so it never shows values up to a
        // second old.
        _refresh.Enabled = Visible;
        if (Visible) ShowState(this, EventArgs.Empty);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing only hides the popup: the tray icon brings it back, and Quit ends the app.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            // Only a close by the user is turned into a hide; other reasons, such as
            // Application.Exit, let the form really close.
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The services outlive the popup.
            Session.Instance.Changed -= ShowState;
            Subscription.Instance.Changed -= ShowState;
            AppUpdater.Instance.Changed -= ShowState;
            AppPassword.Changed -= ShowState;
            Account.Instance.Changed -= ShowAccount;
            WebFilterList.Changed -= ShowLists;
            // The timer and the menu are disposed here because neither is in the form's Controls.
            _refresh.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Converts 96-dpi logical pixels to device pixels at the form's DPI: at 144 dpi U(400) gives
    /// 600.
    /// </summary>
    private int U(int logical) => this.LogicalToDeviceUnits(logical);

    private void ShowState(object? sender, EventArgs e)
    {
        var account = Account.Instance;
        var session = Session.Instance;
        var state = session.State;
        _header.Locked = AppPassword.IsSet;
        _header.Attention = account.NeedsSignIn;
        _header.UpdateBadge = AppUpdater.Instance.Available is not null;
        // Signed in, the title is the plan label or else the e-mail; the second argument marks the
        // title while no subscription is active.
        _header.SetTitle(account.IsSignedIn ? AccountProfile.PlanLabel ?? account.Email! : "Not signed in", !Subscription.Instance.IsActive);

        var file = ProfileStore.Load();
        _profiles.SetChoices([.. file.Profiles.Select(profile => profile.Name)], file.Selected ?? string.Empty);
        // Locked counts as idle: a locked session has not begun, so the profile may still be
        // changed.
        var idle = state is SessionState.Stopped or SessionState.Locked;
        // The choice waits while a session runs: it is the profile the next Start applies.
        _profiles.Enabled = idle;
        _start.Enabled = idle && _profiles.Value is not null;
        _pause.Enabled = session.CanPause;
        // Stop is offered only while a profile is applied and the store is not already stopped.
        _stop.Enabled = session.HasProfile && !ProfileStore.IsStopped;

        // A scheduled session shows as running; Stopped and any other state fall to the last arm.
        _clock.SetStatus(state switch
        {
            SessionState.Active or SessionState.Scheduled => ClockStatus.Running,
            SessionState.Paused => ClockStatus.Paused,
            SessionState.Locked => ClockStatus.Locked,
            _ => ClockStatus.Stopped,
        });
        // The clock follows the profile chosen in the box; a name with no matching profile gives
        // null and an empty clock.
        ShowSchedule(file.Profiles.Find(profile => profile.Name == _profiles.Value)?.Schedule);
        var used = DailyPauses.Instance.Count;
        _roster.Show(session.PausesPerDay, session.PauseMinutes, used, session.IsPaused ? used : 0,
            (session.ResumesAt ?? DateTime.Now) - DateTime.Now);
        _roster.Height = _roster.PreferredHeight;
    }

    private void ShowSchedule(ScheduleSettings? schedule)
    {
        var now = DateTime.Now;
        if (schedule is null)
        {
            _clock.ShowEmpty();
        }
        else if (schedule.Mode == "DailyLimit")
        {
            var limit = TimeSpan.FromMinutes(schedule.MaxMinutesPerDay);
            // A limit of 90 minutes with 30 used shows 60 left out of 90.
            _clock.ShowDailyLimit(limit - DailyUsage.Instance.Used, limit);
        }
        else if (schedule.ActiveAllDay)
        {
            _clock.ShowAllDay();
        }
        else
        {
            var inBlock = ScheduleCalendar.IsActive(schedule, now);
            // A block can run past midnight, so the time since its start is taken round the clock.
            var passed = ((now.TimeOfDay - schedule.StartTime).TotalMinutes + 1440) % 1440;
            // The next start is looked up only outside the block, where the clock shows when it
            // begins.
            _clock.ShowTimeBlock(schedule.StartTime, schedule.EndTime, inBlock, inBlock ? null : NextStart(schedule, now),
                1 - passed / ScheduleCalendar.BlockLength(schedule).TotalMinutes);
        }
    }

    /// <summary>The first start of the time block after now, looked for a year ahead.</summary>
    private static DateTime? NextStart(ScheduleSettings schedule, DateTime now) =>
        Enumerable.Range(0, 367).Select(day => (DateTime?)(now.Date.AddDays(day) + schedule.StartTime))
            .FirstOrDefault(start => start > now && ScheduleCalendar.IsActive(schedule, start.Value));

    /// <summary>
    /// Async void because it is an event handler; the header shows the account without a picture at
    /// once and adds the picture once loaded.
    /// </summary>
    private async void ShowAccount(object? sender, EventArgs e)
    {
        ShowState(sender, e);
        var email = Account.Instance.Email;
        _header.SetAccount(email, AccountProfile.Name, null);
        // The e-mail is compared again after the await, so a picture that arrives after the
        // account changed is dropped.
        if (email is not null && AccountProfile.AvatarUrl is { } url
            && await AccountProfile.LoadPictureAsync(url) is { } picture && email == Account.Instance.Email)
        {
            _header.SetAccount(email, AccountProfile.Name, picture);
        }
    }

    private void ShowLists(object? sender, EventArgs e)
    {
        // A website's key and shown text are the same address.
        _websites.SetItems([.. WebFilterList.CurrentUrls().Select(url => new SheetListItem(url, url))], removable: true);
        // An app keeps its full path as key and tip, and shows only its file name.
        _apps.SetItems([.. WebFilterList.CurrentApps().Select(path => new SheetListItem(path, Path.GetFileName(path), path))], removable: true);
    }

    /// <summary>Slides the sheet up over the card, from a snapshot of what lay there.</summary>
    private void OpenSheet(Control sheet, Action focus)
    {
        // The snapshot is taken before any sheet visibility changes, so it holds what was on the
        // card until now.
        var under = new Bitmap(_body.Width, _body.Height);
        _body.DrawToBitmap(under, _body.ClientRectangle);
        // Only the target sheet stays visible; any sheet that was open is hidden.
        foreach (var other in Sheets) other.Visible = other == sheet;
        sheet.BringToFront();
        _curtain.Play(sheet, under);
        focus();
    }

    private void CloseSheets(object? sender, EventArgs e)
    {
        foreach (var sheet in Sheets) sheet.Visible = false;
        // The security sheet is reset on every close, so it never keeps its earlier input.
        _security.Reset();
    }

    private void ShowMenu(Point at)
    {
        var updater = AppUpdater.Instance;
        // The menu is rebuilt on each opening, so the update item's label and state match the
        // updater right now.
        _menu.ClearItems();
        _menu.AddItem("Settings", (_, _) => OpenSettings());
        _menu.AddItem("Blocked websites", (_, _) => OpenSheet(_websites, _websites.FocusFirst));
        _menu.AddItem("Blocked apps", (_, _) => OpenSheet(_apps, _apps.FocusFirst));
        var update = _menu.AddItem(updater.Available is { } found ? "Install update " + AppUpdater.DisplayWithChannel(found.Version) : "Check for updates",
            async (_, _) => await UpdateAsync());
        // The update item is greyed out while a check or an install is under way.
        update.Enabled = !updater.IsChecking && !updater.IsInstalling;
        // The update item pulses only while an update is available.
        _menu.PulseItem = updater.Available is null ? null : update;
        _menu.AddItem("Quit", (_, _) =>
        {
            if (PasswordPromptForm.Confirm(this, "om ObbeVan af te sluiten")) Application.Exit();
        });
        _menu.VersionText = "Version " + AppUpdater.DisplayWithChannel(AppUpdater.CurrentVersion);
        // Set before showing; the menu's Closed handler clears it again.
        _header.MenuOpen = true;
        _menu.ShowAt(this, at);
    }

    private async Task UpdateAsync()
    {
        var updater = AppUpdater.Instance;
        if (updater.Available is null)
        {
            // With no update known the item checks instead; checkedNow false means the check
            // itself failed.
            var checkedNow = await updater.CheckNowAsync();
            MessageBox.Show(this, updater.Available is { } found
                    ? $"Version {AppUpdater.DisplayWithChannel(found.Version)} is ready. Choose Install update in the menu."
                    : checkedNow ? "ObbeVan is up to date." : "Checking for updates did not work. Try again later.",
                "ObbeVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Installing needs the app password confirmed.
        if (!PasswordPromptForm.Confirm(this, "om ObbeVan bij te werken")) return;
        // A started installer quits the app (Program); anything else comes back as a message.
        if (await updater.InstallAsync() is { } error)
        {
            MessageBox.Show(this, error, "ObbeVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenAccount()
    {
        // An account whose session ran out signs in again through the sheet.
        if (!Account.Instance.IsSignedIn || Account.Instance.NeedsSignIn)
        {
            // An account without an e-mail keeps whatever is already typed in the sheet.
            _login.Email = Account.Instance.Email ?? _login.Email;
            OpenSheet(_login, _login.FocusFirst);
            return;
        }
        using var dialog = new AccountForm();
        dialog.ShowDialog(this);
    }

    private void OpenSettings()
    {
        if (!PasswordPromptForm.Confirm(this, "om de instellingen te openen")) return;
        using var settings = new SystemConfigurationForm();
        settings.ShowDialog(this);
    }

    private static void OpenWebsite()
    {
        if (AppConfig.WebsiteUrl is { } url) Process.StartShell(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void SelectProfile()
    {
        var file = ProfileStore.Load();
        // The selection is saved on each change; a failed save is only logged, and the box keeps
        // showing the choice.
        file.Selected = _profiles.Value;
        try
        {
            ProfileStore.Save(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("Kon het gekozen profiel niet opslaan: " + ex.Message);
        }
    }

    private void StartSession()
    {
        // Saving first puts the choice on screen into the store before Start runs.
        SelectProfile();
        Session.Instance.Start();
        // Only a session left Locked by Start needs any further word to the user.
        if (Session.Instance.State != SessionState.Locked) return;
        // Without an active subscription the session waits, locked; the user is told where to go.
        if (Account.Instance.IsSignedIn)
        {
            MessageBox.Show(this, "Your account has no active subscription yet. Take one out on the website; the session then starts by itself.",
                "Subscription needed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Not signed in: the sign-in sheet opens with a note on why.
        OpenSheet(_login, _login.FocusFirst);
        _login.ShowMessage("A session needs an account with an active subscription. Sign in with it first.", error: false);
    }

    private async Task SignInAsync(Func<Task<string?>> signIn, bool busy = true)
    {
        var attempt = ++_signIns;
        // Busy defaults to true; the Google sign-in passes false so the sheet stays usable.
        _login.Busy = busy;
        string? error;
        try
        {
            error = await signIn();
        }
        catch (OperationCanceledException)
        {
            // A Google sign-in a newer attempt replaced ends quietly: the newer one's note or result stands.
            if (attempt != _signIns) return;
            // A Google sign-in the browser never finished.
            error = "The sign-in was not finished. Try again.";
        }
        // Busy is cleared for both success and failure, but not for a replaced attempt, which
        // returned above.
        _login.Busy = false;
        if (error is not null)
        {
            // After a failed attempt the password is cleared and the e-mail kept.
            _login.ClearPassword();
            _login.ShowMessage(error);
            return;
        }
        // A successful sign-in empties the sheet and closes every sheet.
        _login.Reset();
        CloseSheets(this, EventArgs.Empty);
    }

    private void ImportList()
    {
        using var dialog = new OpenFileDialog { Title = "Import a list file", Filter = "Lists (*.csv;*.txt)|*.csv;*.txt|All files|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        List<string> hosts;
        try
        {
            // Only read and access errors are caught and shown on the sheet; anything else thrown
            // by the reader escapes.
            hosts = CsvUrlReader.Read(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _websites.ShowMessage("The file could not be read: " + ex.Message);
            return;
        }
        // Adds all readable hosts at once; added and skipped are reported as counts.
        var done = WebFilterList.TryAddMany(hosts, out var added, out var skipped, out var error);
        Report(_websites, done, added, skipped, error);
    }

    private void AddApps()
    {
        // Several programs can be picked in one go.
        using var dialog = new OpenFileDialog { Title = "Add apps", Filter = "Programs (*.exe)|*.exe", Multiselect = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var done = WebFilterList.TryAddApps(dialog.FileNames, out var added, out var skipped, out var error);
        Report(_apps, done, added, skipped, error);
    }

    private static void Report(ListSheet sheet, bool done, int added, int skipped, string? error) =>
        sheet.ShowMessage(done ? $"{added} added, {skipped} already on the list." : error!, !done);
}
