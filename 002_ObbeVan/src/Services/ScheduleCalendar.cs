using ObbeVan.Models;

namespace ObbeVan.Services;

internal static class ScheduleCalendar
{
    public static bool IsActive(ScheduleSettings schedule, DateTime when) => throw new NotImplementedException("Profiles, schedules and the session run for real");

    public static TimeSpan BlockLength(ScheduleSettings schedule) => throw new NotImplementedException("Profiles, schedules and the session run for real");
}
