/*
 * UI tests of the theme explorer's main form. Open shows the form, adds an optional Shown handler
 * first and hands out the element tree. The first test checks the scan-time state inside Shown,
 * then the tree's classes, parts and states after Open returns. The other two right-click a row
 * and check whether the Copy creation code item is enabled and what it puts on the clipboard.
 * Private controls are reached by their field names.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VallaVio.Shared.Controls;
using Xunit;

namespace ThemeElementExplorer.Tests;

public class MainFormTests
{
    static MainForm Open(out PineappleTreeView tree, System.EventHandler? whileScanning = null)
    {
        MainForm form = new();
        // Subscribed before Show, so the handler sees the form as it is first shown. Adding a null
        // handler leaves the event unchanged.
        form.Shown += whileScanning;
        form.Show();
        PineappleTreeView view = tree = Ui.Field<PineappleTreeView>(form, "ptvElements");
        Ui.Pump(() => view.Enabled);
        return form;
    }

    static ToolStripMenuItem RightClickMenu(MainForm form, PineappleTreeView tree, PineappleTreeNode node)
    {
        // Aims two pixels into the node's row at x 100. The right-button press there is what makes
        // the node the tree's selection.
        int y = Ui.RowY(tree, node) + 2;
        Ui.Mouse(tree, "OnMouseDown", MouseButtons.Right, 100, y);
        // The menu is opened at the same point, and pending messages are run, before the item's
        // Enabled state is read.
        Ui.Field<ContextMenuStrip>(form, "contextMenuStrip").Show(tree, new Point(100, y));
        Application.DoEvents();
        return Ui.Field<ToolStripMenuItem>(form, "miCopyCreationCode");
    }

    [Fact]
    public void ScanListsTheDefinedClassesWithPartsAndStates()
    {
        string? scanning = null;
        using MainForm form = Open(out PineappleTreeView tree, (sender, _) =>
        {
            ProgressBar bar = Ui.Field<ProgressBar>(sender!, "progressBar");
            Assert.True(bar.Visible && bar.Style == ProgressBarStyle.Marquee);
            Assert.False(Ui.Field<ToolStrip>(sender!, "toolStrip").Enabled);
            scanning = Ui.Field<Label>(sender!, "lblProgress").Text;
        });

        // The label text was captured inside Shown, so the lines below compare scan-time state
        // with the state after Open returned.
        Assert.Equal("Scanning Theme Classes...", scanning);
        Assert.True(Ui.Field<ToolStrip>(form, "toolStrip").Enabled);
        Assert.False(Ui.Field<ProgressBar>(form, "progressBar").Visible);
        string[] classes = tree.Nodes.Select(n => n.Text).ToArray();
        Assert.Contains("BUTTON", classes);
        Assert.Contains("TREEVIEW", classes);
        Assert.True(tree.Nodes.All(n => n.IsCollapsed));

        PineappleTreeNode pushButton = tree.Nodes.First(n => n.Text == "BUTTON").Nodes[0];
        Assert.Equal("BP_PUSHBUTTON (1)", pushButton.Text);
        StyleElementNode normal = pushButton.Nodes.OfType<StyleElementNode>().Single(n => n.Text == "PBS_NORMAL (1)");
        // Only the <default> (0) state row gets backlight 0; the PBS_NORMAL row has -1, which is
        // none.
        Assert.Equal(-1, normal.BacklightColorIndex);
        Assert.Equal(0, pushButton.Nodes.OfType<StyleElementNode>().Single(n => n.Text == "<default> (0)").BacklightColorIndex);
        Assert.Equal(3, normal.Subitems.Count);
    }

    [Fact]
    public void CopyCreationCodeOnAStateRow()
    {
        using MainForm form = Open(out PineappleTreeView tree);
        PineappleTreeNode button = tree.Nodes.First(n => n.Text == "BUTTON");
        button.Expand();
        button.Nodes[0].Expand();
        StyleElementNode state = button.Nodes[0].Nodes.OfType<StyleElementNode>().Single(n => n.Text == "PBS_HOT (2)");
        Application.DoEvents();

        Ui.Mouse(tree, "OnMouseMove", MouseButtons.None, 100, Ui.RowY(tree, state) + 2);
        // The tooltip's part and state numbers match the bracketed ids in the row texts:
        // BP_PUSHBUTTON (1) and PBS_HOT (2).
        Assert.Equal("Class: BUTTON\nPart: 1\nState: 2", Ui.Field<ToolTip>(tree, "toolTip").GetToolTip(tree));

        ToolStripMenuItem item = RightClickMenu(form, tree, state);
        Assert.Same(state, tree.SelectedNode);
        Assert.True(item.Enabled);
        item.PerformClick();
        // The copied code uses the same class, part and state ids as the tooltip.
        Assert.Equal("new VisualStyleRenderer(\"BUTTON\", 1, 2)", Clipboard.GetText());
    }

    [Fact]
    public void CopyCreationCodeIsOffOnAClassRow()
    {
        using MainForm form = Open(out PineappleTreeView tree);
        PineappleTreeNode edit = tree.Nodes.First(n => n.Text == "EDIT");

        ToolStripMenuItem item = RightClickMenu(form, tree, edit);
        Assert.Same(edit, tree.SelectedNode);
        // A class row has no part or state, and the item stays disabled there.
        Assert.False(item.Enabled);
    }
}
