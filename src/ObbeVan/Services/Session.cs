using ObbeVan.Models;

namespace ObbeVan.Services;

/// <summary>
/// The single coordinator for one running session. A session follows the
/// selected profile: it starts as soon as any profile is applied, and it
/// applies the site filter only during the profile's time window (from the
/// calendar) or once its daily time limit is reached.
/// </summary>
internal sealed class Session
{
    /// <summary>Bounds of a pause, in minutes.</summary>
    public const int MinPauseMinutes = 1;
    public const int MaxPauseMinutes = 3;

    /// <summary>How many pauses a session offers a day: one minimum, three at most.</summary>
    public const int MinPausesPerDay = 1;
    public const int MaxPausesPerDay = 3;

    public static Session Instance { get; } = new();

    /// <summary>
    /// Windows Forms timers raise Tick on the UI thread, so their handlers run there, not on a
    /// separate thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer _resumeTimer = new();
    private readonly System.Windows.Forms.Timer _scheduleTimer = new() { Interval = 1000 };
    private ProfileSettings? _profile;
    private bool _started;
    private bool _inTimeBlock;
    private bool _limitReached;
    private bool _locked;
    private DateTime _today = DateTime.Today;
    private int _pausesPerDay = 1;

    /// <summary>How long the next pause lasts, in minutes.</summary>
    public int PauseMinutes { get; set; } = 3;

    private Session()
    {
        _locked = !Subscription.Instance.IsActive;
        // When a pause ends, the session restarts from the stored profile; Apply then stops this
        // timer through EndPause.
        _resumeTimer.Tick += (_, _) => Start();
        _scheduleTimer.Tick += (_, _) =>
        {
            NoticeNewDay();
            FollowSchedule(force: false);
        };
        Subscription.Instance.Changed += (_, _) => FollowSubscription();
    }

    public event EventHandler? Changed;

    public DateTime? ResumesAt { get; private set; }

    public bool IsPaused { get; private set; }

    public bool HasProfile => _profile is not null;

    public string? ProfileName => _profile?.Name;

