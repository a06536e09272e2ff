using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Mode.Metrics.WinForms;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mode.Metrics.Tests;

/// <summary>
/// The library as a program joins it: Setup on a UI thread that runs a message loop, against an
/// HTTP listener on 127.0.0.1 in place of the metrics server.
/// </summary>
internal static class Session
{
    internal static readonly List<JObject> Batches = [];
    /// <summary>While set, the listener answers 500 and keeps nothing, as a server that is down.</summary>
    internal static volatile bool Failing;
    internal static readonly ModeClient Client;
    private static readonly Control ui;

    static Session()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        new Thread(() => { while (true) Answer(listener.GetContext()); }) { IsBackground = true }.Start();

        ModeClient? client = null;
        Control? marshal = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            marshal = new Control();
            marshal.CreateControl();
            client = ModeMetrics.Setup("tests", "test-key", new ModeOptions { Address = new Uri(address) });
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Client = client!;
        ui = marshal!;
    }

    private static void Answer(HttpListenerContext context)
    {
        using (var reader = new StreamReader(context.Request.InputStream))
        {
            var batch = JObject.Parse(reader.ReadToEnd());
            if (!Failing) lock (Batches) Batches.Add(batch);
        }
        context.Response.StatusCode = Failing ? 500 : 204;
        context.Response.Close();
    }

    internal static T Ui<T>(Func<T> action) => (T)ui.Invoke(action);

    internal static Form Show(Form form) => Ui(() => { form.Show(); return form; });

    /// <summary>Sends what is queued and returns every event the listener has kept.</summary>
    internal static List<JObject> Events()
    {
        Client.Send();
        lock (Batches) return Batches.SelectMany(b => b["events"]!.Cast<JObject>()).ToList();
    }

    /// <summary>The first event that matches, waited for up to five seconds.</summary>
    internal static JObject Wait(string name, Func<JObject, bool> match)
    {
        for (int i = 0; i < 50; i++, Thread.Sleep(100))
        {
            var found = Events().FirstOrDefault(e => (string?)e["name"] == name && match(e));
            if (found != null) return found;
        }
        throw new Xunit.Sdk.XunitException($"no {name} event arrived");
    }

    /// <summary>Hands a message to a filter of the kind that Setup installs, on the UI thread.</summary>
    internal static void Filter(Control target, int msg, int wParam, int x, int y)
    {
        var filter = (IMessageFilter)Activator.CreateInstance(
            typeof(ModeMetrics).Assembly.GetType("Mode.Metrics.WinForms.FormsCapture+ClickFilter")!, nonPublic: true)!;
        Ui(() =>
        {
            var m = Message.Create(target.Handle, msg, (IntPtr)wParam, (IntPtr)((y << 16) | (x & 0xFFFF)));
            return filter.PreFilterMessage(ref m);
        });
    }

    /// <summary>The click events whose path starts with the window id.</summary>
    internal static List<JObject> Clicks(string window) =>
        Events().Where(e => (string?)e["name"] == Names.Click && (string?)e["element"]!["path"]![0]!["type"] == window).ToList();

    internal static string[] Path(JObject click) =>
        click["element"]!["path"]!.Select(p => $"{p["type"]}:{p["name"]}").ToArray();
}
