namespace ObbeVan.Controls;

/// <summary>The signal the session clock's ring shows.</summary>
internal enum ClockStatus
{
    Running,
    Paused,
    Stopped,
    Locked,
}
