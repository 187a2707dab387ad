namespace ObbeVan.Services;

internal sealed class DailyUsage
{
    public static DailyUsage Instance { get; } = new();

    public TimeSpan Used => TimeSpan.Zero;

    public void Track(IReadOnlyList<string> urls, IReadOnlyList<string> apps) => throw new NotImplementedException("Profiles, schedules and the session run for real");

    public void StopTracking()
    {
    }
}
