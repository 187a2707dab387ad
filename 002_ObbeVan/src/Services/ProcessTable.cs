namespace ObbeVan.Services;

internal static class ProcessTable
{
    public static IEnumerable<(uint Id, string Name)> RunningProcesses() => throw new NotImplementedException("The session enforces its blocks: processes, guards, the extension's pipe, the old content filter's clean-up");

    public static string? ExecutablePathOf(uint id) => throw new NotImplementedException("The session enforces its blocks: processes, guards, the extension's pipe, the old content filter's clean-up");

    public static DateTime? StartedAt(uint id) => throw new NotImplementedException("The session enforces its blocks: processes, guards, the extension's pipe, the old content filter's clean-up");

    public static string? CommandLineOf(uint id) => throw new NotImplementedException("The session enforces its blocks: processes, guards, the extension's pipe, the old content filter's clean-up");
}
