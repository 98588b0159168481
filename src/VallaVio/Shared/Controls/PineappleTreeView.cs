/*
 * Custom-drawn scrollable tree control with optional column headers, several selection modes,
 * checkboxes, in-place label editing and node drag and drop. Each node that is not hidden under a
 * collapsed ancestor gets a PositionCache entry with its laid-out row. RearrangeContent builds
 * these entries in display order, and hit testing, painting and label-edit placement all read
 * them. Change notifications arriving through IBrokenAbstractOwner.OnItemsChanged trigger a
 * relayout unless updateCount is above zero; BeginUpdate/EndUpdate and several internal methods
 * raise that count around batches of work. Mouse, keyboard and drag handlers change the selection
 * through SelectNode or SelectNodes, and events are raised from the inherited Events list under
 * the static keys below.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace VallaVio.Shared.Controls {
  /// <summary>
  /// Provides tree control
  /// </summary>
  class PineappleTreeView: BrokenScrollableControl, IBrokenAbstractOwner, IBrokenAbstractCreator<PineappleTreeColumn> {
    /// <summary>
    /// Keys into the inherited Events handler list. Each public event adds and removes its handlers
    /// under one of these objects, and the code that raises the event looks the handler up with the
    /// same key.
    /// </summary>
    private readonly static object OnNodeSelect = new object();
    private readonly static object OnNodeActivate = new object();
    private readonly static object OnNodeEditing = new object();
    private readonly static object OnNodeEdited = new object();
    private readonly static object OnNodeDragOver = new object();
    private readonly static object OnNodeDragStart = new object();
    private readonly static object OnNodeDragDrop = new object();
    private readonly static object OnColumnClick = new object();

    #region Internal classes
    /// <summary>
    /// Layout record for one displayed node, in content coordinates, meaning before the scroll
    /// offset is applied. X and Width cover the area right of the indent, and Y and Height cover
    /// the row band. Active marks entries reached during the latest RearrangeContent pass; entries
    /// left unmarked are dropped afterwards.
    /// </summary>
    private sealed class PositionCache {
      public readonly PineappleTreeNode Node;
      public int X;
      public int Y;
      public int Width;
      public int Height;
      public bool Active;

      public PositionCache(PineappleTreeNode node) {
        Node = node;
      }

      /// <summary>
      /// dx widens the left edge: callers pass -GLYPH_SIZE so that a click on the glyph left of X
      /// still hits the row. The top and bottom 2 pixels report Before and After; for Y=40 and
      /// Height=20, y=41 gives Before, y=58 gives After and y=50 gives NodeItself. Both edges are
      /// inclusive, so a point on a shared boundary matches the upper row first, because GetNodeAt
      /// scans in Y order.
      /// </summary>
      public bool HitTest(int x, int y, int dx, out NodeDropPosition position) {
        position = NodeDropPosition.NodeItself;

        if (x < X + dx || y < Y || x > X + Width || y > Y + Height)
          return false;

        if (y <= Y + 2)
          position = NodeDropPosition.Before;
        else if (y >= Y + Height - 2)
          position = NodeDropPosition.After;

        return true;
      }

      public override string ToString() {
        return "Node: " + Node.Text;
      }
    }

    /// <summary>
    /// Selection mode of the tree
    /// </summary>
    public enum SelectionStyle {
      /// <summary>
      /// Single and SingleAllowNone both force exclusive selection in SelectNode, and
      /// SingleAllowNone also lets a click on empty space clear the selection. MultiselectSameLevel
      /// falls back to exclusive selection when the current selection holds a node on another
      /// level, and it limits Shift ranges to the anchor's sibling collection.
      /// </summary>
      Single,
      SingleAllowNone,
      MultiselectSameLevel,
      FreeMultiselect
    }
    #endregion

    #region Fields
    private bool fullRowSelect;
    private int indent = 12;
    private readonly PineappleTreeNode.PineappleTreeNodeCollection nodes;
    private BrokenAbstractAddableCollection<PineappleTreeColumn, PineappleTreeView> columns;
    /// <summary>
    /// selectedNode is the anchor used by keyboard navigation, Shift ranges and label editing,
    /// while selectedNodes holds every node drawn as selected. After a Ctrl-click removes the
    /// anchor, selectedNode is null while selectedNodes may still hold other nodes.
    /// </summary>
    private PineappleTreeNode selectedNode;
    /// <summary>
    /// Non-null only while the edit box is in use for this node. It makes ProcessKeyDown decline
    /// all keys, and it makes the next client click end the edit instead of selecting.
    /// </summary>
    private PineappleTreeNode renamingNode;
    private bool labelEdit;
    private bool labelEditCommitOnLostFocus;
    private readonly TextBox tbLabelEdit;
    private ToolTip toolTip;
    private PineappleTreeNode lastHoveredNode;
    private PineappleTreeNode lastHoveredGlyphNode;
    /// <summary>
    /// These column indices use -1 for none. resizingColumnWidth holds the width during a drag; the
    /// header draws it, and it is written back to the column only on mouse up.
    /// </summary>
    private int hoveredColumnIndex = -1;
    private bool columnsResize;
    private int resizingColumnIndex = -1;
    private int resizingColumnWidth;
    private Point resizingMousePos;
    private int selectedColumnIndex = -1;
    private SelectionStyle selectionMode = SelectionStyle.Single;
    private bool autoDrag;
    /// <summary>
    /// Sorted by Y after each layout pass, so GetNodeAt returns the first hit while scanning from
    /// top to bottom.
    /// </summary>
    private readonly List<PositionCache> positionCache = new List<PositionCache>();
    private bool allowIgnoreColumns;
    private readonly List<PineappleTreeNode> selectedNodes = new List<PineappleTreeNode>();
    private bool allowDropBetween;
    private bool showCheckboxes;
    private bool groupCheckbox;
    /// <summary>
    /// Depth of suspended updates. While it is above zero, OnItemsChanged returns at once and
    /// InternalRepaint skips invalidation.
    /// </summary>
    private int updateCount;
    /// <summary>
    /// Recorded on left mouse down when AutoDrag is on. OnMouseMove measures the pointer's travel
    /// from this point against the system drag size before it starts a drag.
    /// </summary>
    private Point mouseDownPosition;
    /// <summary>
    /// Drop target and zone under the cursor during a drag. Painting uses them for the indicator
    /// and turns off selection and hover highlighting while a target is set.
    /// </summary>
    private PineappleTreeNode dropHoveredNode;
    private NodeDropPosition dropHoverPosition;

    /// <summary>
    /// Dotted pen for the connector lines drawn when themes are not used; LineColor changes its
    /// color in place.
    /// </summary>
    private Pen linePen = new Pen(Brushes.DarkBlue);
    private Color dropHoverIndicator = Color.CornflowerBlue;

    /// <summary>
    /// Shared by all instances and created once, in CanUseThemesRenderer.
    /// </summary>
    private static VisualStyleRenderer rendererClosed;
    private static VisualStyleRenderer rendererOpened;
    private static VisualStyleRenderer rendererOpenedHovered;
    private static VisualStyleRenderer rendererClosedHovered;
    #endregion

    /// <summary>
    /// The label edit box is one hidden child control reused for every edit. Both its Leave and
    /// LostFocus end the edit, and the second of those calls finds renamingNode already cleared.
    /// </summary>
    public PineappleTreeView() {
      nodes = new PineappleTreeNode.PineappleTreeNodeCollection(this);
      columns = new BrokenAbstractAddableCollection<PineappleTreeColumn, PineappleTreeView>(this);

      tbLabelEdit = new TextBox();
      tbLabelEdit.Visible = false;
      tbLabelEdit.Width = 200;
      tbLabelEdit.KeyDown += TbLabelEditOnKeyDown;
      tbLabelEdit.Leave += TbLabelEditOnLostFocus;
      tbLabelEdit.LostFocus += TbLabelEditOnLostFocus;
      Controls.Add(tbLabelEdit);

      BackColor = SystemColors.ControlLightLight;
      disabledColor = SystemColors.Control;

      linePen.DashStyle = DashStyle.Dot;
      columnHeaderStyle = ColumnHeaderStyle.None;

      // Fallback glyph images for painting without the Explorer tree theme, loaded from the
      // resources embedded for this type.
      System.Resources.ResourceManager res = new System.Resources.ResourceManager(typeof(PineappleTreeView));
      expandImage = (Image) res.GetObject("PineappleTreeExpand");
      collapseImage = (Image) res.GetObject("PineappleTreeCollapse");
    }

    #region CanUseThemesRenderer
    /// <summary>
    /// Returns false when visual styles are off or the Explorer::TreeView glyph element is not
    /// defined; painting then uses dotted lines and the resource images. On the first true result
    /// it creates the four shared renderers for the closed, opened and hovered glyph variants.
    /// </summary>
    private static bool CanUseThemesRenderer() {
      if (!VisualStyleRenderer.IsSupported || !VisualStyleRenderer.IsElementDefined(VisualStyleElement.CreateElement("Explorer::TreeView", 2, 1)))
        return false;

      if (rendererClosed == null) {
        rendererClosed = new VisualStyleRenderer("Explorer::TreeView", 2, 1);
        rendererOpened = new VisualStyleRenderer("Explorer::TreeView", 2, 2);
        rendererClosedHovered = new VisualStyleRenderer("Explorer::TreeView", 4, 1);
        rendererOpenedHovered = new VisualStyleRenderer("Explorer::TreeView", 4, 2);
      }

      return true;
    }
    #endregion

    #region CreateItem

    PineappleTreeColumn IBrokenAbstractCreator<PineappleTreeColumn>.CreateItem(string text) {
      return new PineappleTreeColumn(text);
    }

    #endregion

    #region OnItemsChanged

    /// <summary>
    /// Any action other than Repaint relays out starting at senderNode, and a null sender means the
    /// whole tree. On removal the selection is dropped unless the sender's own Nodes still contains
    /// selectedNode, and NodeSelect then fires with null.
    /// </summary>
    void IBrokenAbstractOwner.OnItemsChanged(ItemChangeAction action, object sender) {
      // Ignored inside update batches. EndUpdate sends a single ItemChanged call with a null
      // sender when the count returns to zero.
      if (updateCount > 0 ) return;

      PineappleTreeNode senderNode = sender as PineappleTreeNode;

      if (action != ItemChangeAction.Repaint)
        RearrangeContent(senderNode);

      if (action == ItemChangeAction.ItemRemoved) {
        // деактивируем selectedNode, если он был удален
        if (senderNode == null || !senderNode.Nodes.Contains(selectedNode)) {
          selectedNode = null;
          selectedNodes.Clear();
          EventHandler<NodeSelectEventArgs> del = (EventHandler<NodeSelectEventArgs>) (Events[OnNodeSelect]);
          if (del != null)
            del(this, new NodeSelectEventArgs(null));
        }
      }

      Invalidate();
    }

    #endregion

    #region GetNodeAt
    /// <summary>
    /// Subtracts the non-positive AutoScrollPosition to turn client coordinates into content
    /// coordinates, then returns the first cached row that hit-tests. When the view is scrolled 100
    /// pixels down, AutoScrollPosition.Y is -100, so client y 10 tests content y 110. If nothing
    /// matches, position is left at NodeItself.
    /// </summary>
    private PineappleTreeNode GetNodeAt(int x, int y, int dx, out NodeDropPosition position) {
      x -= AutoScrollPosition.X;
      y -= AutoScrollPosition.Y;

      position = NodeDropPosition.NodeItself;

      for (int i = 0, cnt = positionCache.Count; i < cnt; i++) 
        if (positionCache[i].HitTest(x, y, dx, out position))
          return positionCache[i].Node;

      return null;
    }
    #endregion

    #region UpdateColumns
    /// <summary>
    /// Fixed-width columns keep their width, and the width left over is split evenly among the
    /// Autosize columns, each raised to its MinWidth if needed. For client width 500, one fixed
    /// column of 100 and two autosize columns, each autosize column gets 200. With only 80 left
    /// over and MinWidth 50, each gets 50, making a total of 200. The total width becomes the
    /// horizontal scroll extent.
    /// </summary>
    protected override void UpdateColumns() {
      // Raised while the widths are assigned, so OnItemsChanged ignores any notification that
      // arrives during these assignments.
      updateCount++;

      int width = ClientSize.Width - Padding.Horizontal;
      int autosizeColumnsCount = 0;
      for (int i = 0; i < columns.Count; i++)
        if (columns[i].Autosize) autosizeColumnsCount++;
        else width -= columns[i].Width;

      int xOffset = 0;
      int columnWidth = 0;
      if (autosizeColumnsCount > 0)
        columnWidth = width / autosizeColumnsCount;
      for (int i = 0; i < columns.Count; i++) {
        if (columns[i].Autosize) columns[i].Width = (columnWidth > columns[i].MinWidth ? columnWidth : columns[i].MinWidth);
        xOffset += columns[i].Width;
      }

      updateCount--;
      AutoScrollMinSize = new Size(xOffset, AutoScrollMinSize.Height);
    }
    #endregion

    #region RearrangeContent
    /// <summary>
    /// Marks every cache entry inactive, walks the tree in display order assigning Y positions,
    /// then drops entries not reached and sorts the rest by Y. A non-null sender limits the work:
    /// rows before it keep their cached geometry. From the sender on, each row only gets a new Y,
    /// and X, width and height are remeasured only for the sender itself and for newly cached
    /// nodes.
    /// </summary>
    private void RearrangeContent(PineappleTreeNode sender) {
      // Rows extend to the right padding edge of the client area, independent of the column
      // widths.
      int nodesRight = ClientSize.Width - Padding.Right;
      UpdateColumns();

      // перерассчитываем положения и размеры
      int yOffset;
      bool doUpdate;

      foreach (PositionCache c in positionCache)
        c.Active = false;

      yOffset = Padding.Top;
      doUpdate = sender == null;
      // This Graphics is only passed to MeasureNodeHeight. Reading Handle creates the window
      // handle if it does not exist yet.
      using (Graphics g = Graphics.FromHwnd(Handle))
        for (int i = 0, cnt = nodes.Count; i < cnt; i++)
          RearrangeContentRecursive(g, nodes[i], nodesRight, ref yOffset, sender, ref doUpdate);

      positionCache.RemoveAll(PositionCacheCleanupMatch);
      positionCache.Sort(PositionCacheSortComparison);

      // The vertical scroll extent is the bottom of the last row plus the bottom padding; the
      // width set by UpdateColumns is kept.
      AutoScrollMinSize = new Size(AutoScrollMinSize.Width, yOffset + Padding.Bottom);
    }

    /// <summary>
    /// Orders entries from top to bottom, which GetNodeAt relies on to return the first hit.
    /// </summary>
    private static int PositionCacheSortComparison(PositionCache a, PositionCache b) {
      return a.Y - b.Y;
    }

    private static bool PositionCacheCleanupMatch(PositionCache item) {
      return !item.Active;
    }

    /// <summary>
    /// Pre-order walk: a node's row comes before its children, and yOffset advances by each row's
    /// height, so a parent at Y=0 with height 20 places its first child at Y=20. doUpdate is shared
    /// by reference across the whole walk, so once the sender or a new node is reached, every later
    /// row gets a new Y.
    /// </summary>
    private void RearrangeContentRecursive(Graphics g, PineappleTreeNode node, int right, ref int yOffset,
      PineappleTreeNode senderNode, ref bool doUpdate) {

      doUpdate |= node == senderNode;

      PositionCache cache;
      bool newCache = false;

      // A missing tag means the node has never been laid out or was hidden under a collapsed
      // parent. A fresh entry forces this node to be measured and moves the Y of every row after
      // it.
      if (node.PositionCacheTag == null) {
        cache = new PositionCache(node);
        positionCache.Add(cache);
        node.PositionCacheTag = cache;
        doUpdate = true;
        newCache = true;
      }
      else cache = (PositionCache) node.PositionCacheTag;

      cache.Active = true;

      if (doUpdate) {
        cache.Y = yOffset;

        if ((senderNode == null || node == senderNode) || newCache) {
          cache.X = GetNodeIndent(node.Level) + Padding.Left;
          cache.Width = right - cache.X;
          cache.Height = node.MeasureNodeHeight(g, cache.X, cache.Width);
        }
      }

      yOffset += cache.Height;

      // Children of a collapsed node lose their tags recursively, so they get fresh entries when
      // the node is next laid out expanded. Their old entries are never reached in this pass, so
      // they stay inactive and are removed by the caller's cleanup.
      if (node.IsCollapsed) {
        ReleaseNodeCache(node);
        return;
      }

      foreach (PineappleTreeNode child in node.Nodes)
        RearrangeContentRecursive(g, child, right, ref yOffset, senderNode, ref doUpdate);
    }

    private static void ReleaseNodeCache(PineappleTreeNode node) {
      foreach (PineappleTreeNode n in node.Nodes) {
        n.PositionCacheTag = null;
        ReleaseNodeCache(n);
      }
    }
    #endregion

    #region EnumerateOpenedNodes

    /// <summary>
    /// Yields nodes in display order, descending only into expanded nodes. Shift range selection
    /// uses it so that the range follows what is shown on screen.
    /// </summary>
    private static IEnumerable<PineappleTreeNode> EnumerateOpenedNodes(PineappleTreeNode.PineappleTreeNodeCollection owner) {
      foreach (PineappleTreeNode node in owner) {
        yield return node;

        if (!node.IsCollapsed)
          foreach (PineappleTreeNode childNode in EnumerateOpenedNodes(node.Nodes))
            yield return childNode;
      }
    }
    #endregion

    #region SelectNodes
    /// <summary>
    /// Replaces the whole selection with the given list and anchor in one batch; EndUpdate finishes
    /// with a full relayout and repaint. The old anchor's flag is cleared on its own because it may
    /// not be in the old list; if the new list contains it, the loop below sets the flag again.
    /// </summary>
    private void SelectNodes(List<PineappleTreeNode> nodes, PineappleTreeNode node) {
      BeginUpdate();

      foreach (PineappleTreeNode n in selectedNodes)
        n.Selected = false;

      selectedNodes.Clear();
      selectedNodes.AddRange(nodes);

      if (selectedNode != null)
        selectedNode.Selected = false;
      selectedNode = node;

      foreach (PineappleTreeNode n in selectedNodes)
        n.Selected = true;

      EventHandler<NodeSelectEventArgs> del = (EventHandler<NodeSelectEventArgs>) (Events[OnNodeSelect]);
      if (del != null) del(this, new NodeSelectEventArgs(node));

      EndUpdate();
    }

    /// <summary>
    /// exclusive clears the previous selection first. When it is false, which happens for a
    /// Ctrl-click in a multiselect mode, clicking an already selected node removes it from the
    /// selection instead. NodeSelect is raised with the given node in both cases, including the
    /// removal case.
    /// </summary>
    private void SelectNode(PineappleTreeNode node, bool exclusive) {
      updateCount++;

      // при этом состояние не изменится
      if (selectionMode == SelectionStyle.Single || selectionMode == SelectionStyle.SingleAllowNone || node == null)
        exclusive = true;
      else if (selectionMode == SelectionStyle.MultiselectSameLevel) {
        // Adding a node from a level that differs from any selected node turns the click into a
        // fresh single selection. With two level-1 nodes selected, a Ctrl-click on a level-0 node
        // leaves only that node selected.
        foreach (PineappleTreeNode n in selectedNodes) {
          if (n.Level != node.Level) {
            exclusive = true;
            break;
          }
        }
      }

      // нажимается нод, который уже выбран - отрицаем его выбираемость
      if (!exclusive && selectedNodes.Contains(node)) {
        node.Selected = false;
        selectedNodes.Remove(node);
        if (selectedNode == node)
          selectedNode = null;
      }
      else {
        // In non-exclusive mode the old anchor stays selected and only loses the anchor role.
        if (selectedNode != null && exclusive)
          selectedNode.Selected = false;

        selectedNode = node;

        if (exclusive) {
          foreach (PineappleTreeNode n in selectedNodes)
            n.Selected = false;
          selectedNodes.Clear();
        }

        // A null node with exclusive forced on empties the selection; this is how assigning null
        // to SelectedNode clears it.
        if (node != null) {
          node.Selected = true;
          selectedNodes.Add(node);
        }
      }

      EventHandler<NodeSelectEventArgs> del = (EventHandler<NodeSelectEventArgs>) (Events[OnNodeSelect]);
      if (del != null) del(this, new NodeSelectEventArgs(node));

      updateCount--;
      Invalidate();
    }
    #endregion

    #region GetNodeIndent
    /// <summary>
    /// Left edge of a node's content relative to the padding: one indent per level plus one more
    /// for the glyph slot, so level 2 with indent 12 gives 36.
    /// </summary>
    private int GetNodeIndent(int level) {
      return (level + 1) * indent;
    }
    #endregion

    #region GetPrevNode
    /// <summary>
    /// Returns the row drawn directly above the node, or null when the node is the first top-level
    /// node. If the previous sibling A is expanded and its last child A2 is collapsed, the row
    /// above A's next sibling is A2.
    /// </summary>
    private static PineappleTreeNode GetPrevNode(PineappleTreeNode node) {
      if (node == null) return null;

      PineappleTreeNode prev = node.PrevNode;
      // есть предыдущий сиблинг
      if (prev != null) {
        // and into its deepest last visible descendant
        node = prev;
        while (!node.IsCollapsed && node.Nodes.Count > 0)
          node = node.Nodes[node.Nodes.Count - 1];
      }
      // нет -- значит, это первый нод в списке. значит, возвращением должен
      // быть паренный нод
      else node = node.Parent;

      return node;
    }
    #endregion

    #region GetNextNode
    /// <summary>
    /// Used for the Down key. A null result means the last visible row has been passed, and
    /// ProcessKeyDown then keeps the current selection.
    /// </summary>
    private static PineappleTreeNode GetNextNode(PineappleTreeNode node) {
      if (node == null) return null;

      // Going down moves to the first child when expanded, else the next sibling, else the next
      // sibling of the nearest ancestor that has one.
      if (!node.IsCollapsed && node.Nodes.Count > 0) return node.Nodes[0];
      while (node.NextNode == null) {
        node = node.Parent;
        if (node == null) return null;
      }

      return node.NextNode;
    }
    #endregion

    #region GetColumnHeaderPosition
    /// <summary>
    /// Header hits arrive with negative y because the header is drawn above the client origin.
    /// Returns the column whose span contains the scrolled x; x left of the first column also maps
    /// to 0, and x past the last column gives -1.
    /// </summary>
    private int GetColumnIndex(int x, int y) {
      if (columnHeaderStyle != ColumnHeaderStyle.Clickable) return -1;

      // заголовок находится выше нулевой точки
      if (y >= 0) return -1;
      x -= AutoScrollPosition.X;

      int columnX = 0;
      for (int i = 0, cnt = columns.Count; i < cnt; i++) {
        if (x < columnX + columns[i].Width)
          return i;

        columnX += columns[i].Width;
      }

      return -1;
    }

    /// <summary>
    /// Matches a 3-pixel band centred on each column's right edge, and Autosize columns are never
    /// matched. With widths 100 and 80, x from 99 to 101 selects column 0 and x from 179 to 181
    /// selects column 1.
    /// </summary>
    private int GetResizingColumnIndex(int x, int y) {
      if (columnHeaderStyle != ColumnHeaderStyle.Clickable || !columnsResize) return -1;

      // заголовок находится выше нулевой точки
      if (y >= 0) return -1;
      x -= AutoScrollPosition.X;

      int columnX = 0;
      for (int i = 0, cnt = columns.Count; i < cnt; i++) {
        columnX += columns[i].Width;
        if (x >= columnX - 1 && x <= columnX + 1 && !columns[i].Autosize)
          return i;
      }

      return -1;
    }
    #endregion

    #region ToggleSelectionChecked
    /// <summary>
    /// The first selected node that shows a checkbox sets the new state to the inverse of its own,
    /// and every other checkbox node in the selection gets that same state. A mixed selection
    /// therefore becomes uniform rather than each node toggling. A single Repaint notification
    /// follows.
    /// </summary>
    private void ToggleSelectionChecked() {
      if (!showCheckboxes) return;

      bool newState = false;
      bool hasNewState = false;
      updateCount++;

      foreach (PineappleTreeNode n in selectedNodes)
        if (n.ShowCheckbox) {
          if (!hasNewState) {
            hasNewState = true;
            newState = !n.IsChecked;
          }

          n.IsChecked = newState;
        }

      updateCount--;
      ((IBrokenAbstractOwner) this).OnItemsChanged(ItemChangeAction.Repaint, null);
    }
    #endregion

    #region ProcessKeyDown
    /// <summary>
    /// Handles keys only when no label edit is running and no modifier is held. Returning true
    /// stops further processing in ProcessCmdKey. Up and Down select exclusively, Left and Right
    /// collapse or expand the selected node, and Space toggles the checkboxes of the selection.
    /// </summary>
    private bool ProcessKeyDown(KeyEventArgs e) {
      if (renamingNode != null || e.Modifiers != Keys.None) 
        return false;

      switch (e.KeyCode) {
        case Keys.PageUp:
          break;
        case Keys.PageDown:
          break;
        case Keys.End:
          break;
        case Keys.Home:
          break;
        case Keys.Up:
          PineappleTreeNode prev = GetPrevNode(selectedNode);
          if (prev != null)
            SelectNode(prev, true);
          return true;
        case Keys.Down:
          PineappleTreeNode next = GetNextNode(selectedNode);
          if (next != null)
            SelectNode(next, true);
          return true;
        case Keys.Left:
          if (selectedNode != null)
            selectedNode.Collapse(false);
          return true;
        case Keys.Right:
          if (selectedNode != null)
            selectedNode.Expand(false);
          return true;
        case Keys.Enter:
          if (selectedNode != null) {
            // Enter runs the node's own double-click handling first and then NodeActivate. The
            // modifiers passed to NodeActivate are always None because of the check at the top.
            selectedNode.DoubleClick();

            EventHandler<NodeSelectEventArgs> del = (EventHandler<NodeSelectEventArgs>) (Events[OnNodeActivate]);
            if (del != null)
              del(this, new NodeSelectEventArgs(selectedNode, e.Modifiers));
          }
          return true;
        case Keys.Space:
          ToggleSelectionChecked();
          return true;
      }

      return false;
    }
    #endregion

    #region Overrides

    #region Internal

    /// <summary>
    /// Repaint request that is dropped while an update batch is open.
    /// </summary>
    internal void InternalRepaint() {
      if (updateCount == 0)
        Invalidate();
    }
    #endregion

    #region OnGotFocus
    protected override void OnGotFocus(EventArgs e) {
      base.OnGotFocus(e);

      // The false argument repaints only this control and not the edit box child.
      Invalidate(false);
    }
    #endregion

    #region OnLostFocus
    protected override void OnLostFocus(EventArgs e) {
      // Focus moving into the edit box must not end the edit it just began. Mono tells of the loss
      // before the box counts as Focused, but it already contains the focus then.
      if (!tbLabelEdit.ContainsFocus) EndLabelEdit(labelEditCommitOnLostFocus, false);
      base.OnLostFocus(e);
      Invalidate(false);
    }
    #endregion

    #region Label edit box handlers

    private void TbLabelEditOnLostFocus(object sender, EventArgs eventArgs) {
      EndLabelEdit(labelEditCommitOnLostFocus, false);
    }

    /// <summary>
    /// Return commits the edit and Escape cancels it, and both give focus back to the tree.
    /// SuppressKeyPress keeps the key from being processed any further by the text box.
    /// </summary>
    private void TbLabelEditOnKeyDown(object sender, KeyEventArgs keyEventArgs) {
      switch (keyEventArgs.KeyCode) {
        case Keys.Return:
          EndLabelEdit(true, true);
          keyEventArgs.SuppressKeyPress = true;
          break;
        case Keys.Escape:
          keyEventArgs.SuppressKeyPress = true;
          EndLabelEdit(false, true);
          break;
      }
    }
    #endregion

    #region ProcessCmdKey
    /// <summary>
    /// ProcessCmdKey runs before normal key dispatch, even when a child such as the edit box has
    /// focus. ProcessKeyDown declines in that case because renamingNode is set.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      if (ProcessKeyDown(new KeyEventArgs(keyData))) return true;

      return base.ProcessCmdKey(ref msg, keyData);
    }
    #endregion

    #region OnQueryContinueDrag
    /// <summary>
    /// Clears the drop indicator once the drag from this control is dropped or cancelled.
    /// </summary>
    protected override void OnQueryContinueDrag(QueryContinueDragEventArgs e) {
      if (e.Action != DragAction.Continue && dropHoveredNode != null) {
        dropHoveredNode = null;
        Invalidate();
      }

      base.OnQueryContinueDrag(e);
    }

    /// <summary>
    /// Reads the dragged PineappleTreeNode if the data carries one, and returns null for other
    /// data. NodeDragOver handlers then choose the effect, which is copied back to the drag
    /// arguments; without a handler, args.Effect is not changed here.
    /// </summary>
    private PineappleTreeNode ProcessDragOver(DragEventArgs args, PineappleTreeNode nodeToDrop, NodeDropPosition position) {
      PineappleTreeNode data;
      if (args.Data.GetDataPresent(typeof(PineappleTreeNode)))
        data = (PineappleTreeNode) args.Data.GetData(typeof(PineappleTreeNode));
      else data = null;

      EventHandler<NodeDragEventArgs> del = (EventHandler<NodeDragEventArgs>) (Events[OnNodeDragOver]);
      if (del != null) {
        NodeDragEventArgs e = new NodeDragEventArgs(args, data, nodeToDrop, position);
        del(this, e);

        args.Effect = e.Effect;
      }
      return data;
    }
    #endregion

    #region OnDragOver
    /// <summary>
    /// Dragging within 24 pixels of the top or bottom edge scrolls by 24 pixels per event. The
    /// setter takes a positive offset, so a current Y of -100 near the top becomes 76.
    /// ProcessDragOver, and with it NodeDragOver, runs only when the target node or zone changes.
    /// </summary>
    protected override void OnDragOver(DragEventArgs e) {
      Point pt = PointToClient(new Point(e.X, e.Y));
      if (pt.Y < 24)
        AutoScrollPosition = new Point(0, -AutoScrollPosition.Y - 24);
      else if (pt.Y > ClientSize.Height - 24)
        AutoScrollPosition = new Point(0, -AutoScrollPosition.Y + 24);

      NodeDropPosition position;
      PineappleTreeNode newDropNode = GetNodeAt(pt.X, pt.Y, 0, out position);

      if (newDropNode != dropHoveredNode || position!=dropHoverPosition) {
        dropHoveredNode = newDropNode;

        dropHoverPosition = position;
        Invalidate();

        ProcessDragOver(e, newDropNode, position);
      }

      base.OnDragOver(e);
    }
    #endregion

    #region OnDragDrop
    /// <summary>
    /// The target is recomputed from the drop point and NodeDragOver is asked once more, so its
    /// handlers decide the final effect for this exact target. NodeDragDrop runs only when that
    /// effect is not None.
    /// </summary>
    protected override void OnDragDrop(DragEventArgs e) {
      base.OnDragDrop(e);

      if (dropHoveredNode != null) {
        dropHoveredNode = null;
        Invalidate();
      }

      NodeDropPosition position;
      Point pt = PointToClient(new Point(e.X, e.Y));
      PineappleTreeNode node = GetNodeAt(pt.X, pt.Y, 0, out position);
      PineappleTreeNode data = ProcessDragOver(e, node, position);
      if (e.Effect == DragDropEffects.None) return;

      EventHandler<NodeDragEventArgs> del = (EventHandler<NodeDragEventArgs>) (Events[OnNodeDragDrop]);
      if (del != null) {
        NodeDragEventArgs args = new NodeDragEventArgs(e, data, node, position);
        del(this, args);

        e.Effect = args.Effect;
      }
    }
    #endregion

    #region OnDragLeave
    protected override void OnDragLeave(EventArgs e) {
      base.OnDragLeave(e);

      if (dropHoveredNode != null) {
        dropHoveredNode = null;
        Invalidate();
      }
    }
    #endregion

    #region OnPaintBackground
    /// <summary>
    /// A disabled control clears to disabledColor instead of BackColor.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
      e.Graphics.Clear(Enabled ? BackColor : disabledColor);
    }
    #endregion

    #region OnPaint
    /// <summary>
    /// Rows are painted in tree order starting from the scroll offset, with Y kept in client
    /// coordinates. The drop target's rectangle is captured along the way so its indicator can be
    /// drawn on top afterwards. Without AllowDropBetween, the Before and After zones from hit
    /// testing are drawn as a frame around the node.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
      int y = AutoScrollPosition.Y;

      Rectangle dropHoveredRect = Rectangle.Empty;
      foreach (PineappleTreeNode node in nodes)
        PaintNodeInternal(node, e.Graphics, ref y, ref dropHoveredRect);

      if (dropHoveredNode != null) {
        NodeDropPosition dropPos = dropHoverPosition;
        if (!allowDropBetween)
          dropPos = NodeDropPosition.NodeItself;

        switch (dropPos) {
          case NodeDropPosition.NodeItself:
            using (Pen p = new Pen(dropHoverIndicator))
              e.Graphics.DrawRectangle(p, dropHoveredRect);
            break;
          // Before and After draw a 2-pixel bar straddling the top or bottom edge of the captured
          // rectangle.
          case NodeDropPosition.Before:
            using (Brush b = new SolidBrush(dropHoverIndicator))
              e.Graphics.FillRectangle(b, 
                dropHoveredRect.X, dropHoveredRect.Y - 1, dropHoveredRect.Width, 2);
            break;
          case NodeDropPosition.After:
            using (Brush b = new SolidBrush(dropHoverIndicator))
              e.Graphics.FillRectangle(b,
                dropHoveredRect.X, dropHoveredRect.Bottom - 1, dropHoveredRect.Width, 2);
            break;
        }
      }

      // The placeholder text shows only when the cache holds no rows.
      if (positionCache.Count == 0 && !string.IsNullOrWhiteSpace(emptyListText)) {
        e.Graphics.DrawString(emptyListText, Font, SystemBrushes.GrayText, ClientRectangle, new StringFormat() {
          Alignment = StringAlignment.Center,
          LineAlignment = StringAlignment.Center
        });
      }
    }

    /// <summary>
    /// Draws one node and recurses into its children when it is expanded, advancing yPos by each
    /// cached height so that rows match the layout. Rows entirely outside the client height are not
    /// drawn but still advance yPos. A node without a cache entry is not drawn and does not advance
    /// yPos.
    /// </summary>
    private void PaintNodeInternal(PineappleTreeNode node, Graphics g, ref int yPos, ref Rectangle dropHoveredRect) {
      PositionCache cache = (PositionCache) (node != null ? node.PositionCacheTag : null);
      if (cache == null)
        return;

      int height = cache.Height;
      // Same X as the cached layout, shifted by the horizontal scroll.
      int nodeX = GetNodeIndent(node.Level) + AutoScrollPosition.X + Padding.Left;
      Rectangle nodeRect = new Rectangle(nodeX, yPos, ClientRectangle.Width - nodeX, height);
      int glyphX;
      int glyphY;


      if (nodeRect.Bottom >= 0 && nodeRect.Y <= ClientSize.Height) {
        ListItemRenderFlags flags = ListItemRenderFlags.None;
        // During a drag, selection and hover highlighting are off for every row, so only the drop
        // indicator marks the target.
        if (dropHoveredNode == null) {
          if (selectedNodes.Contains(node))
            flags = ListItemRenderFlags.Selected;
          if (lastHoveredNode == node)
            flags |= ListItemRenderFlags.Hovered;
        }
        if (Enabled)
          node.DrawNodeBackground(g, nodeRect, flags);

        // With themes, only nodes that have children get a glyph, no connector lines are drawn,
        // and the hovered variant is used for lastHoveredGlyphNode. The glyph is centred in the
        // node's level slot: level 1, indent 12 and GLYPH_SIZE 16 give x = 12 + round(-2) = 10
        // before scrolling.
        if (CanUseThemesRenderer()) {
          // node glyph
          if (node.HasChildNodes) {
            VisualStyleRenderer renderer = node == lastHoveredGlyphNode ?
              (node.IsCollapsed ? rendererClosedHovered : rendererOpenedHovered) : 
              (node.IsCollapsed ? rendererClosed : rendererOpened);
            if (VisualStyleRenderer.IsSupported)
              renderer.DrawBackground(g, new Rectangle(
                ((int)(node.Level * indent + Math.Round((indent - GLYPH_SIZE) / 2f))) + AutoScrollPosition.X, yPos + (height - GLYPH_SIZE) / 2,
                GLYPH_SIZE, GLYPH_SIZE));
          }
        } else {
          // Without themes, a dotted horizontal line runs from half an indent past the level's
          // start, where the parent's vertical line sits, to the node's content, at the row's
          // vertical middle.
          glyphX = (int) ((node.Level + 0.5f) * indent) + AutoScrollPosition.X;
          glyphY = yPos + cache.Height / 2;
          g.DrawLine(linePen, glyphX, glyphY, nodeX, glyphY);

          // node glyph
          Image img = node.IsCollapsed ? expandImage : collapseImage;
          if (img != null && node.Nodes.Count > 0)
            g.DrawImage(img, (int) (node.Level * indent + Math.Round((indent - img.Width) / 2f)) + AutoScrollPosition.X, yPos + (height - img.Height) / 2, img.Width,
              img.Height);
        }

        node.DrawNode(g, nodeRect, flags);
        if (dropHoveredNode == node) {
          // The drop rectangle is the node's text area, widened to at least 100 pixels so that a
          // short label still shows a visible indicator.
          dropHoveredRect = node.GetTextRectangle(g, nodeRect, true);
          if (dropHoveredRect.Width < 100)
            dropHoveredRect.Width = 100;
        }
      }

      yPos += height;
      if (node.IsCollapsed || node.Nodes.Count == 0)
        return;

      // The children's vertical connector sits at the child level's half-indent and runs from
      // below this row down to each child's middle. After a child that has subnodes, the next
      // segment starts below that child's expand image instead of its middle, so the line does not
      // run through the image.
      glyphX = (int) ((node.Level + 1.5f) * indent) + AutoScrollPosition.X;
      int lineY = yPos;

      for (int i = 0; i < node.Nodes.Count; i++) {
        PineappleTreeNode child = node.Nodes[i];

        if (!CanUseThemesRenderer()) {
          PositionCache childCache = (PositionCache) (child.PositionCacheTag);
          int childMiddle = yPos + childCache.Height / 2;
          g.DrawLine(linePen, glyphX, lineY, glyphX, childMiddle);
          lineY = childMiddle;

          if (child.Nodes.Count > 0)
            lineY = yPos + (childCache.Height - expandImage.Height) / 2 + expandImage.Height;
        }

        PaintNodeInternal(child, g, ref yPos, ref dropHoveredRect);
      }
    }
    #endregion

    #region OnNonClientPaint
    /// <summary>
    /// Headers are drawn in the non-client strip above the client area and scroll horizontally with
    /// the content. While a column is being resized, its live width is drawn and every later header
    /// shifts with it; the column itself keeps its old width until mouse up.
    /// </summary>
    protected override void OnNonClientPaint(Graphics g) {
      if (columnHeaderStyle == ColumnHeaderStyle.None)
        return;

      // то что будет за заголовком
      int headerHeight = HeaderHeight;
      using (Brush b = new SolidBrush(BackColor))
        g.FillRectangle(b, 0, 0, Width, headerHeight + 1);

      int columnX = AutoScrollPosition.X;
      for (int i = 0, cnt = columns.Count; i < cnt; i++) {
        PineappleTreeColumn column = columns[i];
        int w = column.Width;

        if (i == resizingColumnIndex) w = resizingColumnWidth;

        Rectangle rect = new Rectangle(columnX, 0, w, headerHeight + 1);
        columnX += w;

        ListItemRenderFlags flags = ListItemRenderFlags.None;
        if (i == hoveredColumnIndex)
          flags |= ListItemRenderFlags.Hovered;
        if (i == selectedColumnIndex)
          flags |= ListItemRenderFlags.Selected;

        column.DrawColumnHeader(g, rect, flags);
      }
    }
    #endregion

    #region OnMouseClick
    /// <summary>
    /// Left clicks in the client area are handled in this order: ending an active label edit, which
    /// consumes the click; the expand glyph; the checkbox; a Shift range; a repeat click on the
    /// focused anchor to rename it; and finally a plain or Ctrl selection. A click on empty space
    /// clears the selection only in SingleAllowNone.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e) {
      if (e.Y < 0 || e.Button != MouseButtons.Left)
        return;

      bool wasFocused = Focused;
      bool wasRenaming = renamingNode != null;
      // Called whether or not an edit is active; with no edit active it only focuses the tree.
      EndLabelEdit(labelEditCommitOnLostFocus, true);
      Focus();

      if (wasRenaming) 
        return;

      NodeDropPosition position;
      // -GLYPH_SIZE extends each row's hit area to the left by one glyph width, so a click on the
      // glyph still finds the node.
      PineappleTreeNode node = GetNodeAt(e.X, e.Y, -GLYPH_SIZE, out position);
      if (node != null) {
        // The glyph zone is the GLYPH_SIZE pixels to the right of the level's start, and the
        // checkbox zone follows it. For level 2, indent 12 and no padding, nodeAreaX is 24 and the
        // glyph zone covers x from 25 to 39.
        int nodeAreaX = node.Level * indent + Padding.Left;

        // кликнули на глиф, разворачиваем/закрываем
        if (e.X > nodeAreaX && e.X < nodeAreaX + GLYPH_SIZE) {
          if (node.IsCollapsed) node.Expand(false);
          else node.Collapse(false);
          return;
        }

        // A checkbox click on a selected node toggles the whole selection together; on an
        // unselected node only that node's state flips.
        if (showCheckboxes && node.ShowCheckbox && e.X < nodeAreaX + GLYPH_SIZE + checkboxSize.Width) {
          if (selectedNodes.Contains(node))
            ToggleSelectionChecked();
          else
            node.IsChecked = !node.IsChecked;
          return;
        }

        // Мультиселект
        if (selectionMode != SelectionStyle.Single && selectionMode != SelectionStyle.SingleAllowNone &&
            (ModifierKeys & Keys.Shift) != 0 && selectedNode!=null) {
          // Walks the visible nodes in display order and collects everything from the first of the
          // anchor and the clicked node to the second. In MultiselectSameLevel only the anchor's
          // siblings are kept. The clicked node becomes the new anchor.
          List<PineappleTreeNode> selection = new List<PineappleTreeNode>();
          PineappleTreeNode.PineappleTreeNodeCollection col = selectedNode.Parent==null ? nodes : selectedNode.Parent.Nodes;
          bool wasSelection = false;

          // и заодно пересбор ноды
          foreach (PineappleTreeNode n in EnumerateOpenedNodes(nodes)) {
            bool correct = selectionMode != SelectionStyle.MultiselectSameLevel || col.Contains(n);

            if (n == selectedNode || n == node) {
              if(correct)
                selection.Add(n);
              if (wasSelection) break;
              wasSelection = true;
            } else if (wasSelection && correct) selection.Add(n);
          }

          SelectNodes(selection, node);
          base.OnMouseClick(e);
          return;
        }

        // Clicking the anchor again while the tree already had focus narrows the selection to that
        // node and starts a label edit. wasFocused keeps the click that first focuses the tree
        // from starting an edit.
        if (node == selectedNode && wasFocused) {
          foreach (PineappleTreeNode n in selectedNodes)
            if (n != node)
              n.Selected = false;

          selectedNodes.Clear();
          selectedNodes.Add(node);
          BeginLabelEdit(node);
        } else
          SelectNode(node, (ModifierKeys & Keys.Control) == Keys.None);

        // The node's own click handling runs after plain selection and after a rename start, but
        // not after glyph, checkbox or Shift clicks.
        node.Click();
        return;
      }

      if (selectionMode == SelectionStyle.SingleAllowNone) {
        selectedNodes.Clear();
        selectedNode = null;
        EventHandler<NodeSelectEventArgs> del = (EventHandler<NodeSelectEventArgs>) (Events[OnNodeSelect]);
        if (del != null)
          del(this, new NodeSelectEventArgs(null));
        Invalidate();
      }

      base.OnMouseClick(e);
    }
    #endregion

    #region OnMouseDoubleClick
    /// <summary>
    /// Uses the exact row bounds with no glyph margin, so a double click on the glyph area finds no
    /// node and goes to the base handler.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e) {
      PineappleTreeNode node = GetNodeAt(e.X, e.Y);
      if (node != null) {
        node.DoubleClick();
        return;
      }

      base.OnMouseDoubleClick(e);
    }
    #endregion

    #region OnMouseDown
    /// <summary>
    /// A left press in the header starts a resize when it lands on a column border; otherwise it
    /// marks the pressed column and raises ColumnClick on press. A right press with a context menu
    /// selects the node under the cursor so the menu acts on it, and a right press on empty space
    /// clears the selection.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);

      if ((e.Button & MouseButtons.Left) != 0) {
        resizingColumnIndex = GetResizingColumnIndex(e.X, e.Y);
        if (resizingColumnIndex != -1) {
          resizingMousePos = e.Location;
          resizingColumnWidth = columns[resizingColumnIndex].Width;
          return;
        } else {
          selectedColumnIndex = GetColumnIndex(e.X, e.Y);
          if (selectedColumnIndex != -1) {
            nonClientHandler.Invalidate();

            EventHandler<ColumnClickEventArgs> del = (EventHandler<ColumnClickEventArgs>) (Events[OnColumnClick]);
            if (del != null)
              del(this, new ColumnClickEventArgs(selectedColumnIndex));
          }
        }
      }

      // выделяем ноду, на которую жмем
      if ((e.Button & MouseButtons.Right) != 0 && ContextMenuStrip != null) {
        NodeDropPosition position;
        PineappleTreeNode node = GetNodeAt(e.X, e.Y, -GLYPH_SIZE, out position);
        if (node != selectedNode) SelectNode(node, true);
      }

      if (autoDrag && e.Button == MouseButtons.Left)
        mouseDownPosition = e.Location;
    }
    #endregion

    #region OnMouseUp
    /// <summary>
    /// Writes the live resize width to the column and clears the pressed header. The header is
    /// repainted once if either state changed.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) {
      bool invalidateColumns = false;

      if (resizingColumnIndex != -1) {
        columns[resizingColumnIndex].Width = resizingColumnWidth;
        resizingColumnIndex = -1;
        Cursor = DefaultCursor;
        invalidateColumns = true; 
      }

      if (selectedColumnIndex != -1) {
        selectedColumnIndex = -1;
        invalidateColumns = true;
      }

      if (invalidateColumns) nonClientHandler.Invalidate();

      base.OnMouseUp(e);
    }
    #endregion

    #region OnMouseMove
    /// <summary>
    /// During a column resize only the width is tracked, by adding up mouse movements: a column of
    /// 100 dragged right by 5 and then 3 pixels reaches 108.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);

      #region Resizing
      if (resizingColumnIndex != -1) {
        resizingColumnWidth += e.X - resizingMousePos.X;
        resizingMousePos = e.Location;
        nonClientHandler.Invalidate();

        return;
      }
      #endregion

      #region Columns
      // Header hover and the resize cursor are updated only while no header is pressed, and the
      // header is repainted only when the hovered index changes.
      if (selectedColumnIndex == -1) {
        int index = GetResizingColumnIndex(e.X, e.Y);
        Cursor = index == -1 ? DefaultCursor : Cursors.VSplit;

        // очищаем сразу, и дабы после этого ничего не перерисовывалось попусту
        index = hoveredColumnIndex;
        hoveredColumnIndex = GetColumnIndex(e.X, e.Y);
        if (hoveredColumnIndex != index)
          nonClientHandler.Invalidate();
      }
      #endregion

      #region AutoDrag
      // When the pointer is over the header, node hover and drag checks are skipped.
      if (e.Y < 0) return;

      NodeDropPosition position;
      PineappleTreeNode node = GetNodeAt(e.X, e.Y, -GLYPH_SIZE, out position);
      // A drag starts from the anchor, or from any node when nothing is selected, once the pointer
      // leaves the system drag rectangle around the mouse-down point. NodeDragStart must set an
      // effect other than None. The node itself is the drag data, which ProcessDragOver reads
      // back.
      if (autoDrag && e.Button == MouseButtons.Left && node != null) {
        if (node == selectedNode || selectedNode == null) {
          if (Math.Abs(e.Location.X - mouseDownPosition.X) > SystemInformation.DragSize.Width ||
              Math.Abs(e.Location.Y - mouseDownPosition.Y) > SystemInformation.DragSize.Height) {

            NodeDragEventArgs args = new NodeDragEventArgs(node);

            EventHandler<NodeDragEventArgs> del = (EventHandler<NodeDragEventArgs>) (Events[OnNodeDragStart]);
            if (del != null) del(this, args);
            if (args.Effect != DragDropEffects.None)
              DoDragDrop(node, args.Effect);
          }
        }
      }
      #endregion

      #region Hover nodes
      bool needsInvalidate = false;

      // The tooltip is first reset to null and then set to the new node's text, so moving off all
      // nodes removes it.
      if (node != lastHoveredNode) {
        lastHoveredNode = node;

        if (toolTip != null) {
          toolTip.SetToolTip(this, null);

          if (lastHoveredNode != null)
            toolTip.SetToolTip(this, lastHoveredNode.ToolTipText);
        }

        needsInvalidate = true;
      }

      // Glyph hover is tracked only with themes, for the strip GLYPH_SIZE wide to the left of the
      // node's content. For level 0, indent 12 and no padding, that strip is x from -3 to 11.
      if (lastHoveredNode != null && CanUseThemesRenderer()) {
        int nodeAreaX = GetNodeIndent(lastHoveredNode.Level) + Padding.Left;
        node = (e.X > nodeAreaX - GLYPH_SIZE && e.X < nodeAreaX) ? lastHoveredNode : null;

        needsInvalidate |= node != lastHoveredGlyphNode;
        lastHoveredGlyphNode = node;
      }

      if (needsInvalidate)
        Invalidate();
      #endregion
    }
    #endregion

    #region OnMouseLeave
    /// <summary>
    /// Clears header hover and node hover so that no header or row stays highlighted after the
    /// pointer leaves.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) {
      if (hoveredColumnIndex != -1) {
        hoveredColumnIndex = -1;
        nonClientHandler.Invalidate();
      }

      base.OnMouseLeave(e);

      bool needsInvalidate = lastHoveredGlyphNode != null || lastHoveredNode != null;
      lastHoveredGlyphNode = null;
      lastHoveredNode = null;

      if (needsInvalidate && CanUseThemesRenderer())
        Invalidate();
    }
    #endregion

    #endregion

    #region Methods

    #region GetNodeAt

    /// <summary>
    /// Gets node at the specified position
    /// </summary>
    /// <param name="pos">Position in container client coordinates</param>
    /// <returns>Node at specified position, if any, otherwise - null</returns>
    public PineappleTreeNode GetNodeAt(Point pos) {
      return GetNodeAt(pos.X, pos.Y);
    }

    /// <summary>
    /// Gets node at the specified position
    /// </summary>
    /// <param name="x">Horizontal position in container client coordinates</param>
    /// <param name="y">Vertical position in container client coordinates</param>
    /// <returns>Node at specified position, if any, otherwise - null</returns>
    public PineappleTreeNode GetNodeAt(int x, int y) {
      NodeDropPosition position;
      return GetNodeAt(x, y, 0, out position);
    }
    #endregion

    #region BeginUpdate
    /// <summary>
    /// Suspends updating of the container content
    /// </summary>
    public void BeginUpdate() {
      // Calls nest and must each be paired with EndUpdate; only the outermost EndUpdate relays
      // out.
      updateCount++;
    }
    #endregion

    #region EndUpdate
    /// <summary>
    /// Resumes updating of the container content and invokes update
    /// </summary>
    public void EndUpdate() {
      // When the count reaches zero, the whole tree is relaid out with a null sender and
      // repainted.
      if (--updateCount == 0)
        ((IBrokenAbstractOwner) (this)).OnItemsChanged(ItemChangeAction.ItemChanged, null);
    }
    #endregion

    #region EnsureVisible
    /// <summary>
    /// Ensures that specified node is visible
    /// </summary>
    /// <param name="node">Node that should be visible</param>
    public void EnsureVisible(PineappleTreeNode node) {
      // Expands every ancestor with notifications suppressed. It relays out if any ancestor had to
      // expand or the node has no cache entry yet, then scrolls so that the node's row is inside
      // the view.
      updateCount++;

      PineappleTreeNode parent = node.Parent;
      bool parentWasCollapsed = false;

      while (parent != null) {
        parentWasCollapsed |= parent.IsCollapsed;

        parent.Expand(false);
        parent = parent.Parent;
      }

      // A node that was never laid out (added inside BeginUpdate/EndUpdate) is laid out here too.
      if (parentWasCollapsed || node.PositionCacheTag == null) {
        RearrangeContent(node);
        Invalidate();
      }

      PositionCache cache = (PositionCache)node.PositionCacheTag;

      // оно выше уровня верхней грани
      int pos = cache.Y;
      // If the row is above the view, scroll to its top, limited so the view does not go past the
      // end of the content. With content 500 high, a client height of 200 and the row at 400, the
      // sum 600 exceeds 500, so the offset becomes 300.
      if (pos < -AutoScrollPosition.Y) {
        if (pos + ClientRectangle.Height > AutoScrollMinSize.Height)
          pos = AutoScrollMinSize.Height - ClientRectangle.Height;

        AutoScrollPosition = new Point(0, pos);
      }

      // оно заходит за нижнюю грань
      if (pos + cache.Height > -AutoScrollPosition.Y + ClientRectangle.Height) {
        // If the row is below the view, scroll so its bottom meets the view's bottom: a row at Y
        // 300 with height 20 in a 200-high view gives an offset of 120.
        pos = pos + cache.Height - ClientRectangle.Height;
        if (pos < 0) pos = 0;

        AutoScrollPosition = new Point(0, pos);
      }

      updateCount--;
    }
    #endregion

    #region ExpandAll / CollapseAll
    /// <summary>
    /// Expands all items in collection
    /// </summary>
    public void ExpandAll() {
      foreach (PineappleTreeNode n in nodes)
        n.Expand(true);
    }
    
    /// <summary>
    /// Collapses all items in collection
    /// </summary>
    public void CollapseAll() {
      foreach (PineappleTreeNode n in nodes)
        n.Collapse(true);
    }
    #endregion

    #region Sort
    /// <summary>
    /// Sorts collection by name
    /// </summary>
    /// <param name="asc">True to sort in ascending order, false otherwise</param>
    public void Sort(bool asc) {
      // Sorts the top level and then each subtree with notifications suppressed, then sends one
      // full relayout.
      updateCount++;

      nodes.Sort(asc);
      foreach (PineappleTreeNode node in nodes)
        node.SortRecursive(asc);

      updateCount--;
      ((IBrokenAbstractOwner)this).OnItemsChanged(ItemChangeAction.ItemChanged, null);
    }

    /// <summary>
    /// Sorts collection by custom comparer
    /// </summary>
    /// <param name="comparer">Comparer to sort by</param>
    public void Sort(IComparer<PineappleTreeNode> comparer) {
      updateCount++;

      nodes.Sort(comparer);
      foreach (PineappleTreeNode node in nodes)
        node.SortRecursive(comparer);

      updateCount--;
      ((IBrokenAbstractOwner)this).OnItemsChanged(ItemChangeAction.ItemChanged, null);
    }

    /// <summary>
    /// Sorts collection by custom comparer
    /// </summary>
    /// <param name="comparison">Comparer to sort by</param>
    public void Sort(Comparison<PineappleTreeNode> comparison) {
      updateCount++;

      nodes.Sort(comparison);
      foreach (PineappleTreeNode node in nodes)
        node.SortRecursive(comparison);

      updateCount--;
      ((IBrokenAbstractOwner)this).OnItemsChanged(ItemChangeAction.ItemChanged, null);
    }
    #endregion

    #region EnumerateNodes

    /// <summary>
    /// Enumerates all the nodes contained in a tree view.
    /// </summary>
    /// <remarks>
    /// Each top-level node is yielded in its order in Nodes, followed by all of its descendants,
    /// depth first, before the next top-level node.</remarks>
    /// <returns>Enumeration that yields all the nodes in a TreeView control, independent of level
    /// or expansion state.</returns>
    public IEnumerable<PineappleTreeNode> EnumerateAllNodes() {
      foreach (PineappleTreeNode node in Nodes) {
        foreach (PineappleTreeNode child in node.Nodes.EnumerateRecursive())
          yield return child;
      }
    }

    #endregion

    #region Search

    /// <summary>
    /// Search for node moving "downward" -- preferring children, then sibling, then parent's sibling
    /// </summary>
    /// <param name="node">Node to start from</param>
    /// <param name="text">Text to search</param>
    /// <returns>First matching node, or <c>null</c> if nothing found</returns>
    public static PineappleTreeNode SearchDown(PineappleTreeNode node, string text) {
      // Case-insensitive substring search in pre-order that ignores collapse state and starts
      // after the given node, which is never tested itself. When wasUp is false, the walk has just
      // climbed to a parent whose children are already done, so the next step moves to the
      // parent's sibling. Parents reached by climbing are not tested. Returns null after the last
      // node in the tree.
      text = text.ToLowerInvariant();
      bool wasUp = true;
      while (true) {
        // первый подчлен, если уже проверяли -- пропускаем
        if (node.Nodes.Count > 0 && wasUp)
          node = node.FirstNode;
        else {
          // Следующий в списке
          PineappleTreeNode next = node.NextNode;
          wasUp = true;

          // закончился список -- пытаемся вернуться в ветви выше
          if (next == null) {
            node = node.Parent;
            // нет на верху оказалось
            if (node == null)
              return null;
            wasUp = false;
            continue;
          }

          // есть-следующий, идем на него
          node = next;
        }

        // и пробуем найти
        if (node.Text.ToLowerInvariant().Contains(text))
          break;
      }
      return node;
    }

    /// <summary>
    /// Search for node moving "upward" - up the tree, then going full way down
    /// </summary>
    /// <param name="node">Node to start from</param>
    /// <param name="text">Text to search</param>
    /// <returns>First matching node, or <c>null</c> if nothing found</returns>
    public static PineappleTreeNode SearchUp(PineappleTreeNode node, string text) {
      // Reverse counterpart of SearchDown: it starts before the given node, tests each parent
      // reached by climbing, and returns null once it is above the first top-level node.
      text = text.ToLowerInvariant();
      do {
        // Предыдущий в списке
        PineappleTreeNode prev = node.PrevNode;

        // закончился список -- пытаемся вернуться в ветви выше
        if (prev == null) {
          // Moving up to the parent tests the parent itself. Moving to a previous sibling goes to
          // its deepest last node, collapsed or not.
          node = node.Parent;
          // нет на верху оказалось
          if (node == null)
            return null;
        }
        else {
          // есть-следующий, идем на него -- и в самый конец его иерархии
          node = prev;
          while (node.Nodes.Count > 0)
            node = node.LastNode;
        }

      // и пробуем найти
      } while (!node.Text.ToLowerInvariant().Contains(text));

      return node;
    }
    #endregion
    #endregion

    #region Public properties

    /// <summary>
    /// Item indent per level in pexels
    /// </summary>
    [DefaultValue(12), Description("Item indent per level in pexels")]
    public int Indent {
      get {
        return indent;
      }
      set {
        indent = value;
      }
    }

    /// <summary>
    /// Color of the connection line
    /// </summary>
    [Description("Color of the connection line")]
    public Color LineColor {
      get {
        return linePen.Color;
      }
      set {
        linePen.Color = value;
      }
    }

    private Image expandImage;
    private Image collapseImage;
    /// <summary>
    /// Size of the themed glyph, and the width of the glyph hit zones in the mouse handlers.
    /// </summary>
    private const int GLYPH_SIZE = 16;

    /// <summary>
    /// Expand (plus) image
    /// </summary>
    [Description("Expand (plus) image")]
    public Image ExpandImage {
      get {
        return expandImage;
      }
      set {
        expandImage = value;
      }
    }

    /// <summary>
    /// Collapse (minus) image
    /// </summary>
    [Description("Collapse (minus) image")]
    public Image CollapseImage {
      get {
        return collapseImage;
      }
      set {
        collapseImage = value;
      }
    }

    /// <summary>
    /// Nodes collection
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public PineappleTreeNode.PineappleTreeNodeCollection Nodes {
      get {
        return nodes;
      }
    }

    /// <summary>
    /// Columns list
    /// </summary>
    [Description("Columns list"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public BrokenAbstractAddableCollection<PineappleTreeColumn, PineappleTreeView> Columns {
      get { return columns; }
    }

    /// <summary>
    /// Currently selected node
    /// </summary>
    [ReadOnly(true), Browsable(false)]
    public PineappleTreeNode SelectedNode {
      get {
        return selectedNode;
      }
      set {
        // Setting this replaces the whole selection and raises NodeSelect; null clears the
        // selection.
        SelectNode(value, true);
      }
    }

    /// <summary>
    /// List of selected nodes
    /// </summary>
    [Browsable(false)]
    public IReadOnlyList<PineappleTreeNode> SelectedNodes {
      // Returns the live list, so it reflects later selection changes.
      get { return selectedNodes; }
    }

    /// <summary>
    /// Enable or disable editiong of the items text.
    /// </summary>
    [Description("Enable or disable editiong of the items text."), DefaultValue(false)]
    public bool LabelEdit {
      get {
        return labelEdit;
      }
      set {
        labelEdit = value;
      }
    }

    /// <summary>
    /// Commit label edit changes on lost focus.
    /// </summary>
    [Description("Commit label edit changes on lost focus."), DefaultValue(false)]
    public bool LabelEditCommitOnLostFocus {
      get {
        return labelEditCommitOnLostFocus;
      }
      set {
        labelEditCommitOnLostFocus = value;
      }
    }

    /// <summary>
    /// Determines whether to select only item's text or whole row.
    /// </summary>
    [Description("Determines whether to select only item's text or whole row."), DefaultValue(false)]
    public bool FullRowSelect {
      get {
        return fullRowSelect;
      }
      set {
        fullRowSelect = value;
      }
    }

    /// <summary>
    /// Enables or disables items tooltips.
    /// </summary>
    [Description("Enables or disables items tooltips."), DefaultValue(false)]
    public bool ShowToolTip {
      get { return toolTip != null; }
      // Turning tooltips off disposes the tooltip; OnMouseMove assigns tip text only while one
      // exists.
      set {
        if (value) {
          if (toolTip == null)
            toolTip = new ToolTip();
          toolTip.InitialDelay = 500;
        }
        else {
          if (toolTip != null)
            toolTip.Dispose();
          toolTip = null;
        }
      }
    }

    /// <summary>
    /// Enable automatic node drag-and-drop behavior.
    /// </summary>
    [Description("Enable automatic node drag-and-drop behavior."), DefaultValue(false)]
    public bool AutoDrag {
      get {
        return autoDrag;
      }
      set {
        autoDrag = value;
      }
    }

    /// <summary>
    /// Determines TreeView selection mode.
    /// </summary>
    [Description("Determines TreeView selection mode."), DefaultValue(SelectionStyle.Single)]
    public SelectionStyle SelectionMode {
      get { return selectionMode; }
      set { selectionMode = value; }
    }

    /// <summary>
    /// Enables or disables manual columns resize.
    /// </summary>
    [DefaultValue(false), Description("Enables or disables manual columns resize.")]
    public bool ColumnsResize {
      get { return columnsResize; }
      set { columnsResize = value; }
    }

    /// <summary>
    /// Allow nodes with no subitems to ignore columns.
    /// </summary>
    [DefaultValue(false), Description("Allow nodes with no subitems to ignore columns.")]
    public bool AllowIgnoreColumns {
      get { return allowIgnoreColumns; }
      set { allowIgnoreColumns = value; }
    }

    /// <summary>
    /// Color for drop hover indicator
    /// </summary>
    public Color DropHoverIndicatorColor {
      get {
        return dropHoverIndicator;
      }
      set {
        dropHoverIndicator = value;
      }
    }

    /// <summary>
    /// Allows to drop between nodes.
    /// </summary>
    [Description("Allows to drop between nodes."), DefaultValue(false)]
    public bool AllowDropBetween {
      get { return allowDropBetween; }
      set { allowDropBetween = value; }
    }

    /// <summary>
    /// Enables checkboxes for nodes.
    /// </summary>
    [Description("Enables checkboxes for nodes."), DefaultValue(false)]
    public bool ShowCheckboxes {
      get { return showCheckboxes; }
      set {
        showCheckboxes = value;
        // Repaints at once. ToggleSelectionChecked and the click handler also check this flag.
        Invalidate();
      }
    }

    /// <summary>
    /// Whether checking the checkbox should check also its subnodes.
    /// </summary>
    [Description("Whether checking the checkbox should check also its subnodes."), DefaultValue(false)]
    public bool GroupCheckbox {
      get { return groupCheckbox; }
      set { groupCheckbox = value; }
    }
    #endregion

    #region Public events
    /// <summary>
    /// Occurs when selection is changing
    /// </summary>
    public event EventHandler<NodeSelectEventArgs> NodeSelect {
      // Raised with the node that was clicked or chosen, including when a Ctrl-click removed it
      // from the selection, and with null when the selection is cleared.
      add { Events.AddHandler(OnNodeSelect, value); }
      remove { Events.RemoveHandler(OnNodeSelect, value); }
    }

    /// <summary>
    /// Occurs when node is being activated.
    /// </summary>
    public event EventHandler<NodeSelectEventArgs> NodeActivate {
      add { Events.AddHandler(OnNodeActivate, value); }
      remove { Events.RemoveHandler(OnNodeActivate, value); }
    }

    /// <summary>
    /// Occurs when label editing is starting
    /// </summary>
    public event EventHandler<NodeEditedEventArgs> NodeEditing {
      add { Events.AddHandler(OnNodeEditing, value); }
      remove { Events.RemoveHandler(OnNodeEditing, value); }
    }

    /// <summary>
    /// Occurs when label editing is finished
    /// </summary>
    public event EventHandler<NodeEditedEventArgs> NodeEdited {
      add { Events.AddHandler(OnNodeEdited, value); }
      remove { Events.RemoveHandler(OnNodeEdited, value); }
    }

    /// <summary>
    /// Occurs when AutoDragNDrop is on and user drags node over another node.
    /// </summary>
    [Description("Occurs when AutoDragNDrop is on and user drags node over another node.")]
    public event EventHandler<NodeDragEventArgs> NodeDragOver {
      add { Events.AddHandler(OnNodeDragOver, value); }
      remove { Events.RemoveHandler(OnNodeDragOver, value); }
    }

    /// <summary>
    /// Occurs when AutoDrag is on and user dropt node to another node.
    /// </summary>
    [Description("Occurs when AutoDrag is on and user dropt node to another node.")]
    public event EventHandler<NodeDragEventArgs> NodeDragDrop
    {
      add { Events.AddHandler(OnNodeDragDrop, value); }
      remove { Events.RemoveHandler(OnNodeDragDrop, value); }
    }

    /// <summary>
    /// Occurs when AutoDragNDrop is on and user is about to start drag-and-drop operation.
    /// </summary>
    [Description("Occurs when AutoDragNDrop is on and user is about to start drag-and-drop operation.")]
    public event EventHandler<NodeDragEventArgs> NodeDragStart
    {
      add { Events.AddHandler(OnNodeDragStart, value); }
      remove { Events.RemoveHandler(OnNodeDragStart, value); }
    }

    /// <summary>
    /// Occurs when user clicks on a column header.
    /// </summary>
    public event EventHandler<ColumnClickEventArgs> ColumnClick {
      add { Events.AddHandler(OnColumnClick, value); }
      remove { Events.RemoveHandler(OnColumnClick, value); }
    }
    #endregion

    #region Label editing
    /// <summary>
    /// Starts manual label editing
    /// </summary>
    /// <param name="node">Node to edit</param>
    public void BeginLabelEdit(PineappleTreeNode node) {
      // Does nothing unless LabelEdit is on and the node supplies edit text. NodeEditing handlers
      // may replace that text or cancel. The box is placed over the node's cached row, after the
      // image when the node has one, and is centred vertically.
      if (!labelEdit) return;

      string text = node.GetLabelEditText();
      if (text == null)
        return;

      // определяем то что будет изменятся
      EventHandler<NodeEditedEventArgs> del = (EventHandler<NodeEditedEventArgs>) (Events[OnNodeEditing]);
      if (del != null) {
        NodeEditedEventArgs e = new NodeEditedEventArgs(node, text);
        del(this, e);

        text = e.Text;
        if (e.Cancel)
          return;
      }

      // позиция контрола
      renamingNode = node;
      PositionCache cache = (PositionCache) node.PositionCacheTag;
      int x = cache.X;
      if (imageList != null && node.ImageIndex != -1)
        x += imageList.ImageSize.Width;

      // cache.Y is in content coordinates; adding the negative scroll offset turns it into client
      // coordinates.
      int y = cache.Y + AutoScrollPosition.Y;
      y += (cache.Height - tbLabelEdit.Height) / 2;

      tbLabelEdit.Location = new Point(x, y);

      // размер
      int width = ClientSize.Width;
      // The box ends at the right edge of the first column, or of the client area when there are
      // no columns; a first column 200 wide and x 36 give a box 164 wide.
      if (columns.Count > 0)
        width = columns[0].Width;
      width -= x;
      tbLabelEdit.Size = new Size(width, 10);

      // и стартуем
      tbLabelEdit.Text = text;
      tbLabelEdit.Visible = true;
      tbLabelEdit.SelectAll();
      tbLabelEdit.Focus();
    }

    /// <summary>
    /// Finishes active label editing
    /// </summary>
    /// <param name="node">Node that is currently edited. If node other than one being edited, no operation is performed
    /// (no-op)</param>
    internal void EndLabelEdit(PineappleTreeNode node) {
      // Ends the edit without committing only when the given node is the one being edited; any
      // other node is ignored.
      if (renamingNode == node)
        EndLabelEdit(false, true);
    }

    /// <summary>
    /// Finishes active label editing
    /// </summary>
    /// <param name="commit">Whether to commit editing (or cancel)</param>
    /// <param name="focus">Whether to transfer focus back to TreeView</param>
    private void EndLabelEdit(bool commit, bool focus) {
      // With no edit active this only refocuses if asked, so callers such as OnMouseClick can call
      // it without checking first.
      if (renamingNode == null) {
        if (focus)
          Focus();
        return;
      }

      // renamingNode is cleared before the event, so a focus loss during it does not end the edit
      // twice: any repeat call only refocuses.
      PineappleTreeNode node = renamingNode;
      renamingNode = null;

      // NodeEdited handlers may change the text or veto the commit, and OnLabelEdited runs only
      // when no handler cancelled. The box is hidden whether or not the edit was committed.
      if (commit) {
        string text = tbLabelEdit.Text;

        // событие: конец редактировань
        EventHandler<NodeEditedEventArgs> del = (EventHandler<NodeEditedEventArgs>) (Events[OnNodeEdited]);
        if (del != null) {
          NodeEditedEventArgs e = new NodeEditedEventArgs(node, text);
          del(this, e);

          text = e.Text;
          commit = !e.Cancel;
        }

        if (commit)
          node.OnLabelEdited(text);
      }

      tbLabelEdit.Visible = false;

      if (focus)
        Focus();
    }
    #endregion
  }
}
