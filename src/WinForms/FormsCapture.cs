using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Mode.Metrics.Windows;

namespace Mode.Metrics.WinForms;

/// <summary>
/// Observes clicks and keystrokes by pre-filtering window messages, then
/// hit-tests the control under the pointer. Forms are tracked from the
/// application's Idle event.
/// </summary>
internal static class FormsCapture
{
    /// <summary>
    /// Set once by Install and shared by the filter, the Idle handler and the form handlers.
    /// </summary>
    private static ModeClient? client;
    private static FormsPlatform? platform;
    /// <summary>
    /// Holds every open form until its FormClosed runs, so each form is reported as opened only
    /// once. Locked on each use, as a form shown on another UI thread is removed on that thread.
    /// </summary>
    private static readonly HashSet<Form> tracked = [];

    internal static void Install(ModeClient c, FormsPlatform p)
    {
        client = c;
        platform = p;

        Application.AddMessageFilter(new ClickFilter());
        Application.Idle += (_, _) => Guard(OnIdle);
        Application.ApplicationExit += (_, _) => c.Quit();
        ThreadExceptions.Install(c);
    }

    /// <summary>
    /// Capture must never throw into the message loop or the Idle event; any failure is dropped.
    /// </summary>
    internal static void Guard(Action action)
    {
        try { action(); }
        catch { }
    }

    /// <summary>
    /// Starts tracking every visible open form not yet seen, and keeps the
    /// thread exception handler chained.
    /// </summary>
    private static void OnIdle()
    {
        // Copied first because Track can raise events that change the open form collection while
        // it is enumerated.
        foreach (var f in Application.OpenForms.Cast<Form>().ToArray())
        {
            bool seen;
            lock (tracked) seen = tracked.Contains(f);
            if (f.Visible && !f.IsDisposed && !seen) Track(f);
        }
        // Re-run on every idle so a thread exception handler the host adds after setup is still
        // chained.
        ThreadExceptions.Rechain();
    }

    private static string Id(Form f) => Desktop.WindowId(f, f.Name);

    private static void Track(Form f)
    {
        if (client == null) return;
        var c = client;
        // Added before the events are hooked so a re-entrant Idle does not track the form twice.
        lock (tracked) tracked.Add(f);
        f.Activated += (_, _) => { platform?.Read(f); c.WindowFocused(f, Id(f)); };
        f.Deactivate += (_, _) => c.WindowBlurred(f, Id(f));
        // Only the active form updates the sizes, so a resize in a background form does not
        // replace the viewport of the one in use.
        f.Resize += (_, _) => { if (Form.ActiveForm == f) platform?.Read(f); };
        f.FormClosed += (_, _) => { lock (tracked) tracked.Remove(f); c.WindowClosed(f, Id(f)); };

        platform?.Read(f);
        c.WindowOpened(f, Id(f), f.Text, f.GetType().Name, f.GetType().FullName);
        // A form already active when first seen gets no Activated event, so focus is reported
        // here.
        if (Form.ActiveForm == f) c.WindowFocused(f, Id(f));
    }

    /// <summary>
    /// Reports a left-button release over a recognized control, tab or tool
    /// strip item, tagged as mouse, touch or pen from the message's extra info.
    /// </summary>
    private static void Pointer(IntPtr hwnd, int x, int y)
    {
        // Resolves child windows without a control of their own to the nearest owning control; a
        // null result means the window is not part of this process's WinForms tree.
        var control = Control.FromChildHandle(hwnd);
        if (client == null || control == null) return;

        NativePoint p = new() { X = x, Y = y };
        // The message coordinates are relative to the window that received it, not to the control
        // found.
        if (!ClientToScreen(hwnd, ref p)) return;
        var screen = new System.Drawing.Point(p.X, p.Y);

        long info = GetMessageExtraInfo().ToInt64();
        // Pen and touch input put a fixed signature in the upper bits of the extra info, with bit
        // 0x80 set for touch; anything else counts as a mouse.
        string pointer = (info & 0xFFFFFF00) == 0xFF515700
            ? ((info & 0x80) != 0 ? "touch" : "pen")
            : "mouse";

        ElementInfo? element;
        Form? form;
        if (control is ToolStrip strip)
        {
            var item = strip.GetItemAt(strip.PointToClient(screen));
            if (item == null) return;
            (element, form) = DescribeItem(item);
        }
        else
        {
            var target = Target(control, screen);
            if (target == null) return;
            // A control not yet placed on a form falls back to the active form.
            form = target.Value.Control.FindForm() ?? Form.ActiveForm;
            element = form == null ? null : Describe(target.Value.Control, target.Value.Tab, form);
        }
        if (element == null || form == null) return;

        Report(element, form, screen, pointer);
    }

