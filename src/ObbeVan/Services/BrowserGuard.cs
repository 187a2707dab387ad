using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace ObbeVan.Services;

/// <summary>
/// While a session asks for it, closes the browsers the extension can not follow. The filter works
/// in Chrome, Edge and Brave (and Chromium), where BrowserExtension registers its host; any other
/// browser would be a way around it. It also closes the programs on the profile's Blocked apps list,
/// matched by the process name of their file name.
/// </summary>
internal sealed class BrowserGuard
{
    private const int ScanIntervalMs = 1000;

    // Process names without the extension, as the process table gives them.
    private static readonly HashSet<string> Unsupported = new(StringComparer.OrdinalIgnoreCase)
    {
        "firefox", "opera", "vivaldi", "iexplore", "waterfox", "librewolf", "palemoon", "seamonkey", "floorp", "maxthon"
    };

    // Processes that could not be closed; each failure is logged once.
    private readonly HashSet<uint> _unkillable = [];
    private readonly System.Threading.Timer _timer;
    private volatile bool _on;
    // Replaced whole and never changed in place, so each scan works on one set.
    private volatile HashSet<string> _apps = [];

    public static BrowserGuard Instance { get; } = new();

    private BrowserGuard() => _timer = new System.Threading.Timer(_ => Scan());

    /// <summary>Passing the current state again does nothing.</summary>
    public void Apply(bool on, IEnumerable<string> apps)
    {
        HashSet<string> names = new(apps.Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
        if (on == _on && names.SetEquals(_apps)) return;
        if (!names.SetEquals(_apps))
        {
            Log.Info(names.Count > 0
                ? "Programma's worden gesloten tijdens de sessie: " + string.Join(", ", names.Select(name => name + ".exe")) + "."
                : "Geblokkeerde programma's zijn weer toegestaan.");
        }
        _apps = names;
        // The first scan runs at once.
        _timer.Change(on || names.Count > 0 ? 0 : Timeout.Infinite, ScanIntervalMs);
        if (on == _on) return;
        _on = on;
        Log.Info(on
            ? "Niet-ondersteunde browsers worden gesloten tijdens de sessie."
            : "Niet-ondersteunde browsers zijn weer toegestaan.");
    }

    private void Scan()
    {
        // A tick that comes while the previous scan still runs is skipped.
        if (!Monitor.TryEnter(_unkillable)) return;
        try
        {
            HashSet<string> apps = _apps;
            if (!_on && apps.Count == 0) return;
            var running = new HashSet<uint>();
            foreach (var (id, name) in ProcessTable.RunningProcesses())
            {
                running.Add(id);
                if (_on && Unsupported.Contains(name)) Close(id, name, "Niet-ondersteunde browser");
                else if (apps.Contains(name)) Close(id, name, "Geblokkeerd programma");
            }

            // When an id is reused, a failure to close the new process is logged again.
            _unkillable.IntersectWith(running);
        }
        finally
        {
            Monitor.Exit(_unkillable);
        }
    }

    private void Close(uint id, string name, string what)
    {
        try
        {
            using var process = Process.GetProcessById((int)id);
            process.Kill();
            Log.Info($"{what} gesloten: {name}.exe (pid {id}).");
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            // Already gone.
        }
        catch (Exception error) when (error is Win32Exception or NotSupportedException)
        {
            if (_unkillable.Add(id)) Log.Info($"Kon {name}.exe (pid {id}) niet sluiten: {error.Message}");
        }
    }
}
