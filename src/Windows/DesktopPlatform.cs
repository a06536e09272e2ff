using System;

namespace Mode.Metrics.Windows;

/// <summary>
/// What a desktop platform tells the client: its framework, and delegates that read the screen
/// size, the viewport size and the scale at the moment of each event, from any thread.
/// </summary>
internal abstract class DesktopPlatform
{
    public string Framework { get; protected set; } = "";
    public Func<(int Width, int Height)> ScreenSize { get; protected set; } = () => (0, 0);
    public Func<(int Width, int Height)> ViewportSize { get; protected set; } = () => (0, 0);
    public Func<double> Scale { get; protected set; } = () => 1.0;
}
