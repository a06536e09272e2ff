using System;

namespace Mode.Metrics.Windows;

/// <summary>
/// Suspend and resume, driven by the operating system's power event, which
/// raises only while a process is actually running.
/// </summary>
internal static class PowerEvents
{
    private static bool attached;

    internal static void Attach(ModeClient client)
    {
        // The events are static, so attaching twice would report every suspend, resume, lock and
        // unlock twice.
        if (attached || !OperatingSystem.IsWindows()) return;
        attached = true;
        try
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
            {
                // Other power modes, such as status changes, are ignored.
                if (e.Mode == Microsoft.Win32.PowerModes.Suspend) client.SystemEvent(Names.SystemSuspend);
                else if (e.Mode == Microsoft.Win32.PowerModes.Resume) client.SystemEvent(Names.SystemResume);
            };
            // Desktop locks and unlocks as well; console and remote session
            // switches are not reported.
            Microsoft.Win32.SystemEvents.SessionSwitch += (_, e) =>
            {
                if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock) client.SystemEvent(Names.SystemLock);
                else if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock) client.SystemEvent(Names.SystemUnlock);
            };
        }
        catch { }
    }
}
