/*
 * Holds the data shapes for profiles. ProfileFile lists every ProfileSettings and names the
 * selected one. Each profile carries its block options, a ScheduleSettings and a list of
 * SegmentRule pairs. SubscriptionRow maps one row of the Supabase "subscriptions" table.
 */
using System.Text.Json.Serialization;

namespace ObbeVan.Models;

internal sealed class ProfileSettings
{
    /// <summary>
    /// These flags are nullable, so null (never set) stays separate from an explicit false.
    /// </summary>
    public bool? BlockShortFeed { get; set; }
    public bool? BlockInstagramReels { get; set; }
    public bool? BlockFacebookReels { get; set; }
    public bool? BlockSnapchatSpotlight { get; set; }
    public bool? BlockSnapchatStories { get; set; }
    public bool? BlockYoutubeFeed { get; set; }
    public bool? BlockFacebookFeed { get; set; }
    public bool? BlockInstagramFeed { get; set; }
    public bool? BlockLinkedInFeed { get; set; }

    /// <summary>
    /// WindowsStartup finds the selected profile by comparing this name with ProfileFile.Selected,
    /// ignoring case.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public List<string> Urls { get; set; } = [];
    public List<string> Apps { get; set; } = [];
    public bool BlockUnsupportedBrowsers { get; set; } = true;
    public int TimeoutMinutes { get; set; } = 1;
    public int TimesPerDay { get; set; } = 1;
    public List<SegmentRule> Segments { get; set; } = [];
    public ScheduleSettings Schedule { get; set; } = new();
    public bool BlockTaskManager { get; set; } = true;
    public bool BlockDateTimeSettings { get; set; } = true;
    public bool BlockUninstallDuringSession { get; set; } = true;

    /// <summary>
    /// Read for the selected profile only and passed to WindowsStartup.Apply.
    /// </summary>
    public bool StartWithWindows { get; set; }
}

/// <summary>
/// Modes and recurrence are plain strings with the defaults "TimeBlocks", "Daily" and "Days". They
/// are not enums.
/// </summary>
internal sealed class ScheduleSettings
{
    public string Mode { get; set; } = "TimeBlocks";
    public string Recurrence { get; set; } = "Daily";
    /// <summary>
    /// DateTime.Today is evaluated when each instance is constructed, so a new schedule starts on
    /// the day it is created.
    /// </summary>
    public DateTime StartDate { get; set; } = DateTime.Today;
    public bool ActiveAllDay { get; set; } = true;
    /// <summary>
    /// Without a value, StartTime and EndTime are both TimeSpan.Zero. ActiveAllDay defaults to
    /// true.
    /// </summary>
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public bool SynchronizeTimeZones { get; set; }
    public List<string> WeekDays { get; set; } = [];
    public List<string> Months { get; set; } = [];
    public string MonthlyMode { get; set; } = "Days";
    public List<string> MonthDays { get; set; } = [];
    public List<string> WeekOrdinals { get; set; } = [];
    public List<string> OrdinalWeekDays { get; set; } = [];
    public int MaxMinutesPerDay { get; set; } = 60;
}

/// <summary>
/// Pairs a Block target with a When target. Each target has a type set to the App or Url constant,
/// and App is the default for both.
/// </summary>
internal sealed class SegmentRule
{
    public const string App = "App";
    public const string Url = "Url";

    public string Block { get; set; } = string.Empty;
    public string BlockType { get; set; } = App;
    public string? BlockProduct { get; set; }
    public string When { get; set; } = string.Empty;
    public string WhenType { get; set; } = App;
    public string? WhenProduct { get; set; }
}

internal sealed class ProfileFile
{
    /// <summary>
    /// If this is null or matches no profile's Name, ApplyStoredProfile leaves the start-up entry
    /// unchanged.
    /// </summary>
    public string? Selected { get; set; }
    public List<ProfileSettings> Profiles { get; set; } = [];
}

[Supabase.Postgrest.Attributes.Table("subscriptions")]
internal sealed class SubscriptionRow : Supabase.Postgrest.Models.BaseModel
{
    /// <summary>
    /// Lists the four column names that the attributes below map, as one comma-separated string.
    /// </summary>
    public const string Columns = "user_id, status, current_period_end, cancel_at_period_end";

    /// <summary>
    /// With shouldInsert false, user_id is not sent when a row is inserted.
    /// </summary>
    [Supabase.Postgrest.Attributes.PrimaryKey("user_id", shouldInsert: false)]
    public string UserId { get; set; } = string.Empty;

    [Supabase.Postgrest.Attributes.Column("status")]
    public string Status { get; set; } = string.Empty;

    [Supabase.Postgrest.Attributes.Column("current_period_end")]
    public DateTime? CurrentPeriodEnd { get; set; }

    [Supabase.Postgrest.Attributes.Column("cancel_at_period_end")]
    public bool CancelAtPeriodEnd { get; set; }
}
