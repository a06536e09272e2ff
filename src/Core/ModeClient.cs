using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Mode.Metrics.Windows;
using Newtonsoft.Json.Linq;

namespace Mode.Metrics;

/// <summary>
/// Records the session's events with the platform's sizes at that moment, and posts them to the
/// metrics server in JSON batches from a background timer.
/// </summary>
public sealed class ModeClient
{
    private const int BatchSize = 50;
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    /// <summary>The running client, set by Start with register.</summary>
    public static ModeClient? Current { get; private set; }

    private readonly string appId, key;
    private readonly Uri address;
    private readonly DesktopPlatform platform;
    private readonly string session = Guid.NewGuid().ToString("N");
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>Filled from the UI thread and the power events' thread, emptied by the sender.</summary>
    private readonly List<JObject> queue = [];
    /// <summary>Held while sending, so the timer and Quit never post the same batch twice.</summary>
    private readonly object sending = new();
    private Timer? timer;

    internal ModeClient(string appId, string key, ModeOptions options, DesktopPlatform platform)
    {
        this.appId = appId;
        this.key = key;
        address = options.Address!;
        this.platform = platform;
    }

    /// <summary>Opens the session and starts sending; with register the client becomes Current.</summary>
    public void Start(bool register)
    {
        if (register) Current = this;
        Record(Names.SessionStart, new { framework = platform.Framework });
        timer = new Timer(_ => Send(), null, Interval, Interval);
    }

    /// <summary>Ends the session and sends everything queued before it returns.</summary>
    public void Quit()
    {
        timer?.Dispose();
        Record(Names.SessionEnd);
        Send();
    }

    internal void WindowOpened(object window, string id, string title, string type, string? fullType) =>
        Record(Names.WindowOpened, new { window = id, title, type, fullType });

    internal void WindowFocused(object window, string id) => Record(Names.WindowFocused, new { window = id });

    internal void WindowBlurred(object window, string id) => Record(Names.WindowBlurred, new { window = id });

    internal void WindowClosed(object window, string id) => Record(Names.WindowClosed, new { window = id });

    internal void Click(ElementInfo element, int x, int y, string pointer) => Record(Names.Click, new
    {
        element = new
        {
            type = element.Type,
            role = element.Role,
            text = element.Text,
            name = element.Name,
            label = element.Label,
            field = element.Field,
            path = element.Path.Select(p => new { type = p.Type, name = p.Name }),
        },
        x,
        y,
        pointer,
    });

    internal void DispatcherException(Exception exception) => Record(Names.Exception, new
    {
        type = exception.GetType().FullName,
        message = exception.Message,
        stack = exception.StackTrace,
    });

    internal void SystemEvent(string name) => Record(name);

    private void Record(string name, object? fields = null)
    {
        var screen = platform.ScreenSize();
        var viewport = platform.ViewportSize();
        var e = new JObject
        {
            ["name"] = name,
            ["time"] = DateTimeOffset.UtcNow,
            ["session"] = session,
            ["viewport"] = new JObject { ["width"] = viewport.Width, ["height"] = viewport.Height },
            ["screen"] = new JObject { ["width"] = screen.Width, ["height"] = screen.Height },
            ["scale"] = platform.Scale(),
        };
        if (fields != null) e.Merge(JObject.FromObject(fields));
        lock (queue) queue.Add(e);
    }

    /// <summary>Posts the queue batch by batch; a batch that fails stays queued for the next try.</summary>
    internal void Send()
    {
        lock (sending)
        {
            while (true)
            {
                JObject[] batch;
                lock (queue) batch = queue.Take(BatchSize).ToArray();
                if (batch.Length == 0) return;
                var body = new JObject { ["app"] = appId, ["key"] = key, ["events"] = new JArray(batch) };
                try
                {
                    using var content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                    using var response = http.PostAsync(address, content).GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode) return;
                }
                catch { return; }
                lock (queue) queue.RemoveRange(0, batch.Length);
            }
        }
    }
}
