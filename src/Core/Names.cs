/*
 * Lists the event names the client records, each kept in an event's name field. The four system
 * names reach the queue through SystemEvent, which records the name with no further fields.
 */
namespace Mode.Metrics;

/// <summary>The event names sent to the server.</summary>
internal static class Names
{
    public const string SessionStart = "session_start";
    public const string SessionEnd = "session_end";
    public const string WindowOpened = "window_opened";
    public const string WindowFocused = "window_focused";
    public const string WindowBlurred = "window_blurred";
    public const string WindowClosed = "window_closed";
    public const string Click = "click";
    public const string Exception = "exception";
    public const string SystemSuspend = "system_suspend";
    public const string SystemResume = "system_resume";
    public const string SystemLock = "system_lock";
    public const string SystemUnlock = "system_unlock";
}
