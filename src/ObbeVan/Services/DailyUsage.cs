using System.IO;
using System.Text.Json;

namespace ObbeVan.Services;

/// <summary>
/// How long today a listed website was open or a listed program ran, for a profile with a daily limit. Kept per day
/// beside the profile file, like DailyPauses, so a restart keeps it; it starts at zero after midnight.
/// </summary>
internal sealed class DailyUsage
{
    private static readonly string FilePath = Path.Combine(
        Path.GetDirectoryName(ProfileStore.FilePath)!, "usage.json");

    /// <summary>
    /// Track is called every second. A longer gap (a computer asleep, a busy UI thread) counts as no more than this,
    /// so time nobody could use is not charged.
    /// </summary>
    private static readonly TimeSpan MaxStep = TimeSpan.FromSeconds(2);

    public static DailyUsage Instance { get; } = new();

    private DateTime _day;
    private TimeSpan _used;

    /// <summary>The previous Track call; null while nothing is tracked.</summary>
    private DateTime? _tracked;

    private DailyUsage()
    {
        Load();
    }

    public TimeSpan Used
    {
        get
        {
            RollOver();
            return _used;
        }
    }

    /// <summary>
    /// Adds the time since the previous call when a listed website is open or a listed program runs now.
    /// </summary>
    public void Track(IReadOnlyList<string> urls, IReadOnlyList<string> apps)
    {
        DateTime now = DateTime.Now;
        RollOver();
        DateTime? previous = _tracked;
        _tracked = now;
        if (previous is null || !InUse(urls, apps)) return;

        // Time before midnight belonged to yesterday.
        TimeSpan step = now - (previous.Value < _day ? _day : previous.Value);
        if (step <= TimeSpan.Zero) return;
        _used += step < MaxStep ? step : MaxStep;
        Save();
    }

    /// <summary>The time until the next Track call is not counted.</summary>
    public void StopTracking() => _tracked = null;

    private static bool InUse(IReadOnlyList<string> urls, IReadOnlyList<string> apps)
    {
        // Sites are asked by bare host, as the Rules ask the browser monitor.
        if (urls.Any(url => BrowserMonitor.Instance.IsOpen(
                WebFilter.NormalizeHost(url) is { } host ? WebFilter.StripWww(host) : url)))
        {
            return true;
        }
        // Without listed programs the process table is not read at all.
        if (apps.Count == 0) return false;
        HashSet<string> names = new(apps.Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
        return ProcessTable.RunningProcesses().Any(process => names.Contains(process.Name));
    }

    private void RollOver()
    {
        // DateTime.Today is local time, so the count starts again at local midnight.
        if (DateTime.Today == _day) return;
        _day = DateTime.Today;
        _used = TimeSpan.Zero;
        Save();
    }

    private void Load()
    {
        // Set before reading, so a missing or unreadable file starts today at zero.
        _day = DateTime.Today;
        try
        {
            if (!File.Exists(FilePath)) return;
            var data = JsonSerializer.Deserialize<UsageFile>(File.ReadAllText(FilePath));
            // Only a file from today counts.
            if (data is not null && data.Date.Date == _day && data.Used > TimeSpan.Zero) _used = data.Used;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Info("Gebruikstijd van vandaag onleesbaar, er wordt bij nul begonnen: " + ex.Message);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new UsageFile { Date = _day, Used = _used }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("Kon de gebruikstijd van vandaag niet opslaan: " + ex.Message);
        }
    }

    private sealed class UsageFile
    {
        public DateTime Date { get; set; }
        public TimeSpan Used { get; set; }
    }
}
