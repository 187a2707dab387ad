namespace ObbeVan.Services;

internal static class Onboarding
{
    public static void SettingsSaved() => throw new NotImplementedException("Profiles, schedules and the session run for real");
}
