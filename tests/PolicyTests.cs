/*
 * Checks that the guards set and clear per-user policy values under the current user's System and
 * Explorer policy keys. Value reads the registry directly and returns null when either the key or
 * the value is missing. The first test checks that turning a guard off leaves alone a value the
 * guard did not write. The second checks that RemoveLeftover clears what an earlier Apply(true)
 * left behind.
 */
using Microsoft.Win32;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

// The per-user policies of the Settings tab's guards, in Mono's registry.
public sealed class PolicyTests
{
    private const string System = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";

    private static object? Value(string key, string name)
    {
        using var opened = Registry.CurrentUser.OpenSubKey(key);
        return opened?.GetValue(name);
    }

    [Fact]
    public void TaskManagerIsSwitchedOffAndBackLeavingAValueItDidNotWrite()
    {
        TaskManagerGuard.Instance.Apply(true);
        Assert.Equal(1, Value(System, "DisableTaskMgr"));
        TaskManagerGuard.Instance.Apply(false);
        Assert.Null(Value(System, "DisableTaskMgr"));

        // Sets the value by hand, so it exists before the guard runs. After Apply(true) and
        // Apply(false) it must still read 1.
        using (var key = Registry.CurrentUser.CreateSubKey(System)) key.SetValue("DisableTaskMgr", 1);
        try
        {
            TaskManagerGuard.Instance.Apply(true);
            TaskManagerGuard.Instance.Apply(false);
            Assert.Equal(1, Value(System, "DisableTaskMgr"));
        }
        finally
        {
            // Removes the hand-set value so later tests start without it.
            using var key = Registry.CurrentUser.CreateSubKey(System);
            key.DeleteValue("DisableTaskMgr");
        }
    }

    [Fact]
    public void StartUpRemovesWhatARunLeftBehind()
    {
        DateTimeGuard.Instance.Apply(true);
        Assert.Equal("hide:dateandtime", Value(Explorer, "SettingsPageVisibility"));
        try
        {
            // Runs while the guard is still applied, as a fresh start would find the state after a
            // run that never turned it off.
            DateTimeGuard.RemoveLeftover();
            Assert.Null(Value(Explorer, "SettingsPageVisibility"));
            Assert.Null(Value(Explorer, "DisallowCpl"));
            Assert.Null(Value(Explorer + @"\DisallowCpl", "ObbeVan"));
        }
        finally
        {
            // Turns the guard off even when an assertion fails.
            DateTimeGuard.Instance.Apply(false);
        }
    }
}
