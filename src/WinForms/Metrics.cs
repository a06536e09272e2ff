using System;
using System.Linq;
using System.Windows.Forms;
using Mode.Metrics.Windows;

namespace Mode.Metrics.WinForms;

/// <summary>
/// WinForms platform: tracks forms on the Idle pump, captures clicks and
/// keystrokes with a message filter, reports thread exceptions, and attaches
/// power and session events.
/// </summary>
public sealed class ModeMetrics : ModeMetricsFacade
{
    private ModeMetrics() { }

    /// <summary>
    /// Returns the running client when one already exists, so a second call never installs a second
    /// set of filters and handlers. Argument errors reach the caller; any other failure yields
    /// null.
    /// </summary>
    public static ModeClient? Setup(string appId, string key, ModeOptions options)
    {
        try
        {
            var existing = ModeClient.Current;
            if (existing != null) return existing;

            // The platform is created before the client so capture can push form sizes into the
            // same instance the client reads.
            var platform = new FormsPlatform();
            var client = Desktop.Create(appId, key, options, platform);
            if (client == null) return null;

            FormsCapture.Install(client, platform);
            PowerEvents.Attach(client);
            // Starts only after capture and power events are attached, so nothing raised during
            // start is missed.
            client.Start(register: true);
            return client;
        }
        catch (ArgumentException) { throw; }
        catch { return null; }
    }
}

internal sealed class FormsPlatform : DesktopPlatform
{
    /// <summary>
    /// Written on the UI thread by Read and read through the delegates, possibly from another
    /// thread.
    /// </summary>
    private volatile int screenW, screenH, viewW, viewH;
    private double scale = 1.0;

    internal FormsPlatform()
    {
        Framework = "winforms";
        ScreenSize = () => (screenW, screenH);
        ViewportSize = () => (viewW, viewH);
        Scale = () => System.Threading.Volatile.Read(in scale);
    }

    /// <summary>
    /// Refreshes the scale, the screen size and the viewport size from the form,
    /// in device-independent units.
    /// </summary>
    internal void Read(Form form)
    {
        try
        {
            // 96 DPI is scale 1.0; a form at 144 DPI gives 1.5, and a 2880-pixel-wide screen is
            // reported as 1920.
            var d = form.DeviceDpi > 0 ? form.DeviceDpi / 96.0 : 1.0;
            System.Threading.Volatile.Write(ref scale, d);
            // Falls back to the form's screen when there is no primary screen.
            var sb = (Screen.PrimaryScreen ?? Screen.FromControl(form)).Bounds;
            screenW = (int)Math.Round(sb.Width / d);
            screenH = (int)Math.Round(sb.Height / d);
            viewW = (int)Math.Round(form.ClientSize.Width / d);
            viewH = (int)Math.Round(form.ClientSize.Height / d);
        }
        catch { }
    }
}
