/*
 * Entry point. It enables visual styles and GDI text rendering, then runs MainForm.
 */
using System;
using System.Windows.Forms;

namespace ThemeElementExplorer;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
