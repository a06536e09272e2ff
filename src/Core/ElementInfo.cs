using System.Collections.Generic;

namespace Mode.Metrics;

/// <summary>The element a click landed on, as the platform's capture describes it.</summary>
internal sealed class ElementInfo
{
    public string Type { get; set; } = "";
    public string Role { get; set; } = "";
    public string? Text { get; set; }
    public string? Name { get; set; }
    public string? Label { get; set; }
    /// <summary>True for an input field.</summary>
    public bool Field { get; set; }
    /// <summary>The containers, outermost first, as (type, name) pairs.</summary>
    public IReadOnlyList<(string Type, string? Name)> Path { get; set; } = [];
}
