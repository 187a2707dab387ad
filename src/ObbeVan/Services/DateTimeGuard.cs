namespace ObbeVan.Services;

/// <summary>
/// Switches the Date &amp; Time setting off for this user while a session asks for it: its Control
/// Panel item and its page in Settings, so the clock can not be turned to leave a time block.
/// </summary>
internal sealed class DateTimeGuard
{
    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";

    private static readonly UserPolicies Policies = new("De instelling Datum en tijd", @"Software\ObbeVan\DateTimeBlock",
        (Explorer, "DisallowCpl", 1),
        (Explorer + @"\DisallowCpl", "ObbeVan", "Microsoft.DateAndTime"),
        (Explorer, "SettingsPageVisibility", "hide:dateandtime"));

    public static DateTimeGuard Instance { get; } = new();

    public void Apply(bool on) => Policies.Apply(on);

    // Clears values left behind by a previous run.
    public static void RemoveLeftover() => Policies.Remove();
}
