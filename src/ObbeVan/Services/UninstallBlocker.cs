using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ObbeVan.Services;

// Keeps programs from being uninstalled while a guarded session runs.
// Per-user policies switch off Programs and Features and uninstalling from
// Start, and a process watch closes an uninstaller that starts anyway. The
// watch sets the policies again on every pass. This is not kernel protection:
// a user with administrator rights can still get around it.
internal sealed class UninstallBlocker : IDisposable
{
    /// <summary>
    /// The only instance. The timer and the SessionEnded handler are attached once, in the private
    /// constructor, and live as long as the process.
    /// </summary>
    public static UninstallBlocker Instance { get; } = new();

    // Records which policy values this class wrote, so that only those are
    // deleted on release.
    private const string OwnKey = @"Software\ObbeVan\UninstallBlock";

    // Where Windows keeps its per-application uninstallers.
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    // The registry is read again at most this often instead of once per pass.
    private static readonly TimeSpan RegisteredRefresh = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Both keys are opened under HKEY_CURRENT_USER. OwnKey records each policy by its value name
    /// alone, so no two entries here may share a value name.
    /// </summary>
    private static readonly (string Key, string Value)[] Policies =
    [
        (@"Software\Microsoft\Windows\CurrentVersion\Policies\Programs", "NoProgramsAndFeatures"),
        (@"Software\Policies\Microsoft\Windows\Explorer", "NoUninstallFromStart")
    ];