    /// <summary>
    /// A Space or Enter release on a focused button is reported as a keyboard
    /// click at the button's centre.
    /// </summary>
    private static void Key(IntPtr hwnd)
    {
        // Only a button that has focus counts, so a key released after focus has moved elsewhere
        // is ignored.
        if (client == null || Control.FromChildHandle(hwnd) is not ButtonBase button || !button.Focused) return;
        var form = button.FindForm();
        if (form == null) return;
        var element = Describe(button, null, form);
        if (element == null) return;

        // Keyboard clicks have no pointer position, so the button's centre stands in for it.
        var screen = button.PointToScreen(new System.Drawing.Point(button.Width / 2, button.Height / 2));
        Report(element, form, screen, "keyboard");
    }

    private static void Report(ElementInfo info, Form form, System.Drawing.Point screen, string pointer)
    {
        var local = form.PointToClient(screen);
        // Same scaling as the platform's viewport, so click coordinates and viewport size share
        // one unit.
        double d = form.DeviceDpi > 0 ? form.DeviceDpi / 96.0 : 1.0;
        client?.Click(info, (int)Math.Round(local.X / d), (int)Math.Round(local.Y / d), pointer);
    }

    /// <summary>The control to describe, and its tab if the pointer was on one.</summary>
    private static (Control Control, TabPage? Tab)? Target(Control? control, System.Drawing.Point screen)
    {
        var c = control;
        // Walks at most eight ancestors looking for a recognized control; it stops at the form so
        // a click on empty form area reports nothing.
        for (int guard = 0; c != null && guard < 8; guard++, c = c.Parent)
        {
            if (c is Form) return null;
            if (c is TabControl tabs)
            {
                var inner = tabs.PointToClient(screen);
                for (int i = 0; i < tabs.TabCount; i++)
                    if (tabs.GetTabRect(i).Contains(inner)) return (tabs, tabs.TabPages[i]);
                // A click in a tab control's page area but not on a tab header reports nothing.
                return null;
            }
            // Checked after the tab test so a tab control's headers win over any role it might
            // have.
            if (Role(c) != null) return (c, null);
        }
        return null;
    }

    private static string? Role(Control c) => c switch
    {
        TextBoxBase or UpDownBase => "textbox",
        CheckBox => "checkbox",
        RadioButton => "radio",
        ButtonBase => "button",
        LinkLabel => "link",
        ComboBox or DateTimePicker or MonthCalendar => "select",
        ListBox or ListView or TreeView or DataGridView => "list",
        TrackBar => "slider",
        _ => null,
    };

    internal static ElementInfo? Describe(Control control, TabPage? tab, Form form)
    {
        // A tab is described with its own name and text, with the tab control added to the path as
        // its parent.
        var role = tab != null ? "tab" : Role(control);
        if (role == null) return null;
        var named = tab ?? control;

        var info = new ElementInfo
        {
            Type = named.GetType().Name,
            Role = role,
            Field = role == "textbox",
            Name = string.IsNullOrWhiteSpace(named.Name) ? null : named.Name,
            Label = string.IsNullOrWhiteSpace(named.AccessibleName) ? null : named.AccessibleName,
        };
        // Text is kept only for buttons, links and tabs; text box contents are never copied.
        if (tab != null || control is ButtonBase or LinkLabel) info.Text = StripMnemonics(named.Text);

        var path = new List<(string, string?)>();
        // Parents are inserted at the front, so the path runs from the outermost container to the
        // nearest one.
        for (Control? p = control.Parent; p != null && p is not Form; p = p.Parent)
            path.Insert(0, (p.GetType().Name, string.IsNullOrWhiteSpace(p.Name) ? null : p.Name));
        if (tab != null) path.Add((control.GetType().Name, string.IsNullOrWhiteSpace(control.Name) ? null : control.Name));
        // The window id always comes first, ahead of every container.
        path.Insert(0, (Desktop.WindowId(form, form.Name), null));
        info.Path = path;
        return info;
    }

    /// <summary>
    /// Menu bars and tool strips: menu items, buttons, drop-down buttons and
    /// link labels, with the path through the owning strip and menus.
    /// </summary>
    private static (ElementInfo? Info, Form? Form) DescribeItem(ToolStripItem item)
    {
        var role = item switch
        {
            ToolStripMenuItem => "menuitem",
            ToolStripButton b => b.CheckOnClick ? "switch" : "button",
            ToolStripDropDownItem => "button",
            ToolStripLabel { IsLink: true } => "link",
            _ => null,
        };
        if (role == null) return (null, null);

        // Owner items, outermost first.
        var chain = new List<ToolStripItem>();
        // Follows owner items up to the top-level menu item, whose owner is the strip shown on the
        // form.
        for (ToolStripItem? p = item.OwnerItem; p != null; p = p.OwnerItem) chain.Insert(0, p);

        // A drop-down item's own owner is a drop-down window, not on the form, so the outermost
        // owner item's strip is used.
        var strip = chain.FirstOrDefault()?.Owner ?? item.Owner;
        var form = strip?.FindForm() ?? Form.ActiveForm;
        if (form == null) return (null, null);

        var path = new List<(string, string?)> { (Desktop.WindowId(form, form.Name), null) };
        if (strip != null) path.Add((strip.GetType().Name, string.IsNullOrWhiteSpace(strip.Name) ? null : strip.Name));
        foreach (var owner in chain)
            path.Add((owner.GetType().Name, string.IsNullOrWhiteSpace(owner.Name) ? null : owner.Name));

        return (new ElementInfo
        {
            Type = item.GetType().Name,
            Role = role,
            Text = StripMnemonics(item.Text),
            Name = string.IsNullOrWhiteSpace(item.Name) ? null : item.Name,
            Label = string.IsNullOrWhiteSpace(item.AccessibleName) ? null : item.AccessibleName,
            Path = path,
        }, form);
    }

