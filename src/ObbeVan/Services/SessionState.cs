namespace ObbeVan.Services;

/// <summary>What a session looks like from the outside; see <see cref="Session.State"/>.</summary>
internal enum SessionState
{
    Stopped,
    Scheduled,
    Active,
    Pausing,
    Paused,
    Completed,
    Locked,
}
