using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using ObbeVan.Models;

namespace ObbeVan.Services;

/// <summary>
/// Enforces Rules: blocks one program or website while another program or
/// website is open. Program rules close the blocked program; website rules
/// hand the blocked sites to the browser monitor. Programs are matched by
/// file name and, when the path differs, by the product name in their
/// version resource.
/// </summary>
internal sealed class SegmentGuard : IDisposable
{
    /// <summary>
    /// One scan a second; this is also the wait timeout in Run, so a stop request ends the loop
    /// within one interval.
    /// </summary>
    private const int ScanIntervalMs = 1000;

    /// <summary>
    /// Product names by file path, ignoring case. A null result is cached too, so a file with no
    /// readable product name is not read again on every scan.
    /// </summary>
    private readonly Dictionary<string, string?> _products =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<uint> _unkillable = [];
    private readonly ManualResetEventSlim _stop = new();
    private Thread? _thread;

    /// <summary>
    /// Written by Apply and read by the scan thread. The array is replaced whole and never changed
    /// in place, so each scan works on one consistent set.
    /// </summary>
    private volatile SegmentRule[] _rules = [];
    private bool _browserInUse;
    private string _loggedSites = string.Empty;

    public static SegmentGuard Instance { get; } = new();

    /// <summary>
    /// Replaces the enforced rules. Rules for which <see cref="Problem"/>
    /// reports something are left out.
    /// </summary>
    public void Apply(IEnumerable<SegmentRule> rules)
    {
        SegmentRule[] enforceable = [.. rules.Where(rule => Problem(rule) is null)];
        // Log only when rules go from none to some or back, not on every call with the same kind
        // of list.
        if (enforceable.Length > 0 && _rules.Length == 0)
        {
            Log.Info(
                "Rules actief: "
                + string.Join("; ", enforceable.Select(Describe))
                + ".");
        }
        else if (enforceable.Length == 0 && _rules.Length > 0)
        {
            Log.Info("Rules staan uit.");
        }

        _rules = enforceable;

        // The thread is never stopped for an empty list. Its next scan sees no rules and releases
        // the browser sites.
        if (enforceable.Length > 0) Start();
    }

    /// <summary>
    /// Why a rule may not be enforced, or null when it may: both sides must be
    /// filled in, web addresses must be valid, the two sides must differ, and
    /// the program itself can not be blocked.
    /// </summary>
    public static string? Problem(SegmentRule rule)
    {
        if (rule.Block.Length == 0 || rule.When.Length == 0)
        {
            return "Kies bij Rules zowel wat je wilt blokkeren als wanneer.";
        }

        if ((rule.BlockType == "Url"
                && WebFilter.NormalizeHost(rule.Block) is null)
            || (rule.WhenType == "Url"
                && WebFilter.NormalizeHost(rule.When) is null))
        {
            return "Vul een geldig webadres in, bijvoorbeeld reddit.com.";
        }

        // Sites are compared with WebFilter.SameSite, and programs by path ignoring case.
        if (rule.BlockType == rule.WhenType
            && (rule.BlockType == "Url"
                ? WebFilter.SameSite(rule.Block, rule.When)
                : string.Equals(rule.Block, rule.When, StringComparison.OrdinalIgnoreCase)))
        {
            return "Iets kan niet worden geblokkeerd zolang het zelf actief is. "
                + "Kies twee verschillende programma's of websites.";
        }

        // Any file under this program's own folder counts as itself.
        if (rule.BlockType == "App"
            && rule.Block.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return "ObbeVan kan zichzelf niet blokkeren.";
        }

        return null;
    }

    // ------------------------------------------------------ product discovery

