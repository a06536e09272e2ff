using System;

namespace Mode.Metrics;

/// <summary>Where the client sends its events.</summary>
public sealed class ModeOptions
{
    /// <summary>The metrics server's address, to which each batch is posted.</summary>
    public Uri? Address { get; set; }
}
