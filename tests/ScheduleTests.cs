/*
 * Checks ScheduleCalendar.IsActive against schedules read from their stored JSON form at fixed
 * local times, covering all-day, overnight, weekly, monthly-by-day and monthly-by-weekday
 * schedules. The second test builds a one-time block relative to now and asks both the form's
 * private ScheduleProblem check and IsActive, which must agree on whether the block still counts.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using ObbeVan.Models;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

public sealed class ScheduleTests
{
    // Each schedule as profiles.json stores it (single quotes for double). 13 May 2024 is a Monday.
    private const string Overnight = "{'Recurrence':'Daily','ActiveAllDay':false,'StartTime':'22:00:00','EndTime':'06:00:00'}";
    private const string MondayNight = "{'Recurrence':'Weekly','WeekDays':['Monday'],'StartTime':'22:00:00','EndTime':'02:00:00'}";
    private const string LastOfFebruary = "{'Recurrence':'Monthly','Months':['February'],'MonthDays':['Last'],'StartTime':'09:00:00','EndTime':'17:00:00'}";
    private const string SecondTuesdayLastFridayOfMay = "{'Recurrence':'Monthly','Months':['May'],'MonthlyMode':'Weekday','WeekOrdinals':['Second','Last'],'OrdinalWeekDays':['Tuesday','Friday'],'StartTime':'09:00:00','EndTime':'17:00:00'}";

    /// <summary>
    /// Overnight on Monday 13 May is active at 23:00 and at 05:59 Tuesday but not at 06:00, because
    /// the end is excluded. MondayNight reaches Tuesday 01:00, while Monday 01:00 would be Sunday's
    /// night. 2024 is a leap year, so February ends on the 29th. In May the 14th is the second
    /// Tuesday and the 31st the last Friday. A DailyLimit schedule is active at 03:00 outside its
    /// times.
    /// </summary>
    [Theory]
    [InlineData("{'Recurrence':'Daily','ActiveAllDay':true,'StartTime':'09:00:00','EndTime':'10:00:00'}", "2024-05-13 03:00", true)]
    [InlineData(Overnight, "2024-05-13 23:00", true)]
    [InlineData(Overnight, "2024-05-14 05:59", true)]
    [InlineData(Overnight, "2024-05-14 06:00", false)]
    [InlineData(Overnight, "2024-05-13 21:59", false)]
    [InlineData(MondayNight, "2024-05-14 01:00", true)]
    [InlineData(MondayNight, "2024-05-13 01:00", false)]
    [InlineData(LastOfFebruary, "2024-02-29 10:00", true)]
    [InlineData(LastOfFebruary, "2024-02-28 10:00", false)]
    [InlineData(LastOfFebruary, "2024-03-31 10:00", false)]
    [InlineData(SecondTuesdayLastFridayOfMay, "2024-05-14 10:00", true)]
    [InlineData(SecondTuesdayLastFridayOfMay, "2024-05-31 10:00", true)]
    [InlineData(SecondTuesdayLastFridayOfMay, "2024-05-24 10:00", false)]
    [InlineData(SecondTuesdayLastFridayOfMay, "2024-05-21 10:00", false)]
    [InlineData("{'Mode':'DailyLimit','Recurrence':'Weekly','StartTime':'09:00:00','EndTime':'10:00:00'}", "2024-05-13 03:00", true)]
    public void FollowsEachRecurrence(string stored, string when, bool active)
    {
        var schedule = JsonSerializer.Deserialize<ScheduleSettings>(stored.Replace('\'', '"'))!;
        Assert.Equal(active, ScheduleCalendar.IsActive(schedule, DateTime.Parse(when, CultureInfo.InvariantCulture)));
    }

    // The save refuses a one-time block that has ended, here one that may run across midnight.
    [Theory]
    [InlineData(-3, -1, false)]
    [InlineData(-1, 1, true)]
    public void OneTimeBlockCountsUntilItEnds(int fromHours, int toHours, bool running)
    {
        // With -3 and -1 hours the block ended an hour ago, and with -1 and +1 it is running.
        // Before 01:00 the start date is yesterday and the end time falls after midnight.
        var now = DateTime.Now;
        var start = now.AddHours(fromHours);
        var schedule = new ScheduleSettings
        {
            Recurrence = "OneTime", StartDate = start.Date, StartTime = start.TimeOfDay, EndTime = now.AddHours(toHours).TimeOfDay,
        };
        // ScheduleProblem is private and static, so it is reached by reflection; a null result
        // means the save accepts the schedule.
        var problem = typeof(SystemConfigurationForm).GetMethod("ScheduleProblem", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new ProfileSettings { Schedule = schedule }]);
        Assert.Equal(running, problem is null);
        Assert.Equal(running, ScheduleCalendar.IsActive(schedule, now));
    }
}
