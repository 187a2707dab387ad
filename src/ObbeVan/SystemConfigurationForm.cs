/*
 * Builds and runs the settings window in which the user edits named profiles: blocklists of
 * websites and programs, per-site element filters, block rules, a schedule and system options. The
 * constructor first builds every tab's controls and then loads the stored profiles.
 * ApplySettingsToUi and ReadSettingsFromUi copy a profile into those controls and back, so both
 * depend on every field being built first. SaveProfile is the one path to disk: Start and the save
 * icon both go through it, and only after a successful write does it pass values on to the
 * session, startup and element-filter services. Webfilter changes made elsewhere arrive through
 * WebFilterList.Changed and are merged into the in-memory profiles and the visible lists.
 */
using ObbeVan.Controls;
using ObbeVan.Models;
using ObbeVan.Services;

namespace ObbeVan;

/// <summary>The System Configuration screen: profiles and their tabs and controls.</summary>
internal sealed partial class SystemConfigurationForm : Form
{
    /// <summary>
    /// Text of the last combo entry, which stands for "make a new profile" rather than a real
    /// profile; ResolveTargetProfile refuses it as a profile name, so it can never clash with a
    /// stored profile.
    /// </summary>
    private const string NewProfileItem = "Profile aanmaken";
    /// <summary>
    /// Set while RefreshProfileCombo rebuilds the combo, so the SelectedIndexChanged events that
    /// the rebuild fires are ignored by OnProfileSelected instead of reloading a profile into the
    /// screen.
    /// </summary>
    private bool _loadingProfile;

    /// <summary>
    /// Every control field starts as null! and is assigned by the Build methods called from the
    /// constructor; nothing reads them before the constructor has finished building.
    /// </summary>
    private ComboBox _profileCombo = null!;
    private TextBox _newProfileName = null!;

    // Schedules: each recurrence has its own options panel, shown for the chosen one only.
    private Panel _dailyPanel = null!;
    private Panel _weeklyPanel = null!;
    private Panel _monthlyPanel = null!;

    /// <summary>
    /// Both lists hold plain strings: hosts for websites and full program paths for apps, and
    /// ReadSettingsFromUi copies them straight into the profile.
    /// </summary>
    private ListBox _urlList = null!;
    private ListBox _appList = null!;
    private CheckBox _urlSelectAll = null!;
    private CheckBox _appSelectAll = null!;
    private CheckBox _blockUnsupportedBrowsers = null!;
    private NumericUpDown _timeoutMinutes = null!;
    private NumericUpDown _timesPerDay = null!;
    private CheckBox _shortFormSelectAll = null!;
    private CheckBox _youtubeShorts = null!;
    private CheckBox _instagramReels = null!;
    private CheckBox _facebookReels = null!;
    private CheckBox _snapchatSpotlight = null!;
    private CheckBox _snapchatStories = null!;
    private CheckBox _feedSelectAll = null!;
    private CheckBox _youtubeFeed = null!;
    private CheckBox _facebookFeed = null!;
    private CheckBox _instagramFeed = null!;
    private CheckBox _linkedInFeed = null!;
    /// <summary>
    /// The two halves of a rule being typed in, the thing to block and the thing whose opening
    /// triggers it; AddSegment combines their Value and Kind into one SegmentRule.
    /// </summary>
    private RuleSide _segmentBlock = null!;
    private RuleSide _segmentWhen = null!;
    private RuleListView _segmentList = null!;
    private RadioButton _timeBlocksMode = null!;
    private RadioButton _dailyLimitMode = null!;
    private RadioButton _oneTimeRecurrence = null!;
    private RadioButton _dailyRecurrence = null!;
    private RadioButton _weeklyRecurrence = null!;
    private RadioButton _monthlyRecurrence = null!;
    private DateTimePicker _startDate = null!;
    private DateTimePicker _startTime = null!;
    private DateTimePicker _endTime = null!;
    private CheckBox _synchronizeTimeZones = null!;
    private CheckBox _activeAllDay = null!;
    /// <summary>
    /// One box per entry of WeekDayNames, in the same order; each box's Text is what gets stored in
    /// the schedule, and loading matches it back by that text.
    /// </summary>
    private CheckBox[] _weekDayBoxes = null!;
    private CheckedDropDown _months = null!;
    private RadioButton _monthlyByDay = null!;
    private CheckedDropDown _monthDays = null!;
    private RadioButton _monthlyByWeekday = null!;
    private CheckedDropDown _weekOrdinals = null!;
    private CheckedDropDown _ordinalWeekDays = null!;
    private NumericUpDown _maxMinutesPerDay = null!;
    private CheckBox _blockTaskManager = null!;
    private CheckBox _startWithWindows = null!;
    private CheckBox _blockDateTimeSettings = null!;
    private CheckBox _blockUninstall = null!;
    private Label _chromeLockStatus = null!;
    private Button _chromeLockButton = null!;
    private Button _pauseButton = null!;
    private Button _stopButton = null!;

    /// <summary>
    /// In-memory copy of every profile; SaveProfile replaces or appends an entry and writes the
    /// whole list, and webfilter changes from elsewhere edit entries here directly.
    /// </summary>
    private readonly List<ProfileSettings> _profiles = new();
    /// <summary>
    /// Name of the profile whose settings the screen shows; it also decides which webfilter changes
    /// reach the visible lists, and it stays unchanged while the new-profile entry is picked.
    /// </summary>
    private string _currentProfile = string.Empty;

    // The little info icons next to each Rule field speak through one shared control.
    private readonly ToolTip _ruleTips = new();

    /// <summary>
    /// Controls are built in a fixed order: profile row, the five tabs, then the dialog buttons.
    /// LoadProfiles must run after all of them, because ApplySettingsToUi writes into every control
    /// field.
    /// </summary>
    public SystemConfigurationForm()
    {
        // Layout is suspended while the many controls are added and resumed once at the end, so
        // positions are computed in one pass.
        SuspendLayout();
        // A 120 DPI base with Dpi scaling means all the fixed pixel rectangles below are scaled by
        // the system's DPI at runtime.
        AutoScaleDimensions = new SizeF(120F, 120F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "System Configuration";
        ClientSize = new Size(754, 566);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterScreen;

        BuildProfileRow();

        var tabs = new TabControl { Bounds = new Rectangle(8, 47, 741, 465) };
        tabs.TabPages.Add(BuildWebfiltersPage());
        tabs.TabPages.Add(BuildContentfilterPage());
        tabs.TabPages.Add(BuildSegmentsPage());
        tabs.TabPages.Add(BuildSchedulesPage());
        tabs.TabPages.Add(BuildSystemSettingsPage());
        Controls.Add(tabs);

        BuildDialogButtons();
        ResumeLayout(false);
        PerformLayout();

        // The webfilter subscription comes only after the profiles are loaded, so a change event
        // cannot arrive before _profiles and _currentProfile are filled in.
        LoadProfiles();
        WebFilterList.Changed += OnWebFilterListChanged;
    }

    /// <summary>
    /// Profile selector, the box for a new profile name and the icon buttons to save or delete a profile.
    /// </summary>
    private void BuildProfileRow()
    {
        Controls.Add(Lbl("Profiel", 12, 15));
        _profileCombo = new ComboBox
        {
            Bounds = new Rectangle(64, 12, 243, 27),
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Every change of selection, including those caused by code, goes to OnProfileSelected,
        // which checks _loadingProfile itself.
        _profileCombo.SelectedIndexChanged += (_, _) => OnProfileSelected();
        Controls.Add(_profileCombo);

        // The name box sits borderless in its own filled panel.
        var newNameBox = new Panel
        {
            Bounds = new Rectangle(316, 12, 236, 27),
            BackColor = Color.FromArgb(233, 233, 233)
        };
        _newProfileName = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(233, 233, 233),
            PlaceholderText = "Naam voor nieuw profiel",
            Bounds = new Rectangle(5, 4, 226, 20)
        };
        newNameBox.Controls.Add(_newProfileName);
        Controls.Add(newNameBox);

        // One ToolTip serves both icon buttons; the local function builds a flat, borderless glyph
        // button, hooks its click to the given action and adds it straight to the form.
        var tips = new ToolTip();
        Button IconButton(int left, string glyph, string tip, Action click)
        {
            var button = new Button
            {
                Bounds = new Rectangle(left, 12, 30, 27),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe MDL2 Assets", 11F),
                Cursor = Cursors.Hand,
                TabStop = false,
                Text = glyph
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(220, 220, 220);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 200, 200);
            button.Click += (_, _) => click();
            tips.SetToolTip(button, tip);
            Controls.Add(button);
            return button;
        }

        // The save icon only stores the profile; the Start button saves and also starts the
        // session.
        IconButton(558, "\uE74E", "Profiel opslaan", SaveOnly);
        IconButton(592, "\uE74D", "Profiel verwijderen", DeleteProfile);
    }

    private void BuildDialogButtons()
    {
        var accountButton = new Button { Text = "Account", Bounds = new Rectangle(8, 526, 84, 30) };
        accountButton.Click += (_, _) => ShowAccountDialog();
        Controls.Add(accountButton);

        var startButton = new Button { Text = "Start", Bounds = new Rectangle(475, 526, 84, 30) };
        _pauseButton = new Button { Text = "Pause", Bounds = new Rectangle(568, 526, 84, 30) };
        _stopButton = new Button { Text = "Stop", Bounds = new Rectangle(661, 526, 84, 30) };
        startButton.Click += (_, _) => StartSession();
        _pauseButton.Click += (_, _) => PauseSession();
        // Stop goes straight to the session, without saving; Start and Pause go through methods
        // that read the screen first.
        _stopButton.Click += (_, _) => Session.Instance.Stop();
        // Making Start the AcceptButton means pressing Enter in the window saves and starts, the
        // same as clicking Start.
        AcceptButton = startButton;
        Controls.AddRange([startButton, _pauseButton, _stopButton]);

        // The session is a shared singleton that outlives this window, which is why OnFormClosed
        // removes this handler again.
        Session.Instance.Changed += OnSessionChanged;
        UpdateSessionButtons();
    }

    /// <summary>
    /// Removes both handlers from the long-lived singletons and clears the shown profile name, so
    /// nothing calls into this closed form afterwards.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Session.Instance.Changed -= OnSessionChanged;
        WebFilterList.Changed -= OnWebFilterListChanged;
        WebFilterList.ShownProfileName = null;
        base.OnFormClosed(e);
    }

