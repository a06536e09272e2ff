/*
 * Drives the WinForms library end to end through the shared Session. Forms are shown on its UI
 * thread, clicks are handed to a click filter as raw messages, and the assertions read events back
 * from the batches the local listener kept. Session.Wait and Events flush the queue themselves, so
 * the tests do not wait on the five-second timer. The shared settings a test changes,
 * ModeClient.Current and the listener's failure mode, are put back before that test ends.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Mode.Metrics.WinForms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mode.Metrics.Tests;

public class MetricsTests
{
    /// <summary>
    /// These are the Win32 ids for left-button-up and key-up and the space key's virtual-key code,
    /// which Session.Filter packs into a raw message.
    /// </summary>
    private const int WmLButtonUp = 0x0202, WmKeyUp = 0x0101, VkSpace = 32;

    [Fact]
    public void Setup_ArgumentErrorsReachTheCaller_ASecondCallReturnsTheRunningClient()
    {
        var running = Session.Client;
        var options = new ModeOptions { Address = new Uri("http://127.0.0.1:1/") };
        var current = typeof(ModeClient).GetProperty(nameof(ModeClient.Current))!;
        // Clearing Current makes each Setup below check its arguments instead of returning the
        // running client. The finally block restores the shared client for the later tests.
        current.SetValue(null, null);
        try
        {
            Assert.Throws<ArgumentException>(() => ModeMetrics.Setup("", "key", options));
            Assert.Throws<ArgumentException>(() => ModeMetrics.Setup("app", " ", options));
            Assert.Throws<ArgumentException>(() => ModeMetrics.Setup("app", "key", null!));
            Assert.Throws<ArgumentException>(() => ModeMetrics.Setup("app", "key", new ModeOptions()));
        }
        finally { current.SetValue(null, running); }
        Assert.Same(running, ModeMetrics.Setup("other", "other", options));
    }

    [Fact]
    public void Forms_TrackedFromIdle_ReportOpenedWithSizesAndClosed()
    {
        var form = Session.Show(new Form { Name = "TrackedForm", Text = "Tracked", ClientSize = new Size(320, 200) });
        var opened = Session.Wait(Names.WindowOpened, e => (string?)e["window"] == "TrackedForm");
        Assert.Equal("Tracked", (string?)opened["title"]);
        Assert.Equal("Form", (string?)opened["type"]);
        Assert.Equal(1.0, (double)opened["scale"]!);
        // The viewport width equals the form's 320-pixel client width. The screen width is read on
        // the UI thread for comparison.
        Assert.Equal(320, (int)opened["viewport"]!["width"]!);
        Assert.Equal(Session.Ui(() => Screen.PrimaryScreen.Bounds.Width), (int)opened["screen"]!["width"]!);

        Session.Ui(() => { form.Close(); return 0; });
        Session.Wait(Names.WindowClosed, e => (string?)e["window"] == "TrackedForm");
    }

    [Fact]
    public void MouseClick_OnAButton_ReportsItsElementAndClientCoordinates()
    {
        var button = new Button { Name = "saveButton", Text = "&Save && close", Location = new Point(5, 5) };
        var panel = new Panel { Name = "panel1", Location = new Point(10, 10), Size = new Size(200, 100) };
        panel.Controls.Add(button);
        var form = new Form { Name = "ClickForm" };
        form.Controls.Add(panel);
        Session.Show(form);

        // The button receives the click at (3, 4), and the event reports (18, 19). That adds the
        // button's (5, 5) offset in the panel and the panel's (10, 10) offset in the form.
        Session.Filter(button, WmLButtonUp, 0, 3, 4);
        var click = Session.Wait(Names.Click, e => (string?)e["element"]!["name"] == "saveButton");
        Assert.Equal("button", (string?)click["element"]!["role"]);
        Assert.Equal("Button", (string?)click["element"]!["type"]);
        // The single ampersand is a mnemonic and is dropped, while the doubled one stays as one
        // literal ampersand.
        Assert.Equal("Save & close", (string?)click["element"]!["text"]);
        Assert.Equal(["ClickForm:", "Panel:panel1"], Session.Path(click));
        Assert.Equal((18, 19, "mouse"), ((int)click["x"]!, (int)click["y"]!, (string?)click["pointer"]));
    }

    [Fact]
    public void KeyboardClick_SpaceOnTheFocusedButton_ReportsItsCentre()
    {
        var button = new Button { Name = "okButton", Text = "OK", Location = new Point(20, 30), Size = new Size(80, 24) };
        var form = new Form { Name = "KeyForm" };
        form.Controls.Add(button);
        Session.Show(form);
        // This polls up to fifty times, 100 ms apart, until the button holds focus, because a
        // keyboard click targets the focused button.
        for (int i = 0; i < 50 && !Session.Ui(() => { form.Activate(); button.Focus(); return button.Focused; }); i++) Thread.Sleep(100);

        Session.Filter(button, WmKeyUp, VkSpace, 0, 0);
        var click = Session.Wait(Names.Click, e => (string?)e["element"]!["name"] == "okButton");
        // The key-up carries no position, so the centre is reported: (20 + 80 / 2, 30 + 24 / 2) =
        // (60, 42).
        Assert.Equal((60, 42, "keyboard"), ((int)click["x"]!, (int)click["y"]!, (string?)click["pointer"]));
    }

    [Fact]
    public void StripItems_ReportMenuItemAndSwitchRoles_WithThePathThroughStripAndOwners()
    {
        var exit = new ToolStripMenuItem { Name = "exitMenuItem", Text = "E&xit" };
        var file = new ToolStripMenuItem { Name = "fileMenuItem", Text = "&File" };
        file.DropDownItems.Add(exit);
        var menu = new MenuStrip { Name = "menuStrip1" };
        menu.Items.Add(file);
        var bold = new ToolStripButton { Name = "boldButton", Text = "Bold", CheckOnClick = true };
        var tools = new ToolStrip { Name = "toolStrip1" };
        tools.Items.Add(bold);
        var form = new Form { Name = "StripForm" };
        form.Controls.AddRange([tools, menu]);
        Session.Show(form);

        // The drop-down is opened first so the exit item has bounds. The centre of those bounds is
        // then sent to the drop-down itself.
        var item = Session.Ui(() => { file.ShowDropDown(); return exit.Bounds; });
        Session.Filter(file.DropDown, WmLButtonUp, 0, item.X + item.Width / 2, item.Y + item.Height / 2);
        var menuClick = Session.Wait(Names.Click, e => (string?)e["element"]!["name"] == "exitMenuItem");
        Assert.Equal(("menuitem", "Exit"), ((string?)menuClick["element"]!["role"], (string?)menuClick["element"]!["text"]));
        Assert.Equal(["StripForm:", "MenuStrip:menuStrip1", "ToolStripMenuItem:fileMenuItem"], Session.Path(menuClick));

        // The drop-down is closed before the tool strip is clicked. The bold button has
        // CheckOnClick set, and the expected role is switch.
        var button = Session.Ui(() => { file.HideDropDown(); return bold.Bounds; });
        Session.Filter(tools, WmLButtonUp, 0, button.X + button.Width / 2, button.Y + button.Height / 2);
        var switchClick = Session.Wait(Names.Click, e => (string?)e["element"]!["name"] == "boldButton");
        Assert.Equal("switch", (string?)switchClick["element"]!["role"]);
        Assert.Equal(["StripForm:", "ToolStrip:toolStrip1"], Session.Path(switchClick));
    }

    [Fact]
    public void Delivery_QuitSendsTheQueueAsABatchBeforeItReturns()
    {
        Session.Ui(() => { Session.Client.Quit(); return 0; });
        JObject last;
        // Quit sends on the calling thread, so by the time it returns the last kept batch already
        // ends with session_end.
        lock (Session.Batches) last = Session.Batches.Last();
        Assert.Equal(("tests", "test-key"), ((string?)last["app"], (string?)last["key"]));
        Assert.Equal(Names.SessionEnd, (string?)last["events"]!.Last()["name"]);
        var start = Session.Events().First();
        Assert.Equal((Names.SessionStart, "winforms"), ((string?)start["name"], (string?)start["framework"]));
    }

    [Fact]
    public void Delivery_AFailedBatchStaysQueuedForTheNextTry()
    {
        // While Failing is set, the listener answers 500, so Send stops and leaves the lock event
        // queued. Events then resends it after the listener has recovered, and exactly one copy is
        // kept.
        Session.Failing = true;
        Session.Client.SystemEvent(Names.SystemLock);
        Session.Client.Send();
        Session.Failing = false;
        Assert.Single(Session.Events(), e => (string?)e["name"] == Names.SystemLock);
    }

    [Fact]
    public void Describe_GivesEachControlKindItsRole_TextOnlyForButtonsAndLinks()
    {
        Session.Ui(() =>
        {
            var form = new Form { Name = "RoleForm" };
            (Control Control, string? Role)[] kinds =
            [
                (new TextBox { Text = "secret" }, "textbox"), (new NumericUpDown(), "textbox"), (new CheckBox { Text = "c" }, "checkbox"),
                (new RadioButton(), "radio"), (new Button { Text = "b" }, "button"), (new LinkLabel { Text = "l" }, "link"),
                (new ComboBox(), "select"), (new DateTimePicker(), "select"), (new ListBox(), "list"), (new TreeView(), "list"),
                (new TrackBar(), "slider"), (new Label { Text = "x" }, null), (new Panel(), null),
            ];
            foreach (var (control, role) in kinds)
            {
                var info = FormsCapture.Describe(control, null, form);
                Assert.Equal(role, info?.Role);
                if (info == null) continue;
                Assert.Equal(role == "textbox", info.Field);
                // CheckBox and RadioButton derive from ButtonBase, so their text is reported,
                // while the text box's content is never expected.
                Assert.Equal(control is ButtonBase or LinkLabel ? control.Text : null, info.Text);
            }
            return 0;
        });
    }

    [Fact]
    public void Tabs_AHeaderIsItsOwnElementUnderItsTabControl_EmptyFormOrPageAreaReportsNothing()
    {
        var tabs = new TabControl { Name = "tabControl1", Location = new Point(10, 10), Size = new Size(200, 150) };
        var first = new TabPage { Name = "tabPage1", Text = "First" };
        tabs.TabPages.AddRange([first, new TabPage { Name = "tabPage2", Text = "&Second" }]);
        var form = new Form { Name = "TabForm", ClientSize = new Size(300, 200) };
        form.Controls.Add(tabs);
        Session.Show(form);

        // Three clicks are sent. The first hits empty form space right of the tab control, which
        // spans x 10 to 210, and the second hits a blank spot on the first page. The third hits
        // the centre of the second tab's header, and only this one should yield an event.
        Session.Filter(form, WmLButtonUp, 0, 250, 100);
        Session.Filter(first, WmLButtonUp, 0, 50, 50);
        var header = Session.Ui(() => tabs.GetTabRect(1));
        Session.Filter(tabs, WmLButtonUp, 0, header.X + header.Width / 2, header.Y + header.Height / 2);

        // Clicks keeps events whose first path entry is TabForm. The header is reported as the
        // TabPage itself, with its mnemonic ampersand removed.
        var click = Assert.Single(Session.Clicks("TabForm"));
        Assert.Equal(("TabPage", "tab", "Second", "tabPage2"),
            ((string?)click["element"]!["type"], (string?)click["element"]!["role"], (string?)click["element"]!["text"], (string?)click["element"]!["name"]));
        Assert.Equal(["TabForm:", "TabControl:tabControl1"], Session.Path(click));
    }
}