    // An uninstaller recognized by its file name.
    private static readonly Regex UninstallerName = new(
        "unins|^_iu|^au_$|^un_a$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // The /x, /uninstall or /i{GUID} argument of msiexec, including the common
    // /qn /x{GUID} spelling. The switch has to stand on its own, so longer
    // arguments that merely start with /x are not counted.
    private static readonly Regex MsiUninstall = new(
        @"(^|\s)[/-]((x|uninstall)(\s|\{|$)|i\s*\{)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private bool _enabled;
    private bool _noticeOpen;
    /// <summary>
    /// A Windows Forms timer raises Tick on the thread running the message loop, so two passes
    /// never run at the same time.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };

    // Processes already examined. Pruned to the running ones on every pass, so
    // a reused pid is examined again.
    private readonly HashSet<uint> _checked = [];

    // Uninstallers that could not be closed, such as elevated ones. Their
    // failure is logged only once.
    private readonly HashSet<uint> _unkillable = [];

    private readonly uint _ownId = (uint)Environment.ProcessId;
    private readonly string _windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    // Executables registered as someone's uninstaller, keyed by full path and
    // mapped to the words their entry runs them with; an empty word covers an
    // entry that runs the program without any argument.
    private Dictionary<string, HashSet<string>> _registered = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _registeredAt = DateTime.MinValue;

    private UninstallBlocker()
    {
        _timer.Tick += (_, _) => Watch();
        // Undoes the policies at logoff even when Dispose is never reached; cleared as in Dispose,
        // so a later tick does not set them again.
        SystemEvents.SessionEnded += (_, _) => { _enabled = false; RemovePolicies(); };
    }

    public void Apply(bool enabled)
    {
        // Passing the current state again does nothing, so a caller may pass the state on every
        // check.
        if (enabled == _enabled) return;
        _enabled = enabled;
        // Processes seen while the block was off are examined again once it is on.
        _checked.Clear();
        _unkillable.Clear();

        if (enabled)
        {
            SetPolicies();
            // MinValue makes the first pass read the registry.
            _registeredAt = DateTime.MinValue;
            _timer.Start();
            // Runs a pass at once instead of a second later on the first tick.
            Watch();
            Log.Info("Het verwijderen van programma's is geblokkeerd tijdens de sessie.");
        }
        else
        {
            _timer.Stop();
            RemovePolicies();
            Log.Info("Programma's kunnen weer worden verwijderd.");
        }
    }

    public void Dispose()
    {
        // Cleared first, so a tick that is already queued returns at the start of Watch.
        _enabled = false;
        _timer.Stop();
        _timer.Dispose();
        RemovePolicies();
    }

    // Clears values left behind by a previous run.
    public static void RemoveLeftover() => RemovePolicies();

    // Sets the policies again first, so a removed value is restored no later
    // than the next pass.
    private void Watch()
    {
        if (!_enabled) return;
        SetPolicies();

        // A program registered since the last read is caught only by its name, or as msiexec,
        // until the next read.
        if (DateTime.Now - _registeredAt > RegisteredRefresh)
        {
            _registered = RegisteredUninstallers();
            _registeredAt = DateTime.Now;
        }

        var running = new HashSet<uint>();
        var closed = false;
        foreach (var (id, name) in ProcessTable.RunningProcesses())
        {
            running.Add(id);
            // A pid is examined once while it keeps running. A process found harmless is not
            // examined again, even after the registry is read again.
            if (id == _ownId || !_checked.Add(id)) continue;
            if (!IsUninstaller(id, name)) continue;
            Close(id, name);
            closed = true;
        }

        _checked.IntersectWith(running);
        // When a pid is reused, a failure to close the new process is logged again.
        _unkillable.IntersectWith(running);

        // One notice per pass, however many uninstallers were closed.
        if (closed) ShowNotice();
    }

    private bool IsUninstaller(uint id, string name)
    {
        // /i only means uninstalling when it is followed by a product code, and
        // "msiexec /i upgrade.msi" is how installers legitimately update an app.
        if (string.Equals(name, "msiexec", StringComparison.OrdinalIgnoreCase))
        {
            var line = ProcessTable.CommandLineOf(id);
            return line is not null && MsiUninstall.IsMatch(line);
        }

        if (UninstallerName.IsMatch(name)) return true;

        // Whatever Windows runs as someone's uninstaller: a publisher names its
        // uninstaller however it likes. The path and the arguments of the entry
        // both have to match, since one executable may serve several purposes.
        var path = ProcessTable.ExecutablePathOf(id);
        // Programs in the Windows folder are never matched by an uninstall entry, only by name or
        // as msiexec.
        // Mono has no Windows folder and gives an empty path, which every path starts with.
        if (path is null || (_windowsFolder.Length > 0 && path.StartsWith(_windowsFolder, StringComparison.OrdinalIgnoreCase))
            || !_registered.TryGetValue(path, out var arguments))
            return false;
        // An entry without arguments makes every start of that program count, whatever its command
        // line.
        if (arguments.Contains(string.Empty)) return true;

        // An unreadable command line counts as empty. Every argument word is non-empty, so no word
        // can match it and the process is left running.
        var commandLine = ProcessTable.CommandLineOf(id) ?? string.Empty;
        return arguments.Any(argument => ContainsWord(commandLine, argument));
    }

    // A lone word, not just quoted: part of a longer token does not count, so
    // "/S" is not found in "/SILENT" and "/SP" not in "/SP-".
    private static bool ContainsWord(string text, string part)
    {
        static bool IsEdge(char c) => char.IsWhiteSpace(c) || c == '"';

        // The next search starts at at + 1, not at end, so overlapping candidates are still tried.
        for (var at = text.IndexOf(part, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = text.IndexOf(part, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            var end = at + part.Length;
            if ((at == 0 || IsEdge(text[at - 1])) && (end == text.Length || IsEdge(text[end])))
                return true;
        }
        return false;
    }

    // Kill ends the process immediately; an uninstaller has nothing to save.
    private void Close(uint id, string name)
    {
        try
        {
            using var process = Process.GetProcessById((int)id);
            // Only this process is ended. A child it already started is examined on its own.
            process.Kill();
            Log.Info($"Verwijderprogramma '{name}' gesloten (pid {id}).");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException or ArgumentException)
        {
            // Finished on its own, or running with rights this process lacks.
            // Logged once rather than on every pass.
            if (_unkillable.Add(id))
                Log.Info($"Verwijderprogramma '{name}' (pid {id}) kon niet worden gesloten: {ex.Message}");
        }
    }

    // The message box runs its own message loop, so the timer keeps ticking
    // while it is open; the flag keeps a second notice from stacking on the first.
    private void ShowNotice()
    {
        if (_noticeOpen) return;
        _noticeOpen = true;
        try
        {
            ShowBlockedMessage();
        }
        finally
        {
            _noticeOpen = false;
        }
    }

    // A hidden topmost owner keeps the message box in front of other windows.
    public static void ShowBlockedMessage()
    {
        // Never shown itself, and disposed as soon as the message box returns.
        using var owner = new System.Windows.Forms.Form
        {
            TopMost = true,
            ShowInTaskbar = false
        };
        System.Windows.Forms.MessageBox.Show(owner,
            "This action is restricted by your system administrator. You cannot uninstall applications while protection is active.",
            "Uninstallation Blocked",
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Warning);
    }

    // Both registry views and both hives, because a 32-bit uninstaller on a 64-bit
    // system is registered in the WOW6432Node view, a machine install under
    // HKEY_LOCAL_MACHINE and a per-user install under HKEY_CURRENT_USER.
    private static Dictionary<string, HashSet<string>> RegisteredUninstallers()
    {
        var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // A failure in one hive and view is logged, and the other combinations are still
                // read.
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = baseKey.OpenSubKey(UninstallKey);
                    if (uninstall is null) continue;

                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        using var entry = uninstall.OpenSubKey(name);
                        foreach (var value in new[] { "UninstallString", "QuietUninstallString" })
                        {
                            // entry is null when the subkey disappeared between listing and
                            // opening it. Such an entry is skipped.
                            if (entry?.GetValue(value) is not string command) continue;
                            var found = ExecutableOf(command);
                            if (found is null) continue;
                            var (path, arguments) = found.Value;
                            // Entries sharing one program pool their arguments. UninstallString
                            // with no arguments plus QuietUninstallString with /S gives {"",
                            // "/S"}, which matches any start.
                            if (!result.TryGetValue(path, out var words))
                                result[path] = words = new(StringComparer.OrdinalIgnoreCase);
                            words.Add(arguments);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
                {
                    Log.Info("Kon de lijst met geïnstalleerde programma's niet lezen: " + ex.Message);
                }
            }
        return result;
    }

    // An uninstall string is the program followed by its arguments, either with
    // the whole program quoted ("C:\Program Files\App\unins000.exe" /S) or, when a
    // publisher wrote it so, with the program name bare (C:\....\unins000.exe /S).
    // Null when the program is named in a way this does not understand; those
    // programs are kept running, which is the safe direction to fail.
    private static (string Path, string Arguments)? ExecutableOf(string command)
    {
        // Expands names such as %ProgramFiles% so the path can match the running executable.
        var text = Environment.ExpandEnvironmentVariables(command.Trim());

        string? program = null;
        var arguments = string.Empty;
        if (text.StartsWith('"'))
        {
            var closing = text.IndexOf('"', 1);
            // Rejects an empty pair of quotes, and a missing closing quote, which gives -1.
            if (closing > 1)
            {
                program = text[1..closing];
                arguments = text[(closing + 1)..];
            }
        }
        else
        {
            // Unquoted, the program ends at its .exe.
            var extension = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (extension > 0)
            {
                program = text[..(extension + 4)];
                arguments = text[(extension + 4)..];
            }
        }

        // A bare or relative name cannot be compared with the full path of a running process.
        if (string.IsNullOrWhiteSpace(program) || !Path.IsPathFullyQualified(program)) return null;
        // Normalizes segments such as ..\ so the key matches the path reported for the process.
        try { return (Path.GetFullPath(program), arguments.Trim()); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }
    }

    // A DWORD of 1, the value Windows itself writes. A value that is already
    // nonzero is not ours and is left alone.
    private static void SetPolicies()
    {
        try
        {
            using var own = Registry.CurrentUser.CreateSubKey(OwnKey);
            foreach (var (path, value) in Policies)
            {
                using var key = Registry.CurrentUser.CreateSubKey(path);
                if (key.GetValue(value) is int existing && existing != 0) continue;
                // The record is written before the policy. A failure between the two leaves a
                // record without a policy, never a policy this class cannot find again.
                own.SetValue(value, 1, RegistryValueKind.DWord);
                key.SetValue(value, 1, RegistryValueKind.DWord);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Log.Info("Verwijderen van programma's blokkeren mislukt: " + ex.Message);
        }
    }

    // Deletes the value only when this class wrote it, so a policy that was
    // already in place is left in place.
    private static void RemovePolicies()
    {
        try
        {
            using (var own = Registry.CurrentUser.OpenSubKey(OwnKey))
            {
                // Without a record there is nothing to undo, and the policies are not touched.
                if (own is null) return;

                foreach (var (path, value) in Policies)
                {
                    if (own.GetValue(value) is not int set || set == 0) continue;
                    using var key = Registry.CurrentUser.OpenSubKey(path, writable: true);
                    key?.DeleteValue(value, throwOnMissingValue: false);
                }
            }

            // The record goes only after every recorded value is deleted. When deleting throws,
            // the record stays, so the next release or RemoveLeftover tries again.
            Registry.CurrentUser.DeleteSubKeyTree(OwnKey, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Log.Info("Blokkade op het verwijderen van programma's opheffen mislukt: " + ex.Message);
        }
    }
}