    /// <summary>
    /// The most pauses offered a day, kept between one and three, and how
    /// many are left today.
    /// </summary>
    public int PausesPerDay
    {
        get => _pausesPerDay;
        set
        {
            _pausesPerDay = ClampPausesPerDay(value);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Max keeps this at zero when the allowance is lowered below the pauses used. Example: 3 used
    /// with an allowance of 2 gives 0, not -1.
    /// </summary>
    public int PausesLeftToday => Math.Max(0, PausesPerDay - DailyPauses.Instance.Count);

    /// <summary>
    /// Whether <see cref="Pause"/> would be allowed right now: the session is
    /// active and pauses are left today.
    /// </summary>
    public bool CanPause => State == SessionState.Active && PausesLeftToday > 0;

    /// <summary>
    /// Whether usage time counts toward a daily limit: the session is started,
    /// unlocked, and its profile has a daily time limit.
    /// </summary>
    public bool TracksDailyLimit => _started && !_locked
        && _profile?.Schedule.Mode == "DailyLimit";

    /// <summary>
    /// Whether the site list is being enforced now: the session is active and
    /// the daily limit, if any, has been reached.
    /// </summary>
    public bool IsBlocking => State == SessionState.Active && _limitReached;

    /// <summary>
    /// What the session looks like from the outside: locked without an active
    /// subscription, paused, stopped, or started and either inside or outside
    /// its time window.
    /// </summary>
    public SessionState State
    {
        get
        {
            // The order matters: locked outranks paused, and paused outranks stopped.
            if (_locked) return SessionState.Locked;
            if (IsPaused) return SessionState.Paused;
            if (!_started) return SessionState.Stopped;
            return _inTimeBlock ? SessionState.Active : SessionState.Scheduled;
        }
    }

    public void Apply(ProfileSettings profile)
    {
        _profile = profile;
        PauseMinutes = profile.TimeoutMinutes;
        _pausesPerDay = ClampPausesPerDay(profile.TimesPerDay);
        // Applying a profile ends any running pause. The pause already taken still counts for
        // today.
        EndPause();
        _started = true;
        ProfileStore.RememberStopped(stopped: false);
        _scheduleTimer.Start();
        // Forced so the new profile is enforced even when the window and limit flags stay the
        // same.
        FollowSchedule(force: true);
        if (_locked)
        {
            Log.Info("Profiel '" + profile.Name
                + "' gaat in zodra het account een actief abonnement heeft.");
        }
    }

    /// <summary>
    /// Replaces the site list of the current profile, and enforces it at once
    /// when the filter is in effect.
    /// </summary>
    public void UseUrls(string profileName, IReadOnlyList<string> urls)
    {
        if (_profile is null
            || !string.Equals(_profile.Name, profileName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _profile.Urls = [.. urls];

        // The same condition under which FollowSchedule enforces the full site list.
        if (_started && !_locked && !IsPaused && _inTimeBlock && _limitReached)
        {
            Enforce(_profile.Urls, _profile.Apps ?? [], _profile.BlockUnsupportedBrowsers, _profile.BlockTaskManager, _profile.BlockDateTimeSettings, _profile.BlockUninstallDuringSession, _profile.Segments);
        }
    }

    public void UseApps(string profileName, IReadOnlyList<string> apps)
    {
        if (_profile is null ||
            !string.Equals(_profile.Name, profileName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _profile.Apps = [.. apps];

        // The same condition as in UseUrls: the programs are closed at once while the filter is in effect.
        if (_started && !_locked && !IsPaused && _inTimeBlock && _limitReached)
        {
            Enforce(_profile.Urls, _profile.Apps, _profile.BlockUnsupportedBrowsers, _profile.BlockTaskManager, _profile.BlockDateTimeSettings, _profile.BlockUninstallDuringSession, _profile.Segments);
        }
    }

    /// <summary>
    /// Starts the session from the selected stored profile, or else from the
    /// profile applied last.
    /// </summary>
    public void Start()
    {
        ProfileFile stored = ProfileStore.Load();
        // The stored selection wins. The profile in memory is used only when no stored profile has
        // the selected name.
        ProfileSettings? profile = stored.Profiles.Find(
            candidate => string.Equals(candidate.Name, stored.Selected, StringComparison.OrdinalIgnoreCase))
            ?? _profile;
        if (profile is null)
        {
            Log.Info("Sessie niet gestart: er is nog geen profiel toegepast.");
            return;
        }

        Apply(profile);
        Log.Info("Sessie gestart met profiel '" + profile.Name + "'.");
    }

    /// <summary>
    /// Keeps a pause within one to three minutes. A requested pause of any
    /// other length is not refused: the nearest value stands in.
    /// </summary>
    public static int ClampPauseMinutes(int minutes) =>
        Math.Clamp(minutes, MinPauseMinutes, MaxPauseMinutes);

    /// <summary>Keeps a day's pause allowance within one to three.</summary>
    public static int ClampPausesPerDay(int pauses) =>
        Math.Clamp(pauses, MinPausesPerDay, MaxPausesPerDay);

    public void Pause()
    {
        Pause(PauseMinutes);
    }

    public void Pause(int minutes)
    {
        // Pausing needs an active time block and pauses left; a stopped or waiting session can not
        // pause.
        if (!CanPause)
        {
            return;
        }

        minutes = ClampPauseMinutes(minutes);
        // The pause is counted before it starts, so PausesLeftToday in the log below already
        // includes it.
        DailyPauses.Instance.Add();
        IsPaused = true;
        ResumesAt = DateTime.Now.AddMinutes(minutes);
        // In milliseconds. Example: 3 minutes gives 180000.
        _resumeTimer.Interval = minutes * 60 * 1000;
        _resumeTimer.Start();
        // Only the site list, the blocked apps and the browser block are released. Rules, task
        // manager, date-time and uninstall blocks stay on.
        Enforce([], [], false, _profile!.BlockTaskManager, _profile!.BlockDateTimeSettings, _profile!.BlockUninstallDuringSession, _profile!.Segments);
        Log.Info($"Sessie {minutes} minuut/minuten gepauzeerd, tot {ResumesAt:HH:mm:ss}: webadressen, apps en "
            + $"niet-ondersteunde browsers zijn vrij, Rules en Settings blijven aan. "
            + $"Nog {PausesLeftToday} van {PausesPerDay} pauzes over vandaag.");
    }

    public void Stop()
    {
        EndPause();
        _started = false;
        _inTimeBlock = false;
        _scheduleTimer.Stop();
        DailyUsage.Instance.StopTracking();
        ProfileStore.RememberStopped(stopped: true);
        // Everything is released, Rules included.
        Enforce([], [], false, false, false, false, []);
        Log.Info("Sessie gestopt.");
    }

    private void NoticeNewDay()
    {
        // PausesLeftToday is computed, not stored, so listeners are told when
        // the day changes; otherwise a window left open past midnight would
        // keep showing yesterday's count.
        if (DateTime.Today == _today) return;

        _today = DateTime.Today;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void EndPause()
    {
        _resumeTimer.Stop();
        IsPaused = false;
        ResumesAt = null;
    }

    private void FollowSubscription()
    {
        bool locked = !Subscription.Instance.IsActive;
        // Acts only when the lock state actually changes.
        if (locked == _locked) return;

        _locked = locked;
        if (locked)
        {
            EndPause();
            _inTimeBlock = false;
            DailyUsage.Instance.StopTracking();
            Enforce([], [], false, false, false, false, []);
            Log.Info("Geen actief abonnement: webfilter staat uit.");
        }
        else
        {
            Changed?.Invoke(this, EventArgs.Empty);
            // Forced so the filter comes back at once when the subscription becomes active, even
            // if the flags did not change.
            FollowSchedule(force: true);
        }
    }

    /// <summary>
    /// Applies the profile's time window: the site filter is enforced only
    /// during the profile's time window (calendar) or once its daily time
    /// limit is reached; outside of that, the filter sits silent. A pause
    /// leaves the current enforcement as it is.
    /// </summary>
    private void FollowSchedule(bool force)
    {
        if (!_started || _profile is null) return;
        if (_locked) return;

        ScheduleSettings schedule = _profile.Schedule;
        bool limited = schedule.Mode == "DailyLimit";

        // Usage is tracked only for a profile with a daily limit, also while
        // paused; a pause only holds back the enforcement below.
        if (limited)
            DailyUsage.Instance.Track(_profile.Urls, _profile.Apps ?? []);
        else
            DailyUsage.Instance.StopTracking();
        // Usage keeps counting during a pause; only the enforcement below waits.
        if (IsPaused) return;

        bool inWindow = ScheduleCalendar.IsActive(schedule, DateTime.Now);
        // Without a daily limit, reached is always true, so only the time window decides. Example:
        // a limit of 30 with 31 minutes used counts as reached.
        bool reached = !limited || DailyUsage.Instance.Used >=
            TimeSpan.FromMinutes(schedule.MaxMinutesPerDay);
        // Unless forced, this does nothing while nothing has changed, so enforcement and logging
        // do not repeat every second.
        if (inWindow == _inTimeBlock && reached == _limitReached && !force) return;

        _inTimeBlock = inWindow;
        _limitReached = reached;

        if (!inWindow)
        {
            Enforce([], [], false, false, false, false, []);
            Log.Info("Buiten het tijdblok: webfilter staat uit tot het volgende tijdblok.");
        }
        else if (!reached)
        {
            // Inside the window but under the limit, every guard except the site list is on.
            Enforce([], [], _profile.BlockUnsupportedBrowsers, _profile.BlockTaskManager, _profile.BlockDateTimeSettings, _profile.BlockUninstallDuringSession, _profile.Segments);
            Log.Info($"Daglimiet: {(int)DailyUsage.Instance.Used.TotalMinutes} van "
                + $"{schedule.MaxMinutesPerDay} minuten gebruikt, webadressen worden nog niet geblokkeerd.");
        }
        else
        {
            Enforce(_profile.Urls, _profile.Apps ?? [], _profile.BlockUnsupportedBrowsers, _profile.BlockTaskManager, _profile.BlockDateTimeSettings, _profile.BlockUninstallDuringSession, _profile.Segments);
            Log.Info(limited
                ? $"Daglimiet van {schedule.MaxMinutesPerDay} minuten bereikt: webadressen worden geblokkeerd tot middernacht."
                : "Binnen het tijdblok: webfilter staat aan.");
        }
    }

    private void Enforce(IEnumerable<string> urls, IEnumerable<string> apps, bool blockUnsupportedBrowsers, bool blockTaskManager, bool blockDateTime, bool blockUninstall, IEnumerable<SegmentRule> segments)
    {
        BrowserMonitor.Instance.Apply(urls);
        BrowserGuard.Instance.Apply(blockUnsupportedBrowsers, apps);
        SegmentGuard.Instance.Apply(segments);
        TaskManagerGuard.Instance.Apply(blockTaskManager);
        DateTimeGuard.Instance.Apply(blockDateTime);
        UninstallBlocker.Instance.Apply(blockUninstall);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
