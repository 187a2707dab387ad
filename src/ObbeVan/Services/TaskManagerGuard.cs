namespace ObbeVan.Services;

/// <summary>Switches Task Manager off for this user while a session asks for it.</summary>
internal sealed class TaskManagerGuard
{
    private static readonly UserPolicies Policies = new("Taakbeheer", @"Software\ObbeVan\TaskManagerBlock",
        (@"Software\Microsoft\Windows\CurrentVersion\Policies\System", "DisableTaskMgr", 1));

    public static TaskManagerGuard Instance { get; } = new();

    public void Apply(bool on) => Policies.Apply(on);

    // Clears values left behind by a previous run.
    public static void RemoveLeftover() => Policies.Remove();
}
