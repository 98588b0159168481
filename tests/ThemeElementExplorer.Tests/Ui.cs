using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using VallaVio.Shared.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThemeElementExplorer.Tests;

/// <summary>
/// Drives real controls on the test's thread: pumps the message loop and raises the input a user would.
/// </summary>
static class Ui
{
    public static void Pump(Func<bool> until, int timeoutMs = 20000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!until())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out waiting for the UI");
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
        Application.DoEvents();
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner);

    /// <summary>Calls a protected On... method of a control, as the message loop would.</summary>
    public static void Raise(Control control, string method, EventArgs args)
    {
        for (Type? t = control.GetType(); t != null; t = t.BaseType)
        {
            MethodInfo? m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (m != null)
            {
                m.Invoke(control, [args]);
                return;
            }
        }
        throw new MissingMethodException(method);
    }

    public static void Mouse(Control control, string method, MouseButtons buttons, int x, int y, int clicks = 1) =>
        Raise(control, method, new MouseEventArgs(buttons, clicks, x, y, 0));

    /// <summary>Real X input through xdotool, e.g. "keydown ctrl click 1 keyup ctrl" at a control's point.</summary>
    public static void X(Control control, System.Drawing.Point at, string actions, Func<bool> until)
    {
        System.Drawing.Point p = control.PointToScreen(at);
        using Process xdotool = Process.Start(new ProcessStartInfo("xdotool", $"mousemove --sync {p.X} {p.Y} {actions}") { UseShellExecute = false })!;
        xdotool.WaitForExit();
        Stopwatch settle = Stopwatch.StartNew();
        Pump(() => settle.ElapsedMilliseconds > 150 && until(), 5000);
    }

    /// <summary>Top of the node's row in client coordinates, found by hit testing down the middle.</summary>
    public static int RowY(PineappleTreeView tree, PineappleTreeNode node)
    {
        for (int y = 0; y < tree.ClientSize.Height; y++)
            if (tree.GetNodeAt(tree.ClientSize.Width / 2, y) == node)
                return y;
        return -1;
    }

    public static Form Show(Control control, int width = 400, int height = 300)
    {
        Form form = new() { ClientSize = new System.Drawing.Size(width, height) };
        control.Dock = DockStyle.Fill;
        form.Controls.Add(control);
        form.Show();
        Application.DoEvents();
        return form;
    }
}
