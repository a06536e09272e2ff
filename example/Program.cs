/*
 * Starts the metrics library against the server address given as the first command-line argument,
 * then runs one form holding a menu, a tool strip, two tabs and a control of each kind. Setup runs
 * before Application.Run, so the client exists before the first window is shown. Every control
 * gets a Name because the events report names as element and window ids.
 */
using System;
using System.Windows.Forms;
using Mode.Metrics;
using Mode.Metrics.WinForms;

namespace Mode.Metrics.Example;

/// <summary>One form with a control of each kind the library recognises. Usage: Example.exe SERVER_ADDRESS</summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The app id and key are passed as written, and args[0] supplies the server address.
        ModeMetrics.Setup("example", "example-key", new ModeOptions { Address = new Uri(args[0]) });
        Application.Run(new MainForm());
    }
}

internal sealed class MainForm : Form
{
    public MainForm()
    {
        var fileToolStripMenuItem = new ToolStripMenuItem { Name = "fileToolStripMenuItem", Text = "&File" };
        var exitToolStripMenuItem = new ToolStripMenuItem { Name = "exitToolStripMenuItem", Text = "E&xit" };
        exitToolStripMenuItem.Click += (_, _) => Application.Exit();
        fileToolStripMenuItem.DropDownItems.Add(exitToolStripMenuItem);
        var menuStrip1 = new MenuStrip { Name = "menuStrip1" };
        menuStrip1.Items.Add(fileToolStripMenuItem);

        var toolStrip1 = new ToolStrip { Name = "toolStrip1" };
        toolStrip1.Items.Add(new ToolStripButton { Name = "boldToolStripButton", Text = "&Bold", CheckOnClick = true });

        var tabControl1 = new TabControl { Name = "tabControl1", Left = 10, Top = 60, Width = 360, Height = 190 };
        var tabPage1 = new TabPage { Name = "tabPage1", Text = "General" };
        var tabPage2 = new TabPage { Name = "tabPage2", Text = "Advanced" };
        tabControl1.TabPages.AddRange([tabPage1, tabPage2]);

        var button1 = new Button { Name = "button1", Text = "&Open second form", Left = 10, Top = 10, Width = 150 };
        // Each click shows a new form named SecondForm, so its window events carry that name
        // rather than the type name Form that an unnamed window falls back to.
        button1.Click += (_, _) => new Form { Name = "SecondForm", Text = "Second form" }.Show();
        tabPage1.Controls.AddRange(
        [
            button1,
            new CheckBox { Name = "checkBox1", Text = "Check box", Left = 10, Top = 45 },
            new RadioButton { Name = "radioButton1", Text = "Radio button", Left = 10, Top = 75 },
            new TextBox { Name = "textBox1", Left = 180, Top = 10, Width = 150 },
            new LinkLabel { Name = "linkLabel1", Text = "Link label", Left = 180, Top = 45 },
            new ComboBox { Name = "comboBox1", Left = 180, Top = 75, Width = 150 },
        ]);

        Name = "MainForm";
        Text = "Mode.Metrics example";
        ClientSize = new System.Drawing.Size(380, 260);
        // The menu strip is last in the collection, so it docks first and takes the top edge, and
        // the tool strip docks beneath it. The tab control's Top of 60 leaves room for both
        // strips.
        Controls.AddRange([tabControl1, toolStrip1, menuStrip1]);
        MainMenuStrip = menuStrip1;
    }
}
