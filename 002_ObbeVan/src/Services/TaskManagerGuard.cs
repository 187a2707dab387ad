namespace ObbeVan.Services;

internal sealed class TaskManagerGuard
{
    public static TaskManagerGuard Instance { get; } = new();

    public void Apply(bool on) => throw new NotImplementedException("The session enforces its blocks: processes, guards, the extension's pipe, the old content filter's clean-up");
}