    /// <summary>
    /// Removes WinForms mnemonic ampersands from the text, keeping each
    /// escaped &amp;&amp; as a single &amp;.
    /// </summary>
    private static string? StripMnemonics(string? s) => s?.Replace("&&", "\x01").Replace("&", "").Replace('\x01', '&');

    private sealed class ClickFilter : IMessageFilter
    {
        private const int WmLButtonUp = 0x0202;
        private const int WmKeyUp = 0x0101;
        private const int VkSpace = 32;
        private const int VkReturn = 13;

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == WmLButtonUp)
            {
                var hwnd = m.HWnd;
                long lp = m.LParam.ToInt64();
                // The coordinates are signed 16-bit values, so a position left of or above the
                // window stays negative.
                Guard(() => Pointer(hwnd, (short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
            }
            else if (m.Msg == WmKeyUp && (m.WParam.ToInt64() == VkSpace || m.WParam.ToInt64() == VkReturn))
            {
                var hwnd = m.HWnd;
                Guard(() => Key(hwnd));
            }
            // Always false, so every message still reaches its control unchanged.
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(IntPtr hWnd, ref NativePoint point);

    /// <summary>Extra information of the current message; pen and touch input carry a signature in it.</summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetMessageExtraInfo();
}

/// <summary>
/// Chains a handler onto the thread context's single-slot exception handler,
/// found by reflection. The slot is re-read on idle, so a handler the host sets
/// later is kept as the previous one. Best-effort: depends on the framework's
/// internal layout.
/// </summary>
internal static class ThreadExceptions
{
    private static readonly System.Threading.ThreadExceptionEventHandler ours = OnThreadException;
    private static ModeClient? client;
    private static System.Func<Delegate?>? read;
    private static System.Threading.ThreadExceptionEventHandler? previous;

    internal static void Install(ModeClient c)
    {
        client = c;
        try
        {
            var type = typeof(Application).GetNestedType("ThreadContext", System.Reflection.BindingFlags.NonPublic);
            var fromCurrent = type?.GetMethod("FromCurrent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, []);
            var field = type?.GetField("_threadExceptionHandler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Stops without chaining if the internal type, method or field is absent or has
            // another type.
            if (fromCurrent == null || field == null || field.FieldType != typeof(System.Threading.ThreadExceptionEventHandler)) return;
            read = () => field.GetValue(fromCurrent.Invoke(null, null)) as Delegate;
            Rechain();
        }
        catch { read = null; }
    }

    internal static void Rechain()
    {
        if (read == null) return;
        var current = read();
        // Already in the invocation list: adding again would call this handler twice per
        // exception.
        if (current != null && current.GetInvocationList().Contains(ours)) return;
        // The handler found in the slot is kept so exceptions still reach it after ours is added.
        previous = current as System.Threading.ThreadExceptionEventHandler;
        Application.ThreadException += ours;
    }

    private static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
    {
        FormsCapture.Guard(() => client?.DispatcherException(e.Exception));

        // Another handler shares the slot with ours and answers the exception.
        var latest = read?.Invoke();
        // More than one delegate in the slot means a host handler is combined with ours and is
        // already being called, so calling the kept one again would handle the exception twice.
        if (latest != null && latest.GetInvocationList().Length > 1) return;

        if (previous != null)
        {
            previous(sender, e);
            return;
        }

        // No other handler: show the standard exception dialog.
        if (!SystemInformation.UserInteractive) return;
        using var dialog = new ThreadExceptionDialog(e.Exception);
        var result = dialog.ShowDialog();
        if (result == DialogResult.Abort)
        {
            Application.Exit();
            // Forces the process to end if Exit alone leaves it running.
            Environment.Exit(0);
        }
        else if (result == DialogResult.Yes && e.Exception is System.ComponentModel.WarningException warning)
        {
            Help.ShowHelp(null, warning.HelpUrl, warning.HelpTopic);
        }
    }
}
