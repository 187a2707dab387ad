/*
 * Checks that ProfileStore keeps data across a save and load. A full profile written by Save must
 * come back from Load unchanged, and a file that is not valid JSON must load as an empty profile
 * list. The stopped flag set by RememberStopped must read back and decide whether UninstallGuard
 * blocks uninstalling. Both tests write the same profile file, so each one first saves its own
 * content.
 */
using System.Text.Json;
using ObbeVan.Models;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

public sealed class ProfileStoreTests
{
    [Fact]
    public void KeepsEveryProfileSettingAndReadsABrokenFileAsEmpty()
    {
        var saved = new ProfileFile
        {
            Selected = "Werk",
            Profiles =
            [
                new ProfileSettings
                {
                    Name = "Werk", Urls = ["facebook.com"], Apps = [@"C:\Games\game.exe"], BlockShortFeed = true,
                    Segments = [new SegmentRule { Block = "youtube.com", BlockType = SegmentRule.Url, When = "word.exe" }],
                    Schedule = new ScheduleSettings { Recurrence = "Monthly", MonthDays = ["Last"], StartTime = TimeSpan.FromHours(22) },
                },
            ],
        };
        ProfileStore.Save(saved);
        // Comparing the two serialized forms checks every nested setting at once, including the
        // lists, the segment rule and the schedule, without needing equality on each model type.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(ProfileStore.Load()));

        File.WriteAllText(ProfileStore.FilePath, "{ not json");
        Assert.Empty(ProfileStore.Load().Profiles);
    }

    // A stopped session stays stopped: the uninstall block of an all-day profile lets go and comes back with a start.
    [Fact]
    public void RemembersTheStop()
    {
        ProfileStore.Save(new ProfileFile { Selected = "Werk", Profiles = [new ProfileSettings { Name = "Werk" }] });
        ProfileStore.RememberStopped(stopped: true);
        Assert.True(ProfileStore.IsStopped);
        Assert.False(UninstallGuard.BlocksUninstall());

        ProfileStore.RememberStopped(stopped: false);
        Assert.False(ProfileStore.IsStopped);
        Assert.True(UninstallGuard.BlocksUninstall());
    }
}