    /// <summary>
    /// Reads the product name of each program side of the rule that does not
    /// have one yet. Returns whether anything new was found, so the caller
    /// saves only then.
    /// </summary>
    public static bool RememberProducts(SegmentRule rule)
    {
        bool changed = false;

        // A product name is read only while none is stored. A failed read leaves it null, so it is
        // tried again next time.
        if (rule.BlockType == "App" && rule.BlockProduct is null
            && ReadProduct(rule.Block) is { } blockProduct)
        {
            rule.BlockProduct = blockProduct;
            changed = true;
        }

        if (rule.WhenType == "App" && rule.WhenProduct is null
            && ReadProduct(rule.When) is { } whenProduct)
        {
            rule.WhenProduct = whenProduct;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Fills in missing product names for the rules of every stored profile
    /// and saves the profile file when any were found.
    /// </summary>
    public static void RememberStoredProducts()
    {
        ProfileFile file = ProfileStore.Load();
        bool changed = false;

        IEnumerable<SegmentRule> rules = file.Profiles.SelectMany(profile => profile.Segments);
        foreach (SegmentRule rule in rules)
        {
            // Uses |= rather than ||, so every rule is visited even after one has changed.
            changed |= RememberProducts(rule);
        }

        if (!changed) return;

        try
        {
            ProfileStore.Save(file);
            Log.Info("Productnamen van de programma's in Rules opgeslagen.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Info("Kon de productnamen van Rules niet opslaan: " + error.Message);
        }
    }

    /// <summary>
    /// The product name from a program's version resource, trimmed. Null when
    /// the file does not exist, has no product name, or can not be read.
    /// </summary>
    public static string? ReadProduct(string path)
    {
        try
        {
            // An empty or all-whitespace product name gives null, the same as a missing one.
            return File.Exists(path)
                ? FileVersionInfo.GetVersionInfo(path).ProductName?.Trim() is { Length: > 0 } product
                    ? product
                    : null
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>One rule in the order the window reads: block X while Y is open.</summary>
    public static string Describe(SegmentRule rule) =>
        $"Block {Name(rule.Block, rule.BlockType)} when {Name(rule.When, rule.WhenType)} is open";

    /// <summary>What an endpoint is called: <c>notepad.exe</c>, or <c>reddit.com</c> for a URL.</summary>
    public static string Name(string value, string type) =>
        type == "Url" ? Domain(value) : Path.GetFileName(value);

    public void Dispose()
    {
        _rules = [];
        _stop.Set();
        // Waits at most two seconds. The thread is a background thread, so it can not keep the
        // process alive if it runs longer; the event it still waits on is then left undisposed.
        if (_thread?.Join(TimeSpan.FromSeconds(2)) != false) _stop.Dispose();
    }

    private static string Domain(string url) =>
        WebFilter.NormalizeHost(url) is { } host ? WebFilter.StripWww(host) : url;

    private void Start()
    {
        // One thread per guard; later calls only swap the rules it reads.
        if (_thread is not null) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "ObbeVan segment guard" };
        _thread.Start();
    }

    private void Run()
    {
        // Wait returns true once stopped. The first scan comes one interval after start.
        while (!_stop.Wait(ScanIntervalMs))
        {
            Scan(_rules);
        }
    }

    private void Scan(SegmentRule[] rules)
    {
        // The release happens once. _browserInUse stops it repeating every second.
        if (rules.Length == 0)
        {
            // Without rules, release the sites this guard handed to the
            // browser monitor once.
            if (_browserInUse)
            {
                BrowserMonitor.Instance.ApplyRules([], urlWatching: false);
                _browserInUse = false;
                _loggedSites = string.Empty;
            }

            return;
        }

        // Only the running processes whose names appear on a program side of
        // some rule are looked at.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        // The process table gives names without an extension, so a side such as notepad.exe
        // contributes notepad.
        foreach (var (value, type) in
            rules.SelectMany(rule => new (string Value, string Type)[]
            {
                (rule.Block, rule.BlockType),
                (rule.When, rule.WhenType),
            })
            .Where(side => side.Type == "App"))
        {
            names.Add(Path.GetFileNameWithoutExtension(value));
        }

        List<(uint ProcessId, string Name, string? Path)> candidates = [];
        // Without any program side the process table is not read at all.
        if (names.Count > 0)
        {
            foreach (var (processId, name) in ProcessTable.RunningProcesses())
            {
                if (names.Contains(name))
                {
                    // The path may be null when it can not be read. Matches then goes by name
                    // alone.
                    candidates.Add((processId, name, ProcessTable.ExecutablePathOf(processId)));
                }
            }
        }

        // Sorted so the joined summary has a stable order and changes only when the set of sites
        // changes.
        SortedSet<string> blockedSites = new(StringComparer.OrdinalIgnoreCase);
        // When each candidate started, read at most once per scan and only when a
        // rule between two apps needs to know who was there first.
        Dictionary<uint, DateTime?> started = [];

        foreach (SegmentRule rule in rules)
        {
            bool triggered = rule.WhenType == "Url"
                ? BrowserMonitor.Instance.IsOpen(Domain(rule.When))
                : candidates.Any(candidate => Matches(candidate.Name, candidate.Path, rule.When, rule.WhenProduct));
            if (!triggered) continue;

            // A site block closes nothing; the site joins the list handed to the browser monitor.
            if (rule.BlockType == "Url")
            {
                blockedSites.Add(Domain(rule.Block));
                continue;
            }

            List<(uint ProcessId, string Name, string? Path)> victims = [.. candidates
                .Where(candidate => Matches(candidate.Name, candidate.Path, rule.Block, rule.BlockProduct))];
            if (victims.Count == 0) continue;

            // Two app rules that are each other's reverse would close both
            // programs. Only the one whose condition program started first
            // is enforced.
            if (OpposedApps(rule, rules))
            {
                List<(uint ProcessId, string Name, string? Path)> protectedCopies = [.. candidates
                    .Where(candidate => Matches(candidate.Name, candidate.Path, rule.When, rule.WhenProduct))];
                // Example: A started at 09:00 and B at 09:05. "Block B when A" closes B, and
                // "Block A when B" is skipped because B was not there first.
                if (protectedCopies.Count > 0 && !WasOpenFirst(protectedCopies, victims, started))
                {
                    continue;
                }
            }

            foreach ((uint processId, string name, _) in victims)
            {
                Terminate(processId, name, Name(rule.When, rule.WhenType));
            }
        }

        // Site conditions need the browser monitor to watch open addresses.
        bool urlTrigger = rules.Any(rule => rule.WhenType == "Url");
        // Sent on every scan, including when the list is unchanged.
        BrowserMonitor.Instance.ApplyRules(blockedSites, urlWatching: urlTrigger);
        _browserInUse = blockedSites.Count > 0 || urlTrigger;

        string summary = string.Join(", ", blockedSites);
        // Logs only when the blocked list changes, not every second.
        if (summary != _loggedSites)
        {
            _loggedSites = summary;
            Log.Info(summary.Length > 0
                ? "Rules blokkeren nu: " + summary + "."
                : "Rules blokkeren nu geen websites.");
        }

        // Forgets ids that are no longer running, so a reused id gets its failure logged again.
        _unkillable.IntersectWith(candidates.Select(candidate => candidate.ProcessId));
    }

    /// <summary>
    /// Whether the rule is between two apps and another rule between two apps
    /// is its exact reverse.
    /// </summary>
    private static bool OpposedApps(SegmentRule rule, SegmentRule[] rules)
    {
        // Rules are compared by path text only, not by product name.
        return rule.BlockType == "App"
            && rule.WhenType == "App"
            && rules.Any(other =>
                other.BlockType == "App"
                && other.WhenType == "App"
                && string.Equals(other.Block, rule.When, StringComparison.OrdinalIgnoreCase)
                && string.Equals(other.When, rule.Block, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether the earliest of the first processes started before the earliest
    /// of the second. Equal start times are decided by the process id.
    /// </summary>
    private static bool WasOpenFirst(
        IReadOnlyList<(uint ProcessId, string Name, string? Path)> first,
        IReadOnlyList<(uint ProcessId, string Name, string? Path)> second,
        Dictionary<uint, DateTime?> started)
    {
        // Tuples compare start time first, then process id. An unreadable start time counts as
        // DateTime.MaxValue, so that side loses to any known time. Two equal arrivals return
        // false.
        return Arrival(first, started).CompareTo(Arrival(second, started)) < 0;
    }

    /// <summary>The earliest start time among the processes, with its process id.</summary>
    private static (DateTime Started, uint ProcessId) Arrival(
        IReadOnlyList<(uint ProcessId, string Name, string? Path)> processes,
        Dictionary<uint, DateTime?> started)
    {
        (DateTime Started, uint ProcessId) earliest = (DateTime.MaxValue, uint.MaxValue);
        foreach ((uint processId, _, _) in processes)
        {
            // Each process's start time is read at most once per scan, because the dictionary is
            // shared across rules.
            if (!started.TryGetValue(processId, out DateTime? time))
            {
                time = ProcessTable.StartedAt(processId);
                started[processId] = time;
            }

            (DateTime Started, uint ProcessId) arrival = (time ?? DateTime.MaxValue, processId);
            if (arrival.CompareTo(earliest) < 0) earliest = arrival;
        }

        return earliest;
    }

    private bool Matches(string name, string? path, string chosen, string? product)
    {
        // The file name must always match. Programs with the same product but different names
        // never match.
        if (!string.Equals(name, Path.GetFileNameWithoutExtension(chosen), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // No readable path, or exactly the chosen file: the name decides.
        if (path is null || string.Equals(path, chosen, StringComparison.OrdinalIgnoreCase)) return true;

        // When the path differs, the product names decide. The stored product comes first, or else
        // the one read from the chosen file. A candidate without a product never matches.
        string? candidate = ProductOf(path);
        return candidate is not null
            && string.Equals(candidate, product ?? ProductOf(chosen), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The product name of a program, read from its version resource; cached per path.</summary>
    private string? ProductOf(string path)
    {
        if (!_products.TryGetValue(path, out string? product))
        {
            product = ReadProduct(path);
            _products[path] = product;
        }

        return product;
    }

    private void Terminate(uint processId, string name, string reason)
    {
        try
        {
            using Process process = Process.GetProcessById((int)processId);
            process.Kill();
            // After a successful kill the id no longer counts as a failure.
            _unkillable.Remove(processId);
            Log.Info($"Programma beeindigd: {name}.exe (pid {processId}) - {reason} is actief");
        }
        catch (Exception error)
            when (error is ArgumentException or InvalidOperationException)
        {
            // Already gone
        }
        catch (Exception error)
            when (error is Win32Exception or NotSupportedException)
        {
            // Logs only the first failure for each id.
            if (_unkillable.Add(processId))
            {
                Log.Info($"Kon {name}.exe (pid {processId}) niet beeindigen: {error.Message}");
            }
        }
    }
}
