using System.Linq;
using System.Windows.Forms;
using VallaVio.Shared.Controls;
using Xunit;

namespace ThemeElementExplorer.Tests;

public class MainFormTests
{
    [Fact]
    public void ScanListsTheDefinedClassesWithPartsAndStates()
    {
        using MainForm form = new();
        form.Show();
        PineappleTreeView tree = Ui.Field<PineappleTreeView>(form, "ptvElements");
        Ui.Pump(() => tree.Enabled);

        string[] classes = tree.Nodes.Select(n => n.Text).ToArray();
        Assert.Contains("BUTTON", classes);
        Assert.Contains("TREEVIEW", classes);
        Assert.True(tree.Nodes.All(n => n.IsCollapsed));
    }
}
