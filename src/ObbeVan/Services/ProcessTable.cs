using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

namespace ObbeVan.Services;

/// <summary>
/// The running processes as the guards see them. Every lookup gives null when the process has
/// ended or the platform will not tell, so a guard passes over what it cannot read.
/// </summary>
internal static class ProcessTable
{
    /// <summary>Each process with its name without the extension, as in <c>notepad</c>.</summary>
    public static IEnumerable<(uint Id, string Name)> RunningProcesses()
    {
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                string name;
                // A process that ended between listing and reading has no name left to give.
                try { name = process.ProcessName; }
                catch (InvalidOperationException) { continue; }
                yield return ((uint)process.Id, name);
            }
        }
    }

    public static string? ExecutablePathOf(uint id) => Read(id, process => process.MainModule?.FileName);

    public static DateTime? StartedAt(uint id) => Read(id, process => (DateTime?)process.StartTime);

    /// <summary>
    /// The framework's Process has no command line for another process: Windows tells it through
    /// WMI, Linux in /proc, with the arguments separated by NUL.
    /// </summary>
    public static string? CommandLineOf(uint id)
    {
        if (OperatingSystem.IsWindows()) return WmiCommandLine(id);
        try
        {
            string[] arguments = File.ReadAllText($"/proc/{id}/cmdline").Split(['\0'], StringSplitOptions.RemoveEmptyEntries);
            // Quoted where it holds a space, as Windows writes a command line.
            return arguments.Length == 0 ? null
                : string.Join(" ", arguments.Select(argument => argument.Contains(' ') ? "\"" + argument + "\"" : argument));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Apart, so that System.Management is loaded only on Windows.
    private static string? WmiCommandLine(uint id)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + id);
            using ManagementObjectCollection found = searcher.Get();
            return found.Cast<ManagementObject>().Select(process => process["CommandLine"] as string).FirstOrDefault();
        }
        catch (Exception error) when (error is ManagementException or COMException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static T? Read<T>(uint id, Func<Process, T?> read)
    {
        try
        {
            using Process process = Process.GetProcessById((int)id);
            return read(process);
        }
        // Ended already, or owned by someone whose processes this one may not read.
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return default;
        }
    }
}