    private void OnSessionChanged(object? sender, EventArgs e) => UpdateSessionButtons();

    /// <summary>Syncs a webfilter added or removed elsewhere into the profiles and whatever is on screen.</summary>
    private void OnWebFilterListChanged(object? sender, WebFilterListChangedEventArgs e)
    {
        // The event may be raised from another thread. With a handle and a foreign thread the
        // change is posted to the UI thread; otherwise it runs here, unless the form is already
        // disposed.
        try
        {
            if (IsHandleCreated && InvokeRequired)
                BeginInvoke(() => ApplyWebFilterChange(e));
            else if (!IsDisposed)
                ApplyWebFilterChange(e);
        }
        catch (InvalidOperationException) { }   // the form may already be closing
    }

    /// <summary>
    /// Updates the stored profile first and the visible list second; the list is touched only when
    /// the change is for the profile now on screen, compared case-insensitively.
    /// </summary>
    private void ApplyWebFilterChange(WebFilterListChangedEventArgs e)
    {
        var profile = FindProfile(e.ProfileName);
        var showsIt = string.Equals(_currentProfile, e.ProfileName, StringComparison.OrdinalIgnoreCase);

        if (e.Kind == BlocklistKind.Url)
        {
            // A change for a profile this window does not know leaves _profiles untouched; it can
            // still reach the screen if the name matches _currentProfile.
            if (profile is not null)
            {
                // Removal needs an exact, case-insensitive match, but an addition is skipped when
                // any entry is the same site per WebFilter.SameSite, so an equivalent address
                // already present is not added twice.
                if (!e.Added)
                    profile.Urls.RemoveAll(url => string.Equals(url, e.Item, StringComparison.OrdinalIgnoreCase));
                else if (!profile.Urls.Any(url => WebFilter.SameSite(url, e.Item)))
                    profile.Urls.Add(e.Item);
            }
            if (showsIt) SyncList(_urlList, e.Item, e.Added,
                url => WebFilter.SameSite(url, e.Item));
        }
        else
        {
            if (profile is not null)
            {
                // Apps can be null in a loaded profile, so the list is created before it is
                // changed.
                profile.Apps ??= new List<string>();
                if (!e.Added)
                    profile.Apps.RemoveAll(app => string.Equals(app, e.Item, StringComparison.OrdinalIgnoreCase));
                else if (!profile.Apps.Contains(e.Item, StringComparer.OrdinalIgnoreCase))
                    profile.Apps.Add(e.Item);
            }
            if (showsIt) SyncList(_appList, e.Item, e.Added,
                app => string.Equals(app, e.Item, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Adds the item when no entry matches the given predicate, or removes every entry equal to it
    /// ignoring case. The matching entries are copied to a list first, since items cannot be
    /// removed from the collection while it is being enumerated.
    /// </summary>
    private void SyncList(ListBox list, string item, bool added, Func<string, bool> matches)
    {
        if (added)
        {
            if (!list.Items.Cast<string>().Any(matches)) list.Items.Add(item);
        }
        else
        {
            foreach (var entry in list.Items.Cast<string>().Where(entry =>
                string.Equals(entry, item, StringComparison.OrdinalIgnoreCase)).ToList())
                list.Items.Remove(entry);
        }
        // Adding or removing can make the list fully selected or empty, so both select-all boxes
        // are recomputed.
        UpdateSelectAllBoxes();
    }

    /// <summary>
    /// Pause follows the session's CanPause; Stop is greyed while the session is Locked or Pausing
    /// and enabled in every other state.
    /// </summary>
    private void UpdateSessionButtons()
    {
        var session = Session.Instance;
        _pauseButton.Enabled = session.CanPause;
        _stopButton.Enabled = session.State is not (SessionState.Locked or SessionState.Pausing);
    }

    // --- Dialogs that hang off the screen's buttons ---

    private void ShowAccountDialog()
    {
        using var dialog = new AccountForm { StartPosition = FormStartPosition.CenterParent };
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Pauses the webfilter for the minutes set under Pause settings and tells the user when it
    /// turns back on and how many pauses are left today.
    /// </summary>
    private void PauseSession()
    {
        // The pause length comes from the screen's current value, not from the saved profile.
        var session = Session.Instance;
        session.Pause((int)_timeoutMinutes.Value);
        // If the session did not enter the paused state, for example with no pauses left, no
        // message is shown.
        if (!session.IsPaused) return;

        MessageBox.Show(this,
            $"De webfilter is {(int)_timeoutMinutes.Value} minuut/minuten gepauzeerd en start om {session.ResumesAt:HH:mm:ss} vanzelf weer op.\r\n\r\n" +
            $"Rules en de instellingen op het tabblad Settings blijven tijdens de pauze aan.\r\n\r\n" +
            $"Je kunt vandaag nog {session.PausesLeftToday} keer pauzeren.",
            "Sessie gepauzeerd", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // --- Webfilters tab ---

    private TabPage BuildWebfiltersPage()
    {
        // Two list columns side by side at x 4 and 371, each with its add and remove buttons
        // underneath, then the two option groups below them.
        var page = NewPage("Blocklist");

        _urlList = SelectableList(page, 4, "Blocked websites", out _urlSelectAll);
        _appList = SelectableList(page, 371, "Blocked apps", out _appSelectAll);

        // Apps are added as their full path; in the list that stays readable as the file name.
        _appList.FormattingEnabled = true;
        // Format only changes how each item is drawn: the stored item stays the full path, so
        // saving and duplicate checks still work on paths.
        _appList.Format += (_, e) =>
        {
            if (e.ListItem is string path) e.Value = Path.GetFileName(path);
        };

        // Selecting by hand keeps the header's Select All box in step with the list.
        _urlList.SelectedIndexChanged += (_, _) => UpdateSelectAllBoxes();
        _appList.SelectedIndexChanged += (_, _) => UpdateSelectAllBoxes();

        ListButtons(page, 4, _urlList, AddUrl);
        ListButtons(page, 371, _appList, AddApps);

        var options = new GroupBox { Text = "Advanced options", Bounds = new Rectangle(4, 261, 484, 110) };
        _blockUnsupportedBrowsers = Chk("Block unsupported webbrowsers (recommended)", 12, 32, true);
        _blockUnsupportedBrowsers.AutoSize = false;
        _blockUnsupportedBrowsers.Size = new Size(460, 24);
        var importButton = new Button { Text = "Import from a file (.csv or .txt)", Bounds = new Rectangle(12, 66, 286, 28) };
        importButton.Click += (_, _) => ImportFromFile();
        options.Controls.AddRange([_blockUnsupportedBrowsers, importButton]);
        page.Controls.Add(options);

        var pause = new GroupBox { Text = "Pause settings", Bounds = new Rectangle(496, 261, 233, 110) };
        // The pause limits come from the session's own constants, so the screen cannot offer
        // values the session would not accept.
        _timeoutMinutes = new NumericUpDown { Bounds = new Rectangle(12, 30, 77, 27), Minimum = Session.MinPauseMinutes, Maximum = Session.MaxPauseMinutes, Value = 1 };
        _timesPerDay = new NumericUpDown { Bounds = new Rectangle(12, 68, 77, 27), Minimum = Session.MinPausesPerDay, Maximum = Session.MaxPausesPerDay, Value = 1 };
        pause.Controls.AddRange([_timeoutMinutes, Lbl("minutes", 97, 33), _timesPerDay, Lbl("times per day", 97, 71)]);
        page.Controls.Add(pause);

        return page;
    }

    /// <summary>
    /// Adds the + Add and - Remove buttons under a list; adding is delegated to the given action,
    /// while removing works the same for both lists.
    /// </summary>
    private void ListButtons(TabPage page, int x, ListBox list, Action add)
    {
        var addButton = new Button { Text = "+ Add", Bounds = new Rectangle(x, 224, 140, 28) };
        var removeButton = new Button { Text = "- Remove", Bounds = new Rectangle(x + 146, 224, 140, 28) };
        addButton.Click += (_, _) => add();
        removeButton.Click += (_, _) =>
        {
            // Indices are removed from highest to lowest so earlier removals do not shift the
            // later ones: with items 1 and 3 selected, removing 1 first would move the old item 3
            // to index 2.
            foreach (int index in list.SelectedIndices.Cast<int>().OrderDescending().ToList())
                list.Items.RemoveAt(index);
            UpdateSelectAllBoxes();
        };
        page.Controls.AddRange([addButton, removeButton]);
    }

    /// <summary>
    /// A bordered box holding a list with a header strip on top: the title on the left and a
    /// Select All checkbox on the right.
    /// </summary>
    private static ListBox SelectableList(TabPage page, int x, string title, out CheckBox selectAll)
    {
        // The panel gives the list and header one shared border; the list itself is borderless and
        // fills the panel.
        var box = new Panel
        {
            Bounds = new Rectangle(x, 3, 358, 208),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = SystemColors.Window
        };

        var list = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            IntegralHeight = false,
            ScrollAlwaysVisible = true,
            SelectionMode = SelectionMode.MultiExtended
        };

        // The header text is half a point smaller than the page font, and the label and checkbox
        // share that font and background so the strip reads as one bar.
        var headerFont = new Font(page.Font.FontFamily, page.Font.SizeInPoints - 0.5F, page.Font.Style);
        Color headerBack = Color.FromArgb(240, 240, 240);

        var check = new CheckBox
        {
            Text = "Select All",
            AutoSize = true,
            Dock = DockStyle.Right,
            Font = headerFont,
            BackColor = headerBack,
            UseMnemonic = false,
            TabStop = false,
            Margin = Padding.Empty,
            Padding = new Padding(4, 2, 4, 2)
        };
        // Click fires after the box has toggled its own Checked state, so Checked already holds
        // the new value. BeginUpdate and EndUpdate keep the list from redrawing once per selected
        // item.
        check.Click += (_, _) =>
        {
            list.BeginUpdate();
            if (check.Checked)
                for (int i = 0; i < list.Items.Count; i++) list.SetSelected(i, true);
            else
                list.ClearSelected();
            list.EndUpdate();
        };

        var label = new Label
        {
            Text = title,
            Dock = DockStyle.Fill,
            Font = headerFont,
            BackColor = headerBack,
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(4, 0, 0, 0)
        };

        // WinForms docks the last-added control first: the checkbox takes the right edge and the
        // label fills the rest, and in the box below the strip takes the top before the list fills
        // what remains.
        var strip = new Panel { Dock = DockStyle.Top, BackColor = headerBack };
        strip.Controls.AddRange([label, check]);

        // The strip follows the checkbox's preferred height.
        void RefitStrip() => strip.Height = check.PreferredSize.Height;
        // The strip's height tracks the checkbox whenever its font or size changes, as happens
        // when DPI scaling resizes the controls.
        check.FontChanged += (_, _) => RefitStrip();
        check.SizeChanged += (_, _) => RefitStrip();
        RefitStrip();

        // Select All works on the panel's own list through the captured variables; the caller gets
        // the checkbox back through the out parameter to keep it in step.
        box.Controls.AddRange([list, strip]);

        page.Controls.Add(box);
        selectAll = check;
        return list;
    }

    /// <summary>Each select-all box is ticked only while its whole, non-empty list is selected.</summary>
    private void UpdateSelectAllBoxes()
    {
        // For example, an empty list leaves its box unticked, and 4 of 5 items selected also
        // leaves it unticked.
        foreach (var (list, check) in new[] { (_urlList, _urlSelectAll), (_appList, _appSelectAll) })
            check.Checked = list.Items.Count > 0 && list.SelectedIndices.Count == list.Items.Count;
    }

    // --- Content filter tab (element blocker) ---

    private TabPage BuildContentfilterPage()
    {
        var page = NewPage("Element Blocker");

        // One header click selects every element; the outside boxes follow along.
        var shortFormGroup = new GroupBox { Text = "Short-Form Content Filter", Bounds = new Rectangle(8, 15, 705, 172) };
        // AutoCheck is off so a click does not toggle the box itself; the click handler sets the
        // element boxes, and their CheckedChanged events then set this box's state.
        _shortFormSelectAll = Chk("Select All", 16, 32, false);
        _shortFormSelectAll.AutoCheck = false;
        _shortFormSelectAll.Click += (_, _) =>
        {
            // The click checks all boxes unless all are checked already: with 3 of 5 checked all
            // become checked, and with 5 of 5 all become unchecked.
            bool selectAll = !ShortFormBoxes.All(box => box.Checked);
            foreach (var box in ShortFormBoxes) box.Checked = selectAll;
        };

        // Each box starts from the element filter's current setting; ApplySettingsToUi later
        // replaces these with the loaded profile's choices.
        _youtubeShorts = Chk("YouTube Shorts", 16, 70, ShortFormFilter.YoutubeShorts);
        _instagramReels = Chk("Instagram Reels", 260, 70, ShortFormFilter.InstagramReels);
        _facebookReels = Chk("Facebook Reels", 16, 102, ShortFormFilter.FacebookReels);
        _snapchatSpotlight = Chk("Snapchat Spotlight", 260, 102, ShortFormFilter.SnapchatSpotlight);
        _snapchatStories = Chk("Snapchat Stories", 16, 134, ShortFormFilter.SnapchatStories);
        // ShortFormBoxes builds a new array on every read from the current fields, so it is only
        // used here, after all five boxes have been created.
        foreach (var box in ShortFormBoxes.Prepend(_shortFormSelectAll))
        { box.AutoSize = false; box.Size = new Size(220, 24); }

        foreach (var box in ShortFormBoxes)
            box.CheckedChanged += (_, _) => UpdateShortFormSelectAll();
        // Sets the header's state once for the starting values, since no CheckedChanged event has
        // fired for them.
        UpdateShortFormSelectAll();

        shortFormGroup.Controls.AddRange([_shortFormSelectAll, .. ShortFormBoxes]);
        page.Controls.Add(shortFormGroup);
        page.Controls.Add(Lbl("De filter werkt in Chrome, Edge en Brave via de browserextensie van ObbeVan.", 8, 199));

        var feedGroup = new GroupBox { Text = "Feed Content Filter", Bounds = new Rectangle(8, 228, 705, 140) };
        // The feed group mirrors the short-form group: the same AutoCheck-off header, the same
        // toggle rule and the same three-state display.
        _feedSelectAll = Chk("Select All", 16, 32, false);
        _feedSelectAll.AutoCheck = false;
        _feedSelectAll.Click += (_, _) =>
        {
            bool selectAll = !FeedBoxes.All(box => box.Checked);
            foreach (var box in FeedBoxes) box.Checked = selectAll;
        };

        _youtubeFeed = Chk("YouTube Feed", 16, 70, ShortFormFilter.YoutubeFeed);
        _facebookFeed = Chk("Facebook Feed", 260, 70, ShortFormFilter.FacebookFeed);
        _instagramFeed = Chk("Instagram Feed", 16, 102, ShortFormFilter.InstagramFeed);
        _linkedInFeed = Chk("LinkedIn Feed", 260, 102, ShortFormFilter.LinkedInFeed);
        foreach (var box in FeedBoxes.Prepend(_feedSelectAll))
        { box.AutoSize = false; box.Size = new Size(220, 24); }

        foreach (var box in FeedBoxes)
            box.CheckedChanged += (_, _) => UpdateFeedSelectAll();
        UpdateFeedSelectAll();

        feedGroup.Controls.AddRange([_feedSelectAll, .. FeedBoxes]);
        page.Controls.Add(feedGroup);

        return page;
    }

    /// <summary>
    /// Fixed order of the short-form boxes; the order does not matter for select-all, which only
    /// counts checked boxes.
    /// </summary>
    private CheckBox[] ShortFormBoxes =>
        [_youtubeShorts, _instagramReels, _facebookReels, _snapchatSpotlight, _snapchatStories];

    private CheckBox[] FeedBoxes =>
        [_youtubeFeed, _facebookFeed, _instagramFeed, _linkedInFeed];

    /// <summary>
    /// Shows three states: none checked is Unchecked, all checked is Checked, anything between is
    /// Indeterminate; for example 2 of 5 gives Indeterminate.
    /// </summary>
    private void UpdateShortFormSelectAll()
    {
        int checkedCount = ShortFormBoxes.Count(box => box.Checked);
        _shortFormSelectAll.CheckState = checkedCount == 0 ? CheckState.Unchecked
            : checkedCount == ShortFormBoxes.Length ? CheckState.Checked
            : CheckState.Indeterminate;
    }

    private void UpdateFeedSelectAll()
    {
        int checkedCount = FeedBoxes.Count(box => box.Checked);
        _feedSelectAll.CheckState = checkedCount == 0 ? CheckState.Unchecked
            : checkedCount == FeedBoxes.Length ? CheckState.Checked
            : CheckState.Indeterminate;
    }

    // --- Segments tab ---

    private TabPage BuildSegmentsPage()
    {
        var page = NewPage("Rules");

        // Both rule halves share _ruleTips for their info icons; RuleSide exposes its controls so
        // they can be placed straight on the page.
        _segmentBlock = new RuleSide(50, 17, _ruleTips);
        _segmentWhen = new RuleSide(328, 17, _ruleTips);

        var addButton = new Button { Text = "+ Add Rule", Bounds = new Rectangle(620, 16, 109, 29) };
        addButton.Click += (_, _) => AddSegment();

        page.Controls.Add(Lbl("Block", 4, 21));
        page.Controls.AddRange(_segmentBlock.Controls);
        page.Controls.Add(Lbl("when", 284, 21));
        page.Controls.AddRange(_segmentWhen.Controls);
        page.Controls.AddRange([Lbl("is open", 562, 21), addButton]);

        var activeRules = new GroupBox { Text = "Active Rules", Bounds = new Rectangle(4, 60, 725, 313) };
        _segmentList = new RuleListView { Bounds = new Rectangle(12, 26, 701, 275) };
        // Each row's own remove action deletes only that row.
        _segmentList.RemoveClicked += (_, item) => _segmentList.Items.Remove(item);
        activeRules.Controls.Add(_segmentList);
        page.Controls.Add(activeRules);

        var removeButton = new Button { Text = "Remove Selected Rule", Bounds = new Rectangle(399, 381, 180, 28) };
        var clearButton = new Button { Text = "Clear All Rules", Bounds = new Rectangle(585, 381, 144, 28) };
        removeButton.Click += (_, _) =>
        {
            // The selection is copied to a list before removing, since the selected collection
            // changes with each removal.
            foreach (ListViewItem item in _segmentList.SelectedItems.Cast<ListViewItem>().ToList())
                _segmentList.Items.Remove(item);
        };
        clearButton.Click += (_, _) => _segmentList.Items.Clear();
        page.Controls.AddRange([removeButton, clearButton]);

        page.Controls.Add(Lbl("De regels werken zolang de sessie actief is.", 4, 386));
        return page;
    }

    /// <summary>
    /// Adds the filled-in rule to the list (unless it is already there) and clears the input.
    /// Returns false when the rule has a problem: an error popup instead of a rule.
    /// </summary>
    private bool AddSegment()
    {
        // The rule is built from the two halves as they are typed now; nothing is added to the
        // list until the checks below pass.
        var rule = new SegmentRule
        {
            Block = _segmentBlock.Value,
            BlockType = _segmentBlock.Kind,
            When = _segmentWhen.Value,
            WhenType = _segmentWhen.Kind
        };
        // Runs before the validity check, so it happens for every attempted rule, including one
        // that is then rejected.
        SegmentGuard.RememberProducts(rule);

        string? problem = SegmentGuard.Problem(rule);
        if (problem is not null)
        {
            ShowError(problem);
            return false;
        }

        // A duplicate means both kinds are equal and both texts are equal ignoring case; a
        // duplicate is not added again, but the inputs are still cleared and true is returned.
        bool alreadyListed = _segmentList.Rules.Any(existing =>
            existing.BlockType == rule.BlockType && existing.WhenType == rule.WhenType &&
            string.Equals(existing.Block, rule.Block, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(existing.When, rule.When, StringComparison.OrdinalIgnoreCase));
        if (!alreadyListed) _segmentList.AddRule(rule);

        _segmentBlock.Clear();
        _segmentWhen.Clear();
        return true;
    }

    // --- Schedules tab ---

    private TabPage BuildSchedulesPage()
    {
        // The page holds two groups, time blocks and a daily limit, and AddExclusiveGroups at the
        // end makes one of them active at a time.
        var page = NewPage("Schedules");

        var mode = new GroupBox { Bounds = new Rectangle(12, 13, 705, 217) };
        _oneTimeRecurrence = Rad("One time", 16, 28, false);
        _dailyRecurrence = Rad("Daily", 16, 54, true);
        _weeklyRecurrence = Rad("Weekly", 16, 80, false);
        _monthlyRecurrence = Rad("Monthly", 16, 106, false);
        mode.Controls.AddRange([_oneTimeRecurrence, _dailyRecurrence, _weeklyRecurrence, _monthlyRecurrence]);

        // Date and times are separate pickers; ReadSettingsFromUi keeps only the date part of the
        // first and the time of day of the other two.
        _startDate = new DateTimePicker { Bounds = new Rectangle(220, 26, 120, 27), Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy" };
        _startTime = TimePicker(348, 26);
        _endTime = TimePicker(466, 26);
        // The Start row is kept as an array so UpdateStartRow can enable or disable all of its
        // controls together.
        var startRow = new Control[] { Lbl("Start:", 145, 30), _startDate, _startTime, Lbl("to", 442, 30), _endTime };
        mode.Controls.AddRange(startRow);

        // All three option panels share one rectangle; only the one for the checked recurrence is
        // visible, and One time has no panel, so all three are hidden for it.
        _dailyPanel = BuildDailyOptions();
        _weeklyPanel = BuildWeeklyOptions();
        _monthlyPanel = BuildMonthlyOptions();
        mode.Controls.AddRange([_dailyPanel, _weeklyPanel, _monthlyPanel]);

        _synchronizeTimeZones = Chk("Synchronize across time zones", 16, 166, false);
        mode.Controls.Add(_synchronizeTimeZones);

        // Everything in the box moves down, leaving room for the mode radio on its top edge.
        foreach (Control control in mode.Controls) control.Top += 12;

        // The group's own Enabled state is later driven by its mode radio, which disables every
        // control inside it at once.
        page.Controls.Add(mode);

        // The Start row only applies unless Daily is set to "Active All Day".
        void UpdateStartRow()
        {
            // The row is disabled only when Daily and Active All Day are both checked; with Weekly
            // checked, or Daily without Active All Day, it stays enabled.
            bool enabled = !_dailyRecurrence.Checked || !_activeAllDay.Checked;
            foreach (Control control in startRow) control.Enabled = enabled;
        }

        // Selecting a recurrence reveals its own options and greys the Start row along with "Active All Day".
        foreach (var radio in new[] { _oneTimeRecurrence, _dailyRecurrence, _weeklyRecurrence, _monthlyRecurrence })
            radio.CheckedChanged += (_, _) => { UpdateRecurrenceOptions(); UpdateStartRow(); };
        // This handler needs _activeAllDay, which exists only after BuildDailyOptions has run
        // above.
        _activeAllDay.CheckedChanged += (_, _) => UpdateStartRow();
        // Both updates run once by hand to match the starting state, since no CheckedChanged event
        // has fired yet.
        UpdateRecurrenceOptions();
        UpdateStartRow();

        // The daily limit: a maximum number of minutes per day.
        var limit = new GroupBox { Bounds = new Rectangle(12, 244, 705, 95) };
        limit.Controls.Add(Lbl("Maximum duration per day:", 16, 44));
        // The range 0 to 1440 covers the minutes in one day (24 × 60).
        _maxMinutesPerDay = new NumericUpDown { Bounds = new Rectangle(239, 39, 70, 27), Minimum = 0, Maximum = 1440, Value = 60 };
        limit.Controls.Add(_maxMinutesPerDay);
        limit.Controls.Add(Lbl("minutes", 320, 44));
        page.Controls.Add(limit);

        // The returned radios come back in the order the groups were passed, so index 0 is Time
        // blocks and index 1 is Daily limit.
        var modeRadios = AddExclusiveGroups(page,
            (mode, "Time blocks"), (limit, "Daily limit"));
        _timeBlocksMode = modeRadios[0];
        _dailyLimitMode = modeRadios[1];

        return page;
    }

    /// <summary>
    /// Gives each group box a radio button on its top edge; only the group whose radio is chosen is
    /// enabled. The radios sit on the page, since a GroupBox clips anything sticking through its top border.
    /// </summary>
    private static RadioButton[] AddExclusiveGroups(TabPage page,
        params (GroupBox Box, string Title)[] groups)
    {
        // Placing all radios in the page makes them one mutually exclusive set, since WinForms
        // only groups radios that share a container; the first one starts checked.
        var radios = new List<RadioButton>();
        foreach (var (box, title) in groups)
        {
            box.Text = string.Empty;
            // The radio overlaps the group's top border: with the time-blocks box at (12, 13) it
            // lands at (20, 10), and the box's own title is cleared so the radio carries it.
            var radio = Rad(title, box.Left + 8, box.Top - 3, radios.Count == 0);
            page.Controls.Add(radio);
            // BringToFront draws the radio over the group box it overlaps rather than behind it.
            radio.BringToFront();
            radios.Add(radio);
        }

        // Each box is enabled exactly when its own radio is checked; this runs on every radio
        // change and once at the start.
        void Refresh()
        {
            for (int i = 0; i < groups.Length; i++)
                groups[i].Box.Enabled = radios[i].Checked;
        }
        foreach (var radio in radios) radio.CheckedChanged += (_, _) => Refresh();
        Refresh();

        return radios.ToArray();
    }

    private void UpdateRecurrenceOptions()
    {
        _dailyPanel.Visible = _dailyRecurrence.Checked;
        _weeklyPanel.Visible = _weeklyRecurrence.Checked;
        _monthlyPanel.Visible = _monthlyRecurrence.Checked;
    }

    /// <summary>
    /// Each call makes a new hidden panel at the same spot, so the daily, weekly and monthly
    /// options overlay each other.
    /// </summary>
    private static Panel NewRecurrencePanel() =>
        new() { Bounds = new Rectangle(140, 62, 470, 90), Visible = false };

    private Panel BuildDailyOptions()
    {
        var panel = NewRecurrencePanel();
        // Starts checked, so with the default Daily recurrence the Start row begins disabled until
        // this is unticked.
        _activeAllDay = new CheckBox { Text = "Active All Day", AutoSize = true, Location = new Point(4, 9), Checked = true, CheckAlign = ContentAlignment.MiddleRight, TextAlign = ContentAlignment.MiddleLeft };
        panel.Controls.Add(_activeAllDay);
        return panel;
    }

    private Panel BuildWeeklyOptions()
    {
        var panel = NewRecurrencePanel();
        _weekDayBoxes = new CheckBox[WeekDayNames.Length];
        for (int i = 0; i < WeekDayNames.Length; i++)
        {
            // Lays the days out four per row: Friday, index 5, goes to column 1 and row 1, which
            // puts it at (118, 33).
            int column = i % 4, row = i / 4;
            _weekDayBoxes[i] = Chk(WeekDayNames[i], 8 + column * 110, 9 + row * 24, false);
            panel.Controls.Add(_weekDayBoxes[i]);
        }
        return panel;
    }

    /// <summary>
    /// Sunday first; these names are both the labels and the stored values for weekly and monthly
    /// weekday choices.
    /// </summary>
    private static readonly string[] WeekDayNames =
        ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

    private Panel BuildMonthlyOptions()
    {
        var panel = NewRecurrencePanel();

        // Day values are "1" to "31" plus "Last", 32 in all; like the months and ordinals, the
        // chosen texts themselves are what the schedule stores.
        string[] monthValues = ["January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"];
        var days = new List<string>();
        days.AddRange(Enumerable.Range(1, 31).Select(d => d.ToString()));
        days.Add("Last");
        string[] dayValues = days.ToArray();
        string[] ordinals = ["First", "Second", "Third", "Fourth", "Last"];

        panel.Controls.Add(Lbl("Months:", 8, 6));
        _months = Place(CheckedDropDown.List("<Select all months>", monthValues, 10), 80, 2, 334);
        panel.Controls.Add(_months);

        // The two radios share this panel, so choosing by day of month and by weekday exclude each
        // other; by day is the default.
        _monthlyByDay = Rad("Days:", 5, 34, true);
        panel.Controls.Add(_monthlyByDay);
        _monthDays = Place(CheckedDropDown.Grid(dayValues, 5), 80, 32, 334);
        panel.Controls.Add(_monthDays);

        _monthlyByWeekday = Rad("On:", 5, 64, false);
        panel.Controls.Add(_monthlyByWeekday);
        // The ordinal list is built with no select-all entry, while months and weekdays each get
        // one.
        _weekOrdinals = Place(CheckedDropDown.List(null, ordinals, 5), 80, 62, 163);
        panel.Controls.Add(_weekOrdinals);
        _ordinalWeekDays = Place(CheckedDropDown.List("<Select all days>", WeekDayNames, 8), 251, 62, 163);
        panel.Controls.Add(_ordinalWeekDays);

        return panel;
    }

    // --- System settings tab ---

    private TabPage BuildSystemSettingsPage()
    {
        var page = NewPage("Settings");

        // Three of the four options start on; loading a profile replaces all four with its stored
        // values.
        _blockTaskManager = Chk("Block windows task manager", 8, 16, true);
        _startWithWindows = Chk("Start automatically with Windows", 8, 48, false);
        _blockDateTimeSettings = Chk("Block windows Date & Time setting", 8, 80, true);
        _blockUninstall = Chk("Block uninstallation of applications", 8, 112, true);
        page.Controls.AddRange([_blockTaskManager, _startWithWindows, _blockDateTimeSettings, _blockUninstall]);

        var chromeLock = new GroupBox { Text = "Chrome extension", Bounds = new Rectangle(8, 156, 705, 96) };
        // UseMnemonic is off so any ampersand in the status text shows as itself.
        _chromeLockStatus = new Label { Bounds = new Rectangle(14, 30, 480, 48), UseMnemonic = false };
        _chromeLockButton = new Button { Bounds = new Rectangle(518, 38, 172, 30) };
        _chromeLockButton.Click += (_, _) => ToggleChromeExtensionLock();
        chromeLock.Controls.AddRange([_chromeLockStatus, _chromeLockButton]);
        page.Controls.Add(chromeLock);

        // Runs once while building, so the label and button show the lock's state as soon as the
        // tab appears.
        UpdateChromeLock();
        return page;
    }

    /// <summary>
    /// Shows the lock's actual state, and a button for what a click will do right now.
    /// </summary>
    private void UpdateChromeLock()
    {
        // The lock state is read fresh each time, not cached, and the button is re-enabled at the
        // start because an earlier call may have disabled it.
        bool locked = ChromeExtensionLock.IsLocked();
        _chromeLockButton.Enabled = true;

        // A lock left behind by an earlier beta on another extension is offered for removal first.
        if (!locked && ChromeExtensionLock.HasRetiredLock())
        {
            _chromeLockButton.Text = "Remove Old Lock";
            _chromeLockStatus.Text =
                "Een eerdere Beta heeft per ongeluk een andere extensie in Chrome vergrendeld " +
                "(Pinterest Feed Blocker). Klik op Remove Old Lock om dat op te ruimen.";
            return;
        }

        // While locking is unavailable the button is disabled, so ToggleChromeExtensionLock cannot
        // be reached through it.
        if (!ChromeExtensionLock.IsAvailable)
        {
            // Locking needs the extension to be in the Chrome Web Store.
            _chromeLockButton.Text = "Lock Extension";
            _chromeLockButton.Enabled = false;
            _chromeLockStatus.Text = "Vergrendelen kan zodra de extensie in de Chrome Web Store staat.";
            return;
        }

        _chromeLockButton.Text = locked ? "Unlock Extension" : "Lock Extension";
        _chromeLockStatus.Text = locked
            ? "De extensie is vergrendeld: Chrome laat haar niet verwijderen of uitschakelen."
            : "De extensie is niet vergrendeld en kan in Chrome worden verwijderd of uitgeschakeld.";
    }

    /// <summary>
    /// Checks run in the same order as UpdateChromeLock picks the button text, so a click does what
    /// the button says: unlock when locked, clear the old lock when one is left, otherwise lock.
    /// </summary>
    private void ToggleChromeExtensionLock()
    {
        if (ChromeExtensionLock.IsLocked()) UnlockChromeExtension();
        else if (ChromeExtensionLock.HasRetiredLock()) RemoveRetiredChromeLock();
        else LockChromeExtension();
        // Refreshes the label and button after the attempt, whether it worked or not.
        UpdateChromeLock();
    }

    private void RemoveRetiredChromeLock()
    {
        // Lock, Unlock and RemoveRetiredLock return an error message on failure or null on
        // success; the message is shown under a fixed heading.
        string? error = ChromeExtensionLock.RemoveRetiredLock();
        if (error is not null)
        {
            ShowError("De oude vergrendeling kon niet worden opgeruimd.\r\n\r\n" + error);
            return;
        }

        _ = MessageBox.Show(this,
            "De vergrendeling is opgeruimd. Chrome verwijdert de Pinterest Feed Blocker meestal vanzelf; staat hij er na een " +
            "herstart van Chrome nog, verwijder hem dan via chrome://extensions.",
            "Chrome-vergrendeling opgeruimd", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void UnlockChromeExtension()
    {
        // Unlocking is refused outright while a session is blocking uninstallation, before any
        // password is asked for.
        if (UninstallGuard.BlocksUninstall())
        {
            ShowError("De Chrome-extensie kan niet worden ontgrendeld zolang er een sessie actief is " +
                      "met \"Block uninstallation of applications\" aan.");
            return;
        }
        // A cancelled or failed password prompt stops here without changing the lock or showing an
        // error.
        if (!PasswordPromptForm.Confirm(this, "om de Chrome-extensie te ontgrendelen")) return;

        string? error = ChromeExtensionLock.Unlock();
        if (error is not null)
        {
            ShowError("De vergrendeling van de Chrome-extensie kon niet worden opgeheven.\r\n\r\n" + error);
            return;
        }

        _ = MessageBox.Show(this,
            "De vergrendeling van de Chrome-extensie is opgeheven.\r\n\r\nJe kunt de extensie nu via Chrome verwijderen: open chrome://extensions en klik bij ObbeVan op Verwijderen. Staat de knop nog grijs, herstart Chrome dan eerst.\r\n\r\nObbeVan vergrendelt de extensie niet opnieuw tot je op Lock Extension klikt.",
            "Vergrendeling opgeheven", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void LockChromeExtension()
    {
        string? error = ChromeExtensionLock.Lock();
        if (error is not null)
        {
            ShowError("De Chrome-extensie kon niet worden vergrendeld.\r\n\r\n" + error);
            return;
        }

        _ = MessageBox.Show(this,
            "De Chrome-extensie is vergrendeld. Chrome installeert haar zo nodig vanzelf en laat haar niet meer verwijderen of uitschakelen; herstart Chrome als dat nog niet zichtbaar is.",
            "Extensie vergrendeld", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // --- Add to lists ---

    private void AddUrl()
    {
        // The current entries are passed in so the dialog can check the new address against them;
        // a null result means nothing was added.
        var existing = _urlList.Items.Cast<string>().ToList();
        var added = AddUrlForm.Ask(this, existing);
        if (added is not null)
            _urlList.SelectedIndex = _urlList.Items.Add(added);
    }

    /// <summary>
    /// Apps are picked with a file picker that opens on the installed programs and are added by
    /// their full path; the list shows the file name. Paths already in the list are skipped.
    /// </summary>
    private void AddApps()
    {
        // The filter shows both .exe and .lnk files, but only .exe picks are kept below.
        using var picker = new OpenFileDialog
        {
            Title = "Kies een of meer programma's",
            Filter = "Programma's (*.exe)|*.exe;*.lnk|Alle bestanden (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Multiselect = true
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;

        // For example, picking two .lnk shortcuts and no .exe leaves nothing and shows the error
        // below.
        var chosen = picker.FileNames
            .Where(path => string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (chosen.Count == 0)
        {
            ShowError("Kies een programma: een bestand dat eindigt op .exe.");
            return;
        }

        // HashSet.Add returns false for names already present, so used as a filter it drops paths
        // already listed as well as repeats within the same pick.
        var known = _appList.Items.Cast<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        _appList.Items.AddRange(chosen.Where(known.Add).ToArray());
        UpdateSelectAllBoxes();
    }

    /// <summary>
    /// Reads a simple CSV or TXT file of websites and apps into the two lists: addresses are
    /// normalized, program paths are kept as entered, duplicates are skipped, and nothing is
    /// saved until Start or the save icon.
    /// </summary>
    private void ImportFromFile()
    {
        using var picker = new OpenFileDialog
        {
            Title = "Importeer een lijst met websites en programma's",
            Filter = "Lijsten (*.csv;*.txt)|*.csv;*.txt|Alle bestanden (*.*)|*.*"
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;

        string text;
        // Only read errors are caught here; the file is read as a whole with File.ReadAllText's
        // default encoding handling.
        try { text = File.ReadAllText(picker.FileName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Het bestand kon niet worden gelezen.\r\n\r\n" + ex.Message);
            return;
        }

        var (hosts, apps, skipped) = ParseImport(text);
        if (hosts.Count == 0 && apps.Count == 0)
        {
            ShowError("Er staan geen webadressen (bijvoorbeeld facebook.com) of programma's (.exe) in dit bestand.");
            return;
        }

        int addedUrls = 0;
        // Each host is checked against the list as it grows, so two addresses that SameSite treats
        // as one are added only once.
        foreach (string host in hosts)
            if (!_urlList.Items.Cast<string>().Any(url => WebFilter.SameSite(url, host)))
            { _urlList.Items.Add(host); addedUrls++; }

        var knownApps = _appList.Items.Cast<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var addedApps = apps.Where(knownApps.Add).ToList();
        _appList.Items.AddRange(addedApps.ToArray());
        UpdateSelectAllBoxes();

        // Counts what was found but already listed: with 5 hosts of which 3 were added and 2 apps
        // of which 1 was added, it reports 2 + 1 = 3.
        int alreadyPresent = hosts.Count - addedUrls + apps.Count - addedApps.Count;
        string summary = $"{addedUrls} website(s) en {addedApps.Count} programma('s) toegevoegd.";
        if (alreadyPresent > 0) summary += $"\r\n{alreadyPresent} stond(en) al in de lijst.";
        if (skipped > 0) summary += $"\r\n{skipped} regel(s) overgeslagen: geen webadres of programma.";
        // Import only changes the on-screen lists; the profile on disk changes when SaveProfile
        // runs.
        summary += "\r\n\r\nKlik op Start of op het opslagicoon om de lijst in het profiel te bewaren.";
        MessageBox.Show(this, summary, "Bestand geïmporteerd", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Splits a file into website hosts and program paths: commas, semicolons, tabs, spaces and
    /// line endings all act as separators; quotes are stripped.
    /// </summary>
    private static (List<string> Hosts, List<string> Apps, int Skipped) ParseImport(string text)
    {
        var hosts = new List<string>();
        var apps = new List<string>();
        int skipped = 0;
        // Spaces are not in this first split, so a program path such as C:\Program Files\x.exe
        // stays in one piece; only tokens that are not .exe paths are split on spaces further
        // down.
        foreach (string token in text.Split(['\r', '\n', ',', ';', '\t'],
                     StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()))
        {
            // Quotes are removed only at the ends of each token, and the token is trimmed again
            // afterwards in case quotes surrounded spaces.
            string item = token.Trim('"', '\'').Trim();
            if (item.Length == 0) continue;

            if (string.Equals(Path.GetExtension(item), ".exe", StringComparison.OrdinalIgnoreCase))
            {
                // A program must be a fully qualified path; a bare name such as x.exe counts as
                // skipped and is not treated as a web address either.
                if (!Path.IsPathFullyQualified(item)) { skipped++; continue; }
                if (!apps.Contains(item, StringComparer.OrdinalIgnoreCase)) apps.Add(item);
                continue;
            }

            // One token may hold several whitespace-separated websites ("youtube.com facebook.com").
            foreach (string part in item.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // A part that NormalizeHost cannot turn into a host returns null and is counted as
                // skipped; repeats that SameSite treats as one site are kept only once.
                string? host = WebFilter.NormalizeHost(part);
                if (host is null) { skipped++; continue; }
                if (!hosts.Any(url => WebFilter.SameSite(url, host))) hosts.Add(host);
            }
        }
        return (hosts, apps, skipped);
    }

    // --- Profiles ---

    private void LoadProfiles()
    {
        // Stored profiles are copied into _profiles; when there are none, one named "profiel 1" is
        // made from the controls' build-time defaults, before any profile has been applied to
        // them.
        var file = ProfileStore.Load();
        _profiles.AddRange(file.Profiles);
        if (_profiles.Count == 0)
            _profiles.Add(ReadSettingsFromUi("profiel 1"));

        // Falls back to the first profile when the stored selection is missing or names a profile
        // that no longer exists.
        var selected = FindProfile(file.Selected) ?? _profiles[0];
        _currentProfile = selected.Name;
        WebFilterList.ShownProfileName = _currentProfile;
        RefreshProfileCombo();
        ApplySettingsToUi(selected);

        // The selected profile goes to the Session only when it has none yet and the user did not
        // stop it explicitly.
        if (!Session.Instance.HasProfile && !ProfileStore.IsStopped)
            Session.Instance.Apply(selected);
    }

    /// <summary>
    /// Lookup is by name, ignoring case, matching how SaveProfile and ResolveTargetProfile compare
    /// names; a null name returns null without searching.
    /// </summary>
    private ProfileSettings? FindProfile(string? name)
    {
        if (name is null) return null;
        return _profiles.Find(profile => string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rebuilds the combo from _profiles with the new-profile entry last and reselects the current
    /// profile; the flag stops OnProfileSelected from reacting to the rebuild.
    /// </summary>
    private void RefreshProfileCombo()
    {
        _loadingProfile = true;
        _profileCombo.Items.Clear();
        _profileCombo.Items.AddRange(_profiles.Select(profile => profile.Name).ToArray());
        _profileCombo.Items.Add(NewProfileItem);
        _profileCombo.SelectedItem = _currentProfile;
        _loadingProfile = false;
    }

    /// <summary>Picking a profile loads its settings; picking the new-profile item focuses the name box.</summary>
    private void OnProfileSelected()
    {
        // Ignores changes made during a rebuild and the case where nothing is selected.
        if (_loadingProfile || _profileCombo.SelectedItem is not string item) return;

        // Picking the new-profile entry leaves _currentProfile and the screen unchanged, so the
        // current settings can be saved under a newly typed name.
        if (item == NewProfileItem)
        {
            _newProfileName.Focus();
            return;
        }

        _currentProfile = item;
        WebFilterList.ShownProfileName = _currentProfile;
        // A half-typed new name is cleared, so the next save goes to the profile just picked
        // rather than to a new one.
        _newProfileName.Text = string.Empty;
        ApplySettingsToUi(FindProfile(item));
    }

    /// <summary>
    /// Saves the screen into its profile and starts the session; if a subscription is needed first,
    /// the user is told so and sent to Account.
    /// </summary>
    private void StartSession()
    {
        // Nothing starts when saving fails or is refused; SaveProfile has already shown the
        // reason.
        var profile = SaveProfile();
        if (profile is null) return;

        Session.Instance.Start();

        // Locked after Start means the session is waiting for a subscription; the message differs
        // for signed-in and signed-out users, and the account dialog opens before the window
        // closes.
        if (Session.Instance.State == SessionState.Locked)
        {
            MessageBox.Show(this,
                $"De instellingen zijn opgeslagen in profiel '{profile.Name}'." +
                (Account.Instance.IsSignedIn
                    ? "\r\n\r\nJe account heeft nog geen actief abonnement. Zodra je op de website een abonnement afsluit, gaat de webfilter vanzelf aan."
                    : "\r\n\r\nMeld je aan met een account met een actief abonnement; daarna gaat de webfilter vanzelf aan."),
                "Abonnement nodig", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ShowAccountDialog();
        }

        // The window closes after every started session, including one that stays locked.
        Close();
    }

    /// <summary>Saves the screen into its profile without starting.</summary>
    private void SaveOnly()
    {
        var profile = SaveProfile();
        if (profile is null) return;

        MessageBox.Show(this,
            $"De instellingen zijn opgeslagen in profiel '{profile.Name}'.\r\n\r\nKlik op Start om dit profiel te activeren.",
            "Profiel opgeslagen", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Reads the screen into the selected (or newly named) profile, stores everything on disk and returns it; null when nothing can be saved.</summary>
    private ProfileSettings? SaveProfile()
    {
        // Steps in order: pick the target name, add any pending rule, read the screen, check the
        // schedule, update the in-memory list and combo, write to disk, then push settings to the
        // services.
        string? target = ResolveTargetProfile();
        if (target is null) return null;

        // A filled-in but un-added rule would otherwise vanish silently.
        if (_segmentBlock.HasInput || _segmentWhen.HasInput)
            if (!AddSegment()) return null;

        var settings = ReadSettingsFromUi(target);

        string? scheduleProblem = ScheduleProblem(settings);
        if (scheduleProblem is not null)
        {
            ShowError(scheduleProblem);
            return null;
        }

        // Replacing by name ignoring case keeps one entry per name; a new name is appended at the
        // end.
        int existing = _profiles.FindIndex(p => string.Equals(p.Name, target, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0) _profiles[existing] = settings;
        else _profiles.Add(settings);

        // _currentProfile, the combo and the in-memory list already hold the new settings before
        // the write; a failed write below returns null without undoing them.
        _currentProfile = target;
        _newProfileName.Text = string.Empty;
        RefreshProfileCombo();

        try
        {
            // The file stores all profiles and which one is selected, so the saved profile becomes
            // the selection at next load.
            ProfileStore.Save(new ProfileFile { Selected = target, Profiles = _profiles });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Het profiel kon niet worden opgeslagen.\r\n\r\n" + ex.Message);
            return null;
        }

        // These effects run only after a successful write: startup registration, pause limits and
        // element-filter choices all come from the saved settings.
        Onboarding.SettingsSaved();
        WindowsStartup.Apply(settings.StartWithWindows);
        Session.Instance.PauseMinutes = settings.TimeoutMinutes;
        Session.Instance.PausesPerDay = settings.TimesPerDay;

        // Missing element choices count as false here; settings read from the screen always have
        // them set.
        ShortFormFilter.Update(new ElementBlockerChoice(
            settings.BlockShortFeed.GetValueOrDefault(),
            settings.BlockInstagramReels.GetValueOrDefault(),
            settings.BlockFacebookReels.GetValueOrDefault(),
            settings.BlockSnapchatSpotlight.GetValueOrDefault(),
            settings.BlockSnapchatStories.GetValueOrDefault(),
            settings.BlockYoutubeFeed.GetValueOrDefault(),
            settings.BlockFacebookFeed.GetValueOrDefault(),
            settings.BlockInstagramFeed.GetValueOrDefault(),
            settings.BlockLinkedInFeed.GetValueOrDefault()));

        return settings;
    }

    /// <summary>
    /// What is wrong with the profile's schedule, or null when it can be used. A one-time block has
    /// to lie ahead of now.
    /// </summary>
    private static string? ScheduleProblem(ProfileSettings settings)
    {
        var schedule = settings.Schedule;
        // A daily-limit schedule needs at least one blocklist address, since only that time
        // counts; recurrence choices are not checked in this mode.
        if (schedule.Mode == "DailyLimit")
        {
            // The daily limit counts the time spent on the blocklist's web addresses.
            return settings.Urls.Count == 0
                ? "Voeg bij Blocklist de webadressen toe waarvan de tijd meetelt voor de daglimiet."
                : null;
        }
        switch (schedule.Recurrence)
        {
            // A one-time block is rejected when its end, start date plus start time plus
            // ScheduleCalendar.BlockLength, is not after now: starting at 14:00 today with a
            // one-hour length, at 15:30 it ends at 15:00 and is refused.
            case "OneTime" when schedule.StartDate.Date + schedule.StartTime + ScheduleCalendar.BlockLength(schedule) <= DateTime.Now:
                return "Het tijdblok ligt in het verleden. Kies een datum en tijd die nog moeten komen.";
            case "Weekly" when schedule.WeekDays.Count == 0:
                return "Kies bij Weekly minstens één dag waarop het tijdblok loopt.";
            // Monthly cases are tried in order, so with no months chosen only the months message
            // appears, even if the day choices are empty too.
            case "Monthly" when schedule.Months.Count == 0:
                return "Kies bij Monthly minstens één maand.";
            case "Monthly" when schedule.MonthlyMode == "Days" && schedule.MonthDays.Count == 0:
                return "Kies bij Monthly minstens één dag van de maand.";
            case "Monthly" when schedule.MonthlyMode == "Weekday" &&
                                (schedule.WeekOrdinals.Count == 0 || schedule.OrdinalWeekDays.Count == 0):
                return "Kies bij Monthly in welke week en op welke dag van de week het tijdblok loopt.";
        }
        return null;
    }

    private string? ResolveTargetProfile()
    {
        // A typed name wins over the combo selection; it must not equal the new-profile entry or
        // an existing profile ignoring case, so typing a known name never overwrites that profile.
        string typed = _newProfileName.Text.Trim();
        if (typed.Length > 0)
        {
            if (string.Equals(typed, NewProfileItem, StringComparison.OrdinalIgnoreCase) ||
                FindProfile(typed) is not null)
            {
                ShowError($"Er bestaat al een profiel met de naam '{typed}'. Kies een andere naam.");
                return null;
            }
            return typed;
        }

        // Without a typed name, the selected profile is used, unless the selection is the
        // new-profile entry.
        if (_profileCombo.SelectedItem is string selected && selected != NewProfileItem) return selected;

        ShowError("Typ een naam voor het nieuwe profiel of kies een bestaand profiel in de lijst.");
        _newProfileName.Focus();
        return null;
    }

    /// <summary>
    /// Takes everything from the controls and nothing from any stored profile, so anything not
    /// shown on screen is not carried over.
    /// </summary>
    private ProfileSettings ReadSettingsFromUi(string name)
    {
        var settings = new ProfileSettings
        {
            Name = name,
            Urls = _urlList.Items.Cast<string>().ToList(),
            Apps = _appList.Items.Cast<string>().ToList(),
            BlockUnsupportedBrowsers = _blockUnsupportedBrowsers.Checked,
            TimeoutMinutes = (int)_timeoutMinutes.Value,
            TimesPerDay = (int)_timesPerDay.Value,
            BlockShortFeed = _youtubeShorts.Checked,
            BlockInstagramReels = _instagramReels.Checked,
            BlockFacebookReels = _facebookReels.Checked,
            BlockSnapchatSpotlight = _snapchatSpotlight.Checked,
            BlockSnapchatStories = _snapchatStories.Checked,
            BlockYoutubeFeed = _youtubeFeed.Checked,
            BlockFacebookFeed = _facebookFeed.Checked,
            BlockInstagramFeed = _instagramFeed.Checked,
            BlockLinkedInFeed = _linkedInFeed.Checked,
            Segments = _segmentList.Rules.ToList()
        };

        // Recurrence falls back to "OneTime" when none of the other three radios is checked, and
        // MonthlyMode to "Days" unless the weekday radio is checked.
        settings.Schedule = new ScheduleSettings
        {
            Mode = _timeBlocksMode.Checked ? "TimeBlocks" : "DailyLimit",
            Recurrence = _dailyRecurrence.Checked ? "Daily"
                        : _weeklyRecurrence.Checked ? "Weekly"
                        : _monthlyRecurrence.Checked ? "Monthly"
                        : "OneTime",
            StartDate = _startDate.Value.Date,
            StartTime = _startTime.Value.TimeOfDay,
            EndTime = _endTime.Value.TimeOfDay,
            SynchronizeTimeZones = _synchronizeTimeZones.Checked,
            ActiveAllDay = _activeAllDay.Checked,
            WeekDays = _weekDayBoxes.Where(box => box.Checked).Select(box => box.Text).ToList(),
            Months = _months.Selection.ToList(),
            MonthlyMode = _monthlyByWeekday.Checked ? "Weekday" : "Days",
            MonthDays = _monthDays.Selection.ToList(),
            WeekOrdinals = _weekOrdinals.Selection.ToList(),
            OrdinalWeekDays = _ordinalWeekDays.Selection.ToList(),
            MaxMinutesPerDay = (int)_maxMinutesPerDay.Value
        };

        settings.BlockTaskManager = _blockTaskManager.Checked;
        settings.StartWithWindows = _startWithWindows.Checked;
        settings.BlockDateTimeSettings = _blockDateTimeSettings.Checked;
        settings.BlockUninstallDuringSession = _blockUninstall.Checked;

        return settings;
    }

    /// <summary>
    /// Copies a profile into every control; the setters fire the same change handlers as user
    /// clicks, which keep select-all boxes, panels and enabled states in step.
    /// </summary>
    private void ApplySettingsToUi(ProfileSettings? settings)
    {
        _urlList.Items.Clear();
        _urlList.Items.AddRange(settings.Urls.ToArray());
        _appList.Items.Clear();
        // A profile's Apps may be null, as where the list is edited.
        _appList.Items.AddRange((settings.Apps ?? []).ToArray());
        UpdateSelectAllBoxes();

        _blockUnsupportedBrowsers.Checked = settings.BlockUnsupportedBrowsers;
        // Stored values are clamped into each spinner's range first, since a NumericUpDown throws
        // when given a value outside its Minimum and Maximum.
        _timeoutMinutes.Value = Session.ClampPauseMinutes(settings.TimeoutMinutes);
        _timesPerDay.Value = Math.Clamp(settings.TimesPerDay, (int)_timesPerDay.Minimum, (int)_timesPerDay.Maximum);

        // A profile without a per-element choice falls back to the filter's current setting.
        _youtubeShorts.Checked = settings.BlockShortFeed ?? ShortFormFilter.YoutubeShorts;
        _instagramReels.Checked = settings.BlockInstagramReels ?? ShortFormFilter.InstagramReels;
        _facebookReels.Checked = settings.BlockFacebookReels ?? ShortFormFilter.FacebookReels;
        _snapchatSpotlight.Checked = settings.BlockSnapchatSpotlight ?? ShortFormFilter.SnapchatSpotlight;
        _snapchatStories.Checked = settings.BlockSnapchatStories ?? ShortFormFilter.SnapchatStories;
        _youtubeFeed.Checked = settings.BlockYoutubeFeed ?? ShortFormFilter.YoutubeFeed;
        _facebookFeed.Checked = settings.BlockFacebookFeed ?? ShortFormFilter.FacebookFeed;
        _instagramFeed.Checked = settings.BlockInstagramFeed ?? ShortFormFilter.InstagramFeed;
        _linkedInFeed.Checked = settings.BlockLinkedInFeed ?? ShortFormFilter.LinkedInFeed;

        _segmentList.SetRules(settings.Segments);

        var schedule = settings.Schedule;
        // Both radios are set explicitly: any Mode other than "DailyLimit" counts as time blocks.
        _timeBlocksMode.Checked = schedule.Mode != "DailyLimit";
        _dailyLimitMode.Checked = schedule.Mode == "DailyLimit";
        _oneTimeRecurrence.Checked = schedule.Recurrence == "OneTime";
        _dailyRecurrence.Checked = schedule.Recurrence == "Daily";
        _weeklyRecurrence.Checked = schedule.Recurrence == "Weekly";
        _monthlyRecurrence.Checked = schedule.Recurrence == "Monthly";
        // Called directly as well, so the right options panel shows even when the checked
        // recurrence radio did not change.
        UpdateRecurrenceOptions();
        // A default, never-set start date shows as today; stored times are placed on today's date
        // because the pickers hold full DateTime values.
        _startDate.Value = schedule.StartDate == default ? DateTime.Today : schedule.StartDate;
        _startTime.Value = DateTime.Today + schedule.StartTime;
        _endTime.Value = DateTime.Today + schedule.EndTime;
        _synchronizeTimeZones.Checked = schedule.SynchronizeTimeZones;
        // Setting this after the recurrence radios lets UpdateStartRow see the final Daily and
        // Active All Day states together.
        _activeAllDay.Checked = schedule.ActiveAllDay;

        // Days are matched by box text ignoring case, so a stored name in another case still ticks
        // its box.
        var weekDays = schedule.WeekDays.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var box in _weekDayBoxes) box.Checked = weekDays.Contains(box.Text);
        _months.Selection = schedule.Months;
        // Any MonthlyMode other than "Weekday" is shown as by-day.
        _monthlyByDay.Checked = schedule.MonthlyMode != "Weekday";
        _monthlyByWeekday.Checked = schedule.MonthlyMode == "Weekday";
        _monthDays.Selection = schedule.MonthDays;
        _weekOrdinals.Selection = schedule.WeekOrdinals;
        _ordinalWeekDays.Selection = schedule.OrdinalWeekDays;
        _maxMinutesPerDay.Value = Math.Clamp(schedule.MaxMinutesPerDay, (int)_maxMinutesPerDay.Minimum, (int)_maxMinutesPerDay.Maximum);

        _blockTaskManager.Checked = settings.BlockTaskManager;
        _startWithWindows.Checked = settings.StartWithWindows;
        _blockDateTimeSettings.Checked = settings.BlockDateTimeSettings;
        _blockUninstall.Checked = settings.BlockUninstallDuringSession;
    }

    // --- UI helpers ---

    private void ShowError(string message) =>
        MessageBox.Show(this, message, "ObbeVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Turning off the visual-style background lets each page use the plain Control colour set
    /// here.
    /// </summary>
    private static TabPage NewPage(string text) => new(text)
    {
        UseVisualStyleBackColor = false,
        BackColor = SystemColors.Control
    };

    /// <summary>
    /// Labels size themselves to their text, so only the top-left corner is given.
    /// </summary>
    private static Label Lbl(string text, int x, int y) => new() { Text = text, AutoSize = true, Location = new Point(x, y) };

    /// <summary>
    /// UseMnemonic is off so an ampersand in a caption shows as itself instead of underlining the
    /// next letter.
    /// </summary>
    private static CheckBox Chk(string text, int x, int y, bool isChecked) =>
        new() { Text = text, AutoSize = true, Location = new Point(x, y), Checked = isChecked, UseMnemonic = false };

    /// <summary>For option grids: the box sits after the text.</summary>
    private static CheckBox TrailingChk(string text, int x, int y) =>
        new()
        {
            Text = text,
            Bounds = new Rectangle(x, y, 220, 24),
            CheckAlign = ContentAlignment.MiddleRight,
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false
        };

    /// <summary>
    /// Radios placed in the same container through this helper are mutually exclusive, which is how
    /// the recurrence, monthly and mode radios behave.
    /// </summary>
    private static RadioButton Rad(string text, int x, int y, bool isChecked) =>
        new() { Text = text, AutoSize = true, Location = new Point(x, y), Checked = isChecked };

    /// <summary>
    /// A spinner with hours, minutes and seconds replaces the calendar drop-down; only the time of
    /// day is read from it.
    /// </summary>
    private static DateTimePicker TimePicker(int x, int y) => new()
    {
        Bounds = new Rectangle(x, y, 88, 27),
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "HH:mm:ss",
        ShowUpDown = true
    };

    /// <summary>Places a control at the given spot with the given width.</summary>
    private static T Place<T>(T control, int x, int y, int width) where T : Control
    {
        // Returns the same control it was given, so placement can be done inside the field
        // assignment.
        control.Location = new Point(x, y);
        control.Width = width;
        return control;
    }
}
