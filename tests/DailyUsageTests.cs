using System.Text.Json;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

public sealed class DailyUsageTests
{
    // What was used today survives a restart; what was used yesterday is gone after midnight.
    [Theory]
    [InlineData(0, 30)]
    [InlineData(-1, 0)]
    public void StartsAtZeroOnANewDay(int day, int minutesLeft)
    {
        var file = Path.Combine(Path.GetDirectoryName(ProfileStore.FilePath)!, "usage.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(new { Date = DateTime.Today.AddDays(day), Used = TimeSpan.FromMinutes(30) }));

        var restarted = (DailyUsage)Activator.CreateInstance(typeof(DailyUsage), nonPublic: true)!;
        Assert.Equal(TimeSpan.FromMinutes(minutesLeft), restarted.Used);
    }
}
