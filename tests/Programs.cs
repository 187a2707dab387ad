using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using ObbeVan.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObbeVan.Tests;

// The built programs, started as their users start them.
internal static class Programs
{
    public static string Output { get; } = typeof(Programs).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ProgramOutput").Value!;

    // ObbeVan.NativeHost.exe under Mono, with Chrome's stdin and stdout in the test's hands.
    public static Started StartHost() => new(Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "ObbeVan.NativeHost.exe") + "\"")
    {
        UseShellExecute = false,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
    })!);

    // A copy of bash under the given file name that waits, run with the given arguments after its
    // own, so the process table shows that name (without .exe) and that command line.
    public static Started StartAs(string fileName, string arguments = "")
    {
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "programs")).FullName, fileName);
        if (!File.Exists(path)) File.Copy("/bin/bash", path);
        return new(Process.Start(new ProcessStartInfo(path, "-c \"read -t 60\" " + Path.GetFileNameWithoutExtension(fileName) + " " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
        })!);
    }

    // The Supabase stand-in on the port appsettings.json names, as the README starts it, but with a service key
    // of the test's own: only that lets a test write a subscription. Returns once it listens.
    public static Started StartStandIn(string serviceKey, string? downloads = null)
    {
        var server = Path.Combine(Output, "..", "stubs", "SupabaseService", "server.py");
        var serves = downloads is null ? "" : $" --downloads \"{downloads}\"";
        var process = Process.Start(new ProcessStartInfo("python3", $"\"{server}\" --port {new Uri(AppConfig.Supabase!.Url).Port} --service-key {serviceKey}{serves}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        process.ErrorDataReceived += delegate { };
        process.BeginErrorReadLine();
        var started = new Started(process);
        if (process.StandardOutput.ReadLine() is null) throw new InvalidOperationException("The Supabase stand-in did not start.");
        return started;
    }

    // A stand-in xdg-open on PATH that notes the link it is given; returns where.
    public static string BrowserStandIn()
    {
        var folder = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "browser");
        var opened = Path.Combine(folder, "opened");
        Directory.CreateDirectory(folder);
        File.Delete(opened);
        File.WriteAllText(Path.Combine(folder, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}.part' && mv '{opened}.part' '{opened}'\n");
        Process.Start("chmod", "+x \"" + Path.Combine(folder, "xdg-open") + "\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        if (!path.StartsWith(folder + ":", StringComparison.Ordinal)) Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        return opened;
    }

    public static NamedPipeServerStream ServePipe() =>
        new(ExtensionPipe.Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
}

// A started program that is ended with the test.
internal sealed class Started(Process process) : IDisposable
{
    public Process Process { get; } = process;

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill();
        Process.WaitForExit();
        Process.Dispose();
    }
}
