using System;

namespace Mode.Metrics.Windows;

internal static class Desktop
{
    /// <summary>A client for the platform; an empty app id or key, or no server address, is the caller's error.</summary>
    internal static ModeClient Create(string appId, string key, ModeOptions options, DesktopPlatform platform)
    {
        if (string.IsNullOrWhiteSpace(appId)) throw new ArgumentException("An app id is required.", nameof(appId));
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A key is required.", nameof(key));
        if (options?.Address == null) throw new ArgumentException("The options must name the server's address.", nameof(options));
        return new ModeClient(appId, key, options, platform);
    }

    /// <summary>The window's name, or its type's name when it has none.</summary>
    internal static string WindowId(object window, string? name) =>
        string.IsNullOrEmpty(name) ? window.GetType().Name : name!;
}
