using System.Globalization;
using ObbeVan.Models;

namespace ObbeVan.Services;

/// <summary>
/// When a profile's schedule is in effect, read from what the Schedules tab stores. Times are the computer's local
/// time. SynchronizeTimeZones is stored with the schedule but nothing in the code gives it a meaning (no time zone
/// is kept with the times), so it changes nothing here.
/// </summary>
internal static class ScheduleCalendar
{
    public static bool IsActive(ScheduleSettings schedule, DateTime when)
    {
        // The daily limit is in effect all day; the minutes used decide when it blocks.
        if (schedule.Mode == "DailyLimit") return true;
        if (schedule.Recurrence == "Daily" && schedule.ActiveAllDay) return true;

        TimeSpan length = BlockLength(schedule);
        if (schedule.Recurrence == "OneTime")
        {
            DateTime start = schedule.StartDate.Date + schedule.StartTime;
            return when >= start && when < start + length;
        }

        // A block that runs past midnight belongs to the day it starts on, so yesterday's block
        // may still be running early today.
        foreach (DateTime day in new[] { when.Date, when.Date.AddDays(-1) })
        {
            DateTime start = day + schedule.StartTime;
            if (when >= start && when < start + length && RunsOn(schedule, day)) return true;
        }
        return false;
    }

    /// <summary>
    /// From StartTime to EndTime; an end at or before the start runs past midnight into the next day.
    /// </summary>
    public static TimeSpan BlockLength(ScheduleSettings schedule)
    {
        if (schedule.Mode == "DailyLimit" || (schedule.Recurrence == "Daily" && schedule.ActiveAllDay))
            return TimeSpan.FromDays(1);
        TimeSpan length = schedule.EndTime - schedule.StartTime;
        return length > TimeSpan.Zero ? length : length + TimeSpan.FromDays(1);
    }

    private static readonly DateTimeFormatInfo Names = CultureInfo.InvariantCulture.DateTimeFormat;

    private static readonly string[] Ordinals = ["First", "Second", "Third", "Fourth"];

    // The tab stores English day and month names, whatever the computer's language.
    private static bool RunsOn(ScheduleSettings schedule, DateTime day) => schedule.Recurrence switch
    {
        "Daily" => true,
        "Weekly" => Has(schedule.WeekDays, Names.GetDayName(day.DayOfWeek)),
        "Monthly" => Has(schedule.Months, Names.GetMonthName(day.Month)) && RunsOnDayOfMonth(schedule, day),
        _ => false,
    };

    private static bool RunsOnDayOfMonth(ScheduleSettings schedule, DateTime day)
    {
        int daysInMonth = DateTime.DaysInMonth(day.Year, day.Month);
        // Any monthly mode other than "Weekday" selects by day, as on the tab.
        if (schedule.MonthlyMode != "Weekday")
        {
            return Has(schedule.MonthDays, day.Day.ToString(CultureInfo.InvariantCulture))
                || (day.Day == daysInMonth && Has(schedule.MonthDays, "Last"));
        }
        // Days 1-7 hold the First of each weekday, 8-14 the Second, and so on; the month's last seven days hold
        // the Last.
        int week = (day.Day - 1) / 7;
        return Has(schedule.OrdinalWeekDays, Names.GetDayName(day.DayOfWeek))
            && ((week < Ordinals.Length && Has(schedule.WeekOrdinals, Ordinals[week]))
                || (day.Day + 7 > daysInMonth && Has(schedule.WeekOrdinals, "Last")));
    }

    private static bool Has(List<string> values, string value) =>
        values.Contains(value, StringComparer.OrdinalIgnoreCase);
}
