namespace ObbeVan.Services;

/// <summary>
/// The first steps of a new user. Its one caller tells it that the System Configuration screen was saved; nothing in
/// the app keeps or shows more of it, so that is all it notes.
/// </summary>
internal static class Onboarding
{
    public static void SettingsSaved() => Log.Info("Instellingen opgeslagen.");
}
