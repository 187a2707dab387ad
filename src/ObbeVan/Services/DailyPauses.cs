/*
 * Counts today's pauses in one shared instance that holds a day and a count, loaded once from
 * pauses.json beside the profile file. Every read of Count and every Add first calls RollOver,
 * which resets the count to zero and saves when the calendar day has changed. Add then increments
 * and saves.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObbeVan.Services;

/// <summary>Het aantal keren dat je vandaag de bescherming tijdelijk hebt onderbroken. Wordt per dag opgeslagen en begint na middernacht weer bij nul.</summary>
internal sealed class DailyPauses
{
    private static readonly string FilePath = Path.Combine(
        Path.GetDirectoryName(ProfileStore.FilePath)!, "pauses.json");

    public static DailyPauses Instance { get; } = new();

    private DailyPauses()
    {
        Load();
    }

    private DateTime _day;
    private int _count;

    public int Count
    {
        get
        {
            RollOver();
            return _count;
        }
    }

    public void Add()
    {
        RollOver();
        _count++;
        Save();
    }

    private void RollOver()
    {
        // The first access after midnight, even in a session that is already running, starts the
        // new day at zero.
        if (DateTime.Today == _day)
            return;
        _day = DateTime.Today;
        _count = 0;
        Save();
    }

    private void Load()
    {
        // The day is set before reading, so a missing or unreadable file starts today at zero
        // without RollOver saving at once.
        _day = DateTime.Today;
        try
        {
            if (File.Exists(FilePath))
            {
                var data = JsonSerializer.Deserialize<PauseFile>(File.ReadAllText(FilePath));
                // A stored count is kept only if its date is today, and a negative count becomes
                // zero.
                if (data is not null && data.Date.Date == _day)
                    _count = Math.Max(0, data.Count);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            // Het telwerkje is geen reden om niet op te starten.
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var data = new PauseFile { Date = _day, Count = _count };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(data));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // A failed save is only logged, so the count still holds in memory.
            Log.Info($"Kon het aantal pauzes van vandaag niet opslaan: {ex.Message}");
        }
    }

    private sealed class PauseFile
    {
        public DateTime Date { get; set; }
        public int Count { get; set; }
    }
}
