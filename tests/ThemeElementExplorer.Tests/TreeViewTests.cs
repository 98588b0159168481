/*
 * Exercises the tree view inside a form. Each test starts from two open roots: Alpha with two
 * children and Beta with one. Mouse, key, drag and paint handlers are called directly rather than
 * through real input. Key invokes the protected ProcessCmdKey by reflection, and private fields
 * are read by name. The tests cover autosize columns and row heights, collapsing, keyboard
 * walking, the three selection modes, grouped checkboxes, label editing, drag and drop bands,
 * header clicks and resizing, sorting, searching, scrolling into view and clearing.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VallaVio.Shared.Controls;
using Xunit;

namespace ThemeElementExplorer.Tests;

public class TreeViewTests: System.IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh tree, form and node
    /// set. Dispose closes the form afterwards.
    /// </summary>
    readonly PineappleTreeView tree = new();
    readonly Form form;
    readonly PineappleTreeNode a, a1, a2, b, b1;

    public TreeViewTests()
    {
        form = Ui.Show(tree);
        a = tree.Nodes.Add("Alpha");
        a1 = a.Nodes.Add("Alpha one");
        a2 = a.Nodes.Add("Alpha two");
        b = tree.Nodes.Add("Beta");
        b1 = b.Nodes.Add("Beta one");
    }

    public void Dispose() => form.Dispose();

    /// <summary>
    /// Clicks two pixels into the node's row. The x value picks the part that is hit: 4 toggles a
    /// root's expansion, 20 a root's checkbox, 34 a child's checkbox, and 60 lands on the text.
    /// </summary>
    void Click(PineappleTreeNode node, int x) =>
        Ui.Mouse(tree, "OnMouseClick", MouseButtons.Left, x, Ui.RowY(tree, node) + 2);

    void Key(Keys key)
    {
        Message msg = Message.Create(tree.Handle, 0x100, (System.IntPtr)(int)key, System.IntPtr.Zero);
        object[] args = [msg, key];
        typeof(PineappleTreeView).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(tree, args);
        // Lets messages posted while the key was handled run before the test asserts.
        Application.DoEvents();
    }

    [Fact]
    public void AutosizeColumnsShareTheRestAndSubitemsSetTheRowHeight()
    {
        PineappleTreeColumn name = new("Name") { Autosize = true };
        PineappleTreeColumn note = new("Note") { Width = 100, Multiline = true };
        PineappleTreeColumn wide = new("Wide") { Autosize = true, MinWidth = 300 };
        tree.Columns.Add(name);
        tree.Columns.Add(note);
        tree.Columns.Add(wide);

        // The two autosize columns split what Note's 100 pixels leave, (width-100)/2 each. At this
        // form size Wide's share is under its MinWidth, so Wide is raised to 300. Name keeps its
        // share and does not give up the difference.
        Assert.Equal(300, wide.Width);
        Assert.Equal((tree.ClientSize.Width - 100) / 2, name.Width);

        // The distance between a and its first child is the height of one plain row.
        int plain = Ui.RowY(tree, a1) - Ui.RowY(tree, a);
        a.Subitems.Add("a long note that wraps over several lines of the narrow column");
        Application.DoEvents();
        // The wrapped text in the 100 pixel Multiline column makes a's row taller than two plain
        // rows.
        Assert.True(Ui.RowY(tree, a1) - Ui.RowY(tree, a) > plain * 2);

        a.Subitems[0].Text = "short";
        Application.DoEvents();
        // Shortening the subitem brings the row back to its plain height, so heights are measured
        // again rather than only grown.
        Assert.Equal(plain, Ui.RowY(tree, a1) - Ui.RowY(tree, a));

        // a wider view widens the autosize columns, and its rows take clicks across the new width
        int nameWidth = name.Width;
        form.Width += 100;
        Application.DoEvents();
        // The 100 extra pixels are shared by the two autosize columns, 50 each.
        Assert.Equal(nameWidth + 50, name.Width);
        Assert.Same(a, tree.GetNodeAt(tree.ClientSize.Width - 3, Ui.RowY(tree, a) + 2));
    }

    [Fact]
    public void GlyphClickAndKeysCollapseAndExpand()
    {
        // bY - a2Y is one row height.
        int bY = Ui.RowY(tree, b), a2Y = Ui.RowY(tree, a2);

        Click(a, 4);
        Assert.True(a.IsCollapsed);
        Assert.Equal(-1, Ui.RowY(tree, a1));
        // Collapsing a hides a1 and a2, so Beta moves up by two rows.
        Assert.Equal(bY - 2 * (bY - a2Y), Ui.RowY(tree, b));

        tree.SelectedNode = a;
        // Right expands the selected node and Left collapses it.
        Key(Keys.Right);
        Assert.False(a.IsCollapsed);
        Assert.True(Ui.RowY(tree, a1) > 0);
        Key(Keys.Left);
        Assert.True(a.IsCollapsed);
    }

    [Fact]
    public void UpAndDownWalkTheOpenRows()
    {
        a2.Nodes.Add("Alpha two deep");
        tree.SelectedNode = a;
        List<string> walk = [];
        for (int i = 0; i < 5; i++)
        {
            Key(Keys.Down);
            walk.Add(tree.SelectedNode.Text);
        }
        // Nodes are open as added, so Down walks every row in depth-first order, including a2's
        // new child.
        Assert.Equal(["Alpha one", "Alpha two", "Alpha two deep", "Beta", "Beta one"], walk);

        walk.Clear();
        for (int i = 0; i < 5; i++)
        {
            Key(Keys.Up);
            walk.Add(tree.SelectedNode.Text);
        }
        Assert.Equal(["Beta", "Alpha two deep", "Alpha two", "Alpha one", "Alpha"], walk);

        b.Collapse();
        a.Collapse();
        tree.SelectedNode = b;
        Key(Keys.Up);
        // With both roots collapsed, Up from Beta skips Alpha's hidden children and lands on
        // Alpha.
        Assert.Same(a, tree.SelectedNode);
    }

    [Fact]
    public void ClicksSelectAndRaiseNodeSelect()
    {
        List<PineappleTreeNode> selected = [];
        tree.NodeSelect += (_, e) => selected.Add(e.Node);
        tree.ContextMenuStrip = new ContextMenuStrip();

        Click(a1, 60);
        Assert.Same(a1, tree.SelectedNode);
        // A right-button press also selects the node, and raises NodeSelect like the click did.
        Ui.Mouse(tree, "OnMouseDown", MouseButtons.Right, 60, Ui.RowY(tree, b1) + 2);
        Assert.Same(b1, tree.SelectedNode);
        Assert.Equal([a1, b1], selected);

        // only SingleAllowNone clears the selection on empty space
        int empty = tree.ClientSize.Height - 2;
        Ui.Mouse(tree, "OnMouseClick", MouseButtons.Left, 60, empty);
        Assert.Same(b1, tree.SelectedNode);
        tree.SelectionMode = PineappleTreeView.SelectionStyle.SingleAllowNone;
        Ui.Mouse(tree, "OnMouseClick", MouseButtons.Left, 60, empty);
        Assert.Null(tree.SelectedNode);
        // Clearing the selection raises NodeSelect with a null node.
        Assert.Null(selected.Last());
    }

    [Fact]
    public void MultiselectSameLevelKeepsOneLevel()
    {
        tree.SelectionMode = PineappleTreeView.SelectionStyle.MultiselectSameLevel;
        // a click with Ctrl held, which Mono under xdotool does not report in ModifierKeys
        void CtrlClick(PineappleTreeNode n) =>
            typeof(PineappleTreeView).GetMethod("SelectNode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(tree, [n, false]);

        Click(a1, 60);
        CtrlClick(b1);
        // The same level means the same depth, not the same parent: a1 and b1 have different
        // parents.
        Assert.Equal([a1, b1], tree.SelectedNodes);

        // a plain click on a node of the selection keeps that node alone, and selected
        Click(a1, 60);
        Assert.Equal([a1], tree.SelectedNodes);
        Assert.True(a1.Selected);
        CtrlClick(b1);

        // a node of another level starts a new selection
        CtrlClick(b);
        Assert.Equal([b], tree.SelectedNodes);
        Assert.False(a1.Selected || b1.Selected);

        // picking a selected node again takes it out
        CtrlClick(a);
        // a joins b at root level, giving [b, a], before b is picked again and taken out.
        CtrlClick(b);
        Assert.Equal([a], tree.SelectedNodes);
    }

    [Fact]
    public void GroupCheckboxChecksChildrenAndShowsMixedParent()
    {
        tree.ShowCheckboxes = true;
        // without GroupCheckbox each box stands alone
        a1.IsChecked = a2.IsChecked = true;
        Assert.False(a.IsChecked);
        tree.GroupCheckbox = true;
        // a1x is added after GroupCheckbox is on, and the checkbox click on a below reaches it
        // too.
        PineappleTreeNode a1x = a1.Nodes.Add("Alpha one x");

        Click(a, 20);
        Assert.True(a.IsChecked && a1.IsChecked && a2.IsChecked && a1x.IsChecked);

        // a grandchild's change reaches the grandparent
        a1x.IsChecked = false;
        // isMixed is a private field of the node, read by name.
        Assert.True(Ui.Field<bool>(a, "isMixed"));
        a1x.IsChecked = true;
        Assert.False(Ui.Field<bool>(a, "isMixed"));

        Click(a2, 34);
        Assert.False(a2.IsChecked);
        Assert.True(Ui.Field<bool>(a, "isMixed"));

        a2.IsChecked = true;
        Assert.False(Ui.Field<bool>(a, "isMixed"));
        // Once all children are checked again, the parent is checked, not only no longer mixed.
        Assert.True(a.IsChecked);

        a1.IsChecked = false;
        a2.IsChecked = false;
        // With every child unchecked, the parent turns unchecked too.
        Assert.False(a.IsChecked);

        // Space toggles the selection
        tree.SelectedNode = b;
        Key(Keys.Space);
        // In group mode, Space checks b together with its child.
        Assert.True(b.IsChecked && b1.IsChecked);
    }

    [Fact]
    public void LabelEditCommitsAndCancels()
    {
        tree.LabelEdit = true;
        // The NodeEditing handler upper-cases the text the box starts with, so the box shows BETA.
        tree.NodeEditing += (_, e) => e.Text = e.Text.ToUpperInvariant();
        TextBox box = tree.Controls.OfType<TextBox>().Single();
        TextBox other = new();
        form.Controls.Add(other);
        int edited = 0;
        // the handler takes the focus away from the edit box, as a dialog would
        tree.NodeEdited += (_, e) => { edited++; other.Focus(); e.Cancel = e.Text.Length == 0; };

        Click(b, 60);
        tree.Focus();
        Ui.Pump(() => tree.Focused);
        // The first click selects b. The second click, on a selected node in a focused tree, opens
        // the edit box.
        Click(b, 60);
        Assert.True(box.Visible);
        Assert.Equal("BETA", box.Text);

        box.Text = "Gamma";
        Ui.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Return));
        // Return commits the text, even though the NodeEdited handler moved the focus to the other
        // box.
        Assert.Equal("Gamma", b.Text);
        Assert.Equal(1, edited);
        Assert.False(box.Visible);

        tree.BeginLabelEdit(b);
        box.Text = "";
        Ui.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Return));
        // Empty text makes the handler set Cancel, so b keeps Gamma.
        Assert.Equal("Gamma", b.Text);

        tree.BeginLabelEdit(b);
        box.Text = "Delta";
        Ui.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Escape));
        // Escape drops the typed text without committing it.
        Assert.Equal("Gamma", b.Text);
    }

    [Fact]
    public void DragStartsFromTheSelectionAndDropsByBand()
    {
        tree.AutoDrag = true;
        List<NodeDragEventArgs> over = [], dropped = [];
        PineappleTreeNode? started = null;
        tree.NodeDragStart += (_, e) => started = e.Node;
        // The handler refuses drops on a and allows a move everywhere else.
        tree.NodeDragOver += (_, e) => { over.Add(e); e.Effect = e.Node == a ? DragDropEffects.None : DragDropEffects.Move; };
        tree.NodeDragDrop += (_, e) => dropped.Add(e);

        int y = Ui.RowY(tree, a2) + 5;
        tree.SelectedNode = a2;
        Ui.Mouse(tree, "OnMouseDown", MouseButtons.Left, 60, y);
        Ui.Mouse(tree, "OnMouseMove", MouseButtons.Left, 80, y);
        // A left press and a 20 pixel move on the selected a2 start the drag from it.
        Assert.Same(a2, started);

        // These are the top pixel of b's row and the last pixel before b1's row.
        int top = Ui.RowY(tree, b), bottom = Ui.RowY(tree, b1) - 1;
        DragEventArgs At(int row)
        {
            Point p = tree.PointToScreen(new Point(60, row));
            return new DragEventArgs(new DataObject(a2), 0, p.X, p.Y, DragDropEffects.All, DragDropEffects.None);
        }
        Ui.Raise(tree, "OnDragOver", At(top));
        Ui.Raise(tree, "OnDragOver", At(top + 6));
        Ui.Raise(tree, "OnDragOver", At(bottom));
        // Within one row, the top edge maps to Before, a point 6 pixels down to NodeItself, and
        // the bottom pixel to After.
        Assert.Equal([NodeDropPosition.Before, NodeDropPosition.NodeItself, NodeDropPosition.After], over.Select(e => e.Position));
        // Data is a2 because the DataObject holds that node.
        Assert.All(over, e => Assert.Same(a2, e.Data));

        DragEventArgs drop = At(bottom);
        Ui.Raise(tree, "OnDragDrop", drop);
        Assert.Same(b, dropped.Single().Node);
        // The drop's Effect is Move, the value the drag-over handler chose for b.
        Assert.Equal(DragDropEffects.Move, drop.Effect);

        // a target the drag-over handler refuses never gets the drop
        Ui.Raise(tree, "OnDragDrop", At(Ui.RowY(tree, a) + 6));
        Assert.Single(dropped);
    }

    [Fact]
    public void HeaderClicksAndResizesColumns()
    {
        PineappleTreeColumn first = new("First") { Width = 120 };
        tree.Columns.Add(first);
        tree.Columns.Add(new PineappleTreeColumn("Second") { Autosize = true });
        // The header strip is taken out of the client area, so it sits above it.
        tree.ColumnHeaderStyle = VallaVio.Shared.Controls.ColumnHeaderStyle.Clickable;
        List<int> clicked = [];
        tree.ColumnClick += (_, e) => clicked.Add(e.Column);
        // The test waits until the client area has shrunk by the header height.
        Ui.Pump(() => tree.ClientRectangle.Height < tree.Height - tree.HeaderHeight);
        // The header lies above the client area, so the middle of the strip has a negative y.
        int headerY = -tree.HeaderHeight / 2;

        Ui.X(tree, new Point(200, headerY), "click 1", () => clicked.Count == 1);
        Ui.X(tree, new Point(50, headerY), "click 1", () => clicked.Count == 2);
        // First is 120 pixels wide, so x 200 falls in column 1 and x 50 in column 0.
        Assert.Equal([1, 0], clicked);

        // without ColumnsResize a border is no grab zone: pressing it clicks the column right of it
        Ui.X(tree, new Point(120, headerY), "mousedown 1", () => clicked.Count == 3);
        Ui.X(tree, new Point(150, headerY), "mouseup 1", () => true);
        Assert.Equal(120, first.Width);
        Assert.Equal([1, 0, 1], clicked);

        tree.ColumnsResize = true;
        // so that the next press at the same point is no double click
        System.Threading.Thread.Sleep(SystemInformation.DoubleClickTime);
        Ui.X(tree, new Point(120, headerY), "mousedown 1", () => true);
        Ui.X(tree, new Point(150, headerY), "", () => true);
        Ui.X(tree, new Point(150, headerY), "mouseup 1", () => first.Width != 120);
        Assert.Equal(150, first.Width);
        // Dragging the border from x 120 to x 150 makes First 150 wide, and a drag raises no
        // ColumnClick.
        Assert.Equal([1, 0, 1], clicked);
    }

    [Fact]
    public void SortOrdersEveryLevel()
    {
        a.Nodes.Add("Alpha zero");
        tree.Nodes.Add("Aardvark");
        tree.Sort(false);
        // Sort(false) orders every level in descending order, including Alpha's children.
        Assert.Equal(["Beta", "Alpha", "Aardvark"], tree.Nodes.Select(n => n.Text));
        Assert.Equal(["Alpha zero", "Alpha two", "Alpha one"], a.Nodes.Select(n => n.Text));

        tree.Sort(true);
        // Sort(true) orders every level in ascending order.
        Assert.Equal(["Aardvark", "Alpha", "Beta"], tree.Nodes.Select(n => n.Text));
        Assert.Equal(["Alpha one", "Alpha two", "Alpha zero"], a.Nodes.Select(n => n.Text));
    }

    [Fact]
    public void SearchWalksDownAndUpThroughBranches()
    {
        PineappleTreeNode deep = a2.Nodes.Add("Alpha two deep");
        a2.Collapse();
        // Matching ignores case, and the search goes on past a's branch into Beta's.
        Assert.Same(b1, PineappleTreeView.SearchDown(a, "BETA ONE"));
        // The start node itself is not a match: from a1, "alpha" finds the next node, a2.
        Assert.Same(a2, PineappleTreeView.SearchDown(a1, "alpha"));
        // The search runs on a task with a five second limit, so an endless walk fails the test
        // instead of hanging it.
        System.Threading.Tasks.Task<PineappleTreeNode> missing = System.Threading.Tasks.Task.Run(() => PineappleTreeView.SearchDown(a, "missing"));
        Assert.True(missing.Wait(5000), "SearchDown must end");
        Assert.Null(missing.Result);

        // Walking up from b1 reaches deep before a2 or a, even though a2 is collapsed.
        Assert.Same(deep, PineappleTreeView.SearchUp(b1, "alpha t"));
        Assert.Same(a, PineappleTreeView.SearchUp(a1, "alpha"));
        Assert.Null(PineappleTreeView.SearchUp(b1, "missing"));
    }

    [Fact]
    public void EnsureVisibleOpensParentsAndScrolls()
    {
        for (int i = 0; i < 40; i++)
            b.Nodes.Add("Filler " + i);
        PineappleTreeNode last = b.Nodes.Add("Last");
        // AutoScroll is needed for AutoScrollPosition to move below.
        tree.AutoScroll = true;
        b.Collapse();
        a.Collapse();
        Application.DoEvents();

        bool repainted = false;
        tree.Invalidated += (_, _) => repainted = true;
        tree.EnsureVisible(a1);
        Assert.False(a.IsCollapsed);
        // Opening a's branch also repaints the tree.
        Assert.True(repainted);

        tree.EnsureVisible(last);
        Application.DoEvents();
        Assert.False(b.IsCollapsed);
        // A negative AutoScrollPosition.Y means the view has scrolled down to reach the last
        // filler row.
        Assert.True(tree.AutoScrollPosition.Y < 0);
        int y = Ui.RowY(tree, last);
        Assert.InRange(y, 0, tree.ClientSize.Height);

        // a node already in view lower down keeps the view where it is
        Point scrolled = tree.AutoScrollPosition;
        tree.EnsureVisible(b.Nodes[b.Nodes.Count - 2]);
        Assert.Equal(scrolled, tree.AutoScrollPosition);

        // a node added inside an update is laid out first
        tree.BeginUpdate();
        PineappleTreeNode late = a.Nodes.Add("Late");
        tree.EnsureVisible(late);
        // EnsureVisible was called inside the update, and the node must still end up in view after
        // EndUpdate.
        tree.EndUpdate();
        Application.DoEvents();
        Assert.InRange(Ui.RowY(tree, late), 0, tree.ClientSize.Height);
    }

    [Fact]
    public void ClearEmptiesTheRowsAndTheSelection()
    {
        tree.EmptyListText = "Empty";
        PineappleTreeNode grandchild = a1.Nodes.Add("Alpha one one");
        tree.SelectedNode = grandchild;
        int y = Ui.RowY(tree, a) + 2;

        tree.Nodes.Clear();
        Assert.Null(tree.SelectedNode);
        Assert.Empty(tree.SelectedNodes);
        // Every removed node loses its tree, including b, which held no part of the selection.
        Assert.Null(b.TreeView);
        // The point where a's row used to be now hits no node.
        Assert.Null(tree.GetNodeAt(60, y));

        using Bitmap bitmap = new(tree.ClientSize.Width, tree.ClientSize.Height);
        using (Graphics g = Graphics.FromImage(bitmap))
            Ui.Raise(tree, "OnPaint", new PaintEventArgs(g, tree.ClientRectangle));
        // The bitmap starts fully transparent, so an opaque pixel on its middle line shows that
        // OnPaint drew across the middle, where EmptyListText is shown.
        Assert.Contains(Enumerable.Range(0, bitmap.Width), x => bitmap.GetPixel(x, bitmap.Height / 2).A != 0);
    }
}
