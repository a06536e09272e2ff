namespace Mode.Metrics;

/// <summary>The public base of each platform's entry point, such as WinForms' ModeMetrics.</summary>
public abstract class ModeMetricsFacade { }
