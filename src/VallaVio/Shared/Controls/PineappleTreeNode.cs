/*
 * Models one node of an owner-drawn tree view. A node holds text, a child collection, optional
 * subitems for extra columns, and checkbox, icon and colour indexes, and it measures and paints
 * its own row. Adding a node to a PineappleTreeNodeCollection attaches its whole subtree to that
 * collection's view and sets parent and levels; removing it detaches the subtree, clears its
 * selection and ends its label edit. Changes flow upward: a node or its collection calls
 * IBrokenAbstractOwner.OnItemsChanged on the owning node, which recomputes group checkbox state
 * and forwards the change to the view. GetTextRectangle reads the text size cached by
 * UpdateTextSize, which MeasureNodeHeight runs, so measuring must come first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Windows.Forms.VisualStyles;

namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// Implements IBrokenAbstractOwner so its child collection and subitems can report changes to it,
  /// and IBrokenAbstractCreator to build PineappleTreeSubitem objects from text.
  /// </summary>
  internal class PineappleTreeNode: IBrokenAbstractOwner, IBrokenAbstractCreator<PineappleTreeSubitem>
  {
    #region collection
    /// <summary>
    /// Child list of either a node or the view itself; each constructor sets just one of ownerNode
    /// and ownerView. Insert, remove and clear keep every node's owner view, parent, level and
    /// position cache in step, and report the change to the owner.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class PineappleTreeNodeCollection: Collection<PineappleTreeNode>
    {
      private PineappleTreeNode ownerNode;
      private PineappleTreeView ownerView;

      public PineappleTreeNodeCollection(PineappleTreeNode ownerNode)
      {
        this.ownerNode=ownerNode;
      }

      public PineappleTreeNodeCollection(PineappleTreeView ownerView)
      {
        this.ownerView=ownerView;
      }

      /// <summary>
      /// For a node's collection the view is read from the owner node on each call, so it is null
      /// until that node is attached to a view.
      /// </summary>
      private PineappleTreeView GetOwnerView()
      {
        if (ownerView!=null)
          return ownerView;
        return ownerNode.TreeView;
      }

      /// <summary>
      /// A view-owned collection always notifies the view. A node-owned one stays silent while its
      /// node is collapsed; Collapse and Expand send their own notices.
      /// </summary>
      private void UpdateOwner(ItemChangeAction action)
      {
        if (ownerView!=null)
          ((IBrokenAbstractOwner)ownerView).OnItemsChanged(action, this);
        else if (ownerNode!=null && !ownerNode.isCollapsed)
          ((IBrokenAbstractOwner)ownerNode).OnItemsChanged(action, this);
      }

      protected override void InsertItem(int index, PineappleTreeNode item)
      {
        base.InsertItem(index, item);
        // The whole subtree takes the owner view and its depths. Top-level nodes get level 0 and
        // others get the parent's level plus one, so a node added under a level-2 node gets 3 and
        // its children get 4.
        item.SetOwnerRecursive(GetOwnerView());
        item.SetLevelRecursive(ownerView!=null ? 0 : ownerNode.level+1);
        // parent stays null for top-level nodes, which GetOwnerCollection and BuildPath use to
        // find the view's list or to stop.
        item.parent=ownerNode;
        // Any cached position is stale at the new place.
        item.PositionCacheTag=null;
        UpdateOwner(ItemChangeAction.ItemChanged);
      }

      protected override void RemoveItem(int index)
      {
        // Detach runs while the node is still in the list, so its selection and label edit are
        // ended before it leaves.
        Detach(this[index]);
        base.RemoveItem(index);
        UpdateOwner(ItemChangeAction.ItemRemoved);
      }

      protected override void ClearItems()
      {
        // Each node is detached first, and one removal notice goes out after the list is empty.
        foreach (PineappleTreeNode node in this)
          Detach(node);
        base.ClearItems();
        UpdateOwner(ItemChangeAction.ItemRemoved);
      }

      /// <summary>
      /// Takes a node that is being removed out of the selection, ends its label edit and detaches it.
      /// </summary>
      private void Detach(PineappleTreeNode node)
      {
        PineappleTreeView ownerView=GetOwnerView();

        if (node.Selected && ownerView!=null)
          ownerView.SelectedNode=null;

        if (ownerView!=null)
          ownerView.EndLabelEdit(node);

        // The owner is cleared for the whole subtree, but levels keep their old values until
        // InsertItem sets them again.
        node.SetOwnerRecursive(null);
        node.parent=null;
        node.PositionCacheTag=null;
      }

      public PineappleTreeNode Add(string text)
      {
        PineappleTreeNode node=new PineappleTreeNode(text);
        Add(node);
        return node;
      }

      /// <summary>
      /// Orders by node text with the invariant culture, on this level only; SortRecursive covers a
      /// whole subtree.
      /// </summary>
      public void Sort(bool ascending)
      {
        if (ascending)
          Sort(ComparisonAsc);
        else
          Sort(ComparisonDesc);
      }

      public void SortLikeFolders()
      {
        // Nodes that have children come before nodes that have none, and each group is ordered by
        // text.
        Sort(ComparisonFolders);
      }

      /// <summary>
      /// Rebuilds the list through the base methods, so no node is detached or re-attached and no
      /// per-item notice is sent. BeginUpdate and EndUpdate bracket the work when a view is known.
      /// List.Sort is not stable, so nodes that compare equal may swap places.
      /// </summary>
      public void Sort(IComparer<PineappleTreeNode> comparer)
      {
        PineappleTreeView ownerView=GetOwnerView();
        if (ownerView!=null)
          ownerView.BeginUpdate();

        List<PineappleTreeNode> sorted=new List<PineappleTreeNode>(this);
        // Clearing before the sort is harmless because the copy already holds every node.
        base.ClearItems();
        sorted.Sort(comparer);

        int index=0;
        foreach (PineappleTreeNode node in sorted)
          base.InsertItem(index++, node);

        if (ownerView!=null)
          ownerView.EndUpdate();
      }

      /// <summary>
      /// Same steps as the comparer overload.
      /// </summary>
      public void Sort(Comparison<PineappleTreeNode> comparison)
      {
        PineappleTreeView ownerView=GetOwnerView();
        if (ownerView!=null)
          ownerView.BeginUpdate();

        List<PineappleTreeNode> sorted=new List<PineappleTreeNode>(this);
        base.ClearItems();
        sorted.Sort(comparison);

        int index=0;
        foreach (PineappleTreeNode node in sorted)
          base.InsertItem(index++, node);

        if (ownerView!=null)
          ownerView.EndUpdate();
      }

      private static int ComparisonAsc(PineappleTreeNode node1, PineappleTreeNode node2)
      {
        return string.Compare(node1.text, node2.text, StringComparison.InvariantCulture);
      }

      private static int ComparisonDesc(PineappleTreeNode node1, PineappleTreeNode node2)
      {
        return string.Compare(node2.text, node1.text, StringComparison.InvariantCulture);
      }

      /// <summary>
      /// Example: if node1 is "alpha" with no children and node2 is "beta" with two children, the
      /// result is 1, so "beta" sorts first. Two leaves, or two parents, fall through to the text
      /// comparison.
      /// </summary>
      private static int ComparisonFolders(PineappleTreeNode node1, PineappleTreeNode node2)
      {
        if (node1.nodes.Count==0 && node2.nodes.Count>0)
          return 1;
        if (node1.nodes.Count>0 && node2.nodes.Count==0)
          return -1;

        return string.Compare(node1.text, node2.text, StringComparison.InvariantCulture);
      }

      /// <summary>
      /// Pre-order walk. A node-owned collection yields its owner first, then each child's
      /// collection yields that child and its descendants. Called on the view's collection, it
      /// yields every node with no extra root entry.
      /// </summary>
      public IEnumerable<PineappleTreeNode> EnumerateRecursive()
      {
        if (ownerNode!=null)
          yield return ownerNode;

        foreach (PineappleTreeNode node in this)
        {
          foreach (PineappleTreeNode subnode in node.nodes.EnumerateRecursive())
            yield return subnode;
        }
      }
    }
    #endregion

    /// <summary>
    /// Owning view, shared by the whole subtree; null while detached.
    /// </summary>
    protected PineappleTreeView treeView;
    private PineappleTreeNode parent;
    /// <summary>
    /// Starts false, so a new node is expanded.
    /// </summary>
    private bool isCollapsed;

    private PineappleTreeNodeCollection nodes;
    protected BrokenAbstractAddableCollection<PineappleTreeSubitem, PineappleTreeNode> subitems;

    /// <summary>
    /// Depth: 0 for top-level nodes.
    /// </summary>
    protected int level;
    protected string text;
    private string toolTipText;
    private bool selected;
    private object tag;

    /// <summary>
    /// A checkbox shows only when both this flag and the view's ShowCheckboxes are on.
    /// </summary>
    private bool showCheckbox=true;
    private Font font;
    private bool isChecked;
    /// <summary>
    /// isMixed is set by OnChildChecked when the visible child checkboxes disagree, and is passed
    /// to the checkbox drawing.
    /// </summary>
    private bool isMixed;
    private Padding iconPadding;
    private Padding textPadding;
    /// <summary>
    /// While set, UpdateTreeView and OnCheckedChanged on this node return at once.
    /// </summary>
    private bool eventsLock;

    /// <summary>
    /// -1 means none for each of these indexes; the highlight and backlight ones index the view's
    /// Highlights and Backlights lists.
    /// </summary>
    protected int highlightColorIndex=-1;
    protected int backlightColorIndex=-1;
    protected int imageIndex=-1;
    protected int collapsedImageIndex=-1;
    protected int stateImageIndex=-1;

    /// <summary>
    /// Opaque slot for the view; reset to null whenever the node is attached or detached.
    /// </summary>
    internal object PositionCacheTag;

    /// <summary>
    /// Cache for UpdateTextSize: textSizeDirty forces a remeasure, and lastColumnWidth is the width
    /// the text was last wrapped to.
    /// </summary>
    private Size textSize=Size.Empty;
    private bool textSizeDirty=true;
    private int lastColumnWidth=-1;

    /// <summary>
    /// Shared by all nodes and filled in by CanUseThemesRenderer.
    /// </summary>
    protected static VisualStyleRenderer rendererSelected;
    protected static VisualStyleRenderer rendererSelectedHovered;
    protected static VisualStyleRenderer rendererHovered;
    protected static VisualStyleRenderer rendererLostFocusSelected;

    /// <summary>
    /// The four renderers are created once, on first use, and shared by every node. Part 1 is the
    /// tree item; the numbers 2, 3, 5 and 6 pick its hot, selected, lost-focus and hot-selected
    /// states. Returns false, and creates nothing, when visual styles are off or the current style does not
    /// define the Explorer tree view, as GTK's does not.
    /// </summary>
    protected static bool CanUseThemesRenderer()
    {
      if (!VisualStyleRenderer.IsSupported || !VisualStyleRenderer.IsElementDefined(VisualStyleElement.CreateElement("Explorer::TreeView", 1, 3)))
        return false;

      if (rendererSelected==null)
      {
        rendererSelected=new VisualStyleRenderer("Explorer::TreeView", 1, 3);
        rendererSelectedHovered=new VisualStyleRenderer("Explorer::TreeView", 1, 6);
        rendererHovered=new VisualStyleRenderer("Explorer::TreeView", 1, 2);
        rendererLostFocusSelected=new VisualStyleRenderer("Explorer::TreeView", 1, 5);
      }

      return true;
    }

    /// <summary>
    /// Chains to the parameterless constructor so the child and subitem collections exist before
    /// the text is set.
    /// </summary>
    public PineappleTreeNode(string text): this()
    {
      this.text=text;
    }

    public PineappleTreeNode()
    {
      // The child collection is bound to this node, so nodes added to it get this node as their
      // parent.
      nodes=new PineappleTreeNodeCollection(this);
      subitems=new BrokenAbstractAddableCollection<PineappleTreeSubitem, PineappleTreeNode>(this);
    }

    /// <summary>
    /// Returns the text area starting at bounds.X, sized by the cached textSize plus text paddings.
    /// With includingIcon it widens to also cover the checkbox and icon; otherwise it is shifted
    /// right past them. Example: a 16-pixel image with 4 pixels of view icon padding, plus a
    /// 13-pixel checkbox with 4 pixels of padding, gives an iconSize of 37.
    /// </summary>
    internal Rectangle GetTextRectangle(Graphics g, Rectangle bounds, bool includingIcon)
    {
      int x=bounds.X;
      int iconSize=0;

      if (imageIndex!=-1 && treeView.ImageList!=null)
        iconSize+=treeView.ImageList.ImageSize.Width+treeView.IconPadding.Horizontal+iconPadding.Horizontal;

      // DrawNode draws the checkbox before the icon and the text
      if (showCheckbox && treeView.ShowCheckboxes)
        iconSize+=treeView.CheckboxSize.Width+treeView.CheckboxPadding.Horizontal;

      // Node, view and first-column text paddings add up.
      Padding pad=textPadding+treeView.TextPadding;
      if (treeView.Columns.Count>0)
        pad+=treeView.Columns[0].TextPadding;

      if (includingIcon)
        return new Rectangle(x, bounds.Y, textSize.Width+pad.Horizontal+iconSize, textSize.Height+pad.Vertical);
      return new Rectangle(x+iconSize, bounds.Y, textSize.Width+pad.Horizontal, textSize.Height+pad.Vertical);
    }

    /// <summary>
    /// Keeps textSize current with as little measuring as possible. With no columns, the text is
    /// measured on one unbounded line and cached until it is marked dirty. With columns, it is
    /// wrapped to the width left in the first column and measured again only when that width or the
    /// text changes. Example: column width 200, indent x 20, checkbox 13+4, icon 16+4 and no
    /// paddings leave 143 pixels.
    /// </summary>
    private void UpdateTextSize(Graphics g, int x)
    {
      if (treeView.Columns.Count==0)
      {
        if (!textSizeDirty)
          return;

        textSize=TextRenderer.MeasureText(g, text, Font, new Size(int.MaxValue, int.MaxValue));
        // In this case the vertical paddings are kept inside the cached height.
        textSize=new Size(textSize.Width, textSize.Height+textPadding.Vertical+treeView.TextPadding.Vertical);
        textSizeDirty=false;
        return;
      }

      PineappleTreeColumn column=treeView.Columns[0];

      int width=column.Width-x;
      // The text may then wrap across the whole row's width.
      if (subitems.Count==0 && treeView.AllowIgnoreColumns)
      {
        // add skipped columns if single row is present
        for (int i=1; i<treeView.Columns.Count; i++)
          width+=treeView.Columns[i].Width;
      }

      if (showCheckbox && treeView.ShowCheckboxes)
        width-=treeView.CheckboxSize.Width+treeView.CheckboxPadding.Horizontal;

      // Room for an icon is kept only where DrawNode draws one
      if (treeView.ImageList!=null && imageIndex!=-1)
        width-=treeView.ImageList.ImageSize.Width+treeView.IconPadding.Horizontal+IconPadding.Horizontal;

      width-=column.TextPadding.Horizontal+TextPadding.Horizontal+treeView.TextPadding.Horizontal;
      // A changed indent or column width alone is enough to trigger a remeasure.
      if (width==lastColumnWidth && !textSizeDirty)
        return;

      textSize=TextRenderer.MeasureText(g, text, Font, new Size(width, int.MaxValue), column.GetFormatFlags());
      lastColumnWidth=width;
      textSizeDirty=false;
    }

    #region Collapse/expand

    /// <summary>
    /// Collapses node
    /// </summary>
    /// <param name="recursive">If true, collapses subnodes recursively</param>
    public void Collapse(bool recursive=false)
    {
      // Children are collapsed after this node has sent its notice, and each of them also notifies
      // the view.
      isCollapsed=true;
      UpdateTreeView(ItemChangeAction.ItemChanged);

      if (recursive)
      {
        foreach (PineappleTreeNode node in nodes)
          node.Collapse(true);
      }
    }

    /// <summary>
    /// Expands node
    /// </summary>
    /// <param name="recursive">If true, expands subnodes recursively</param>
    public void Expand(bool recursive=false)
    {
      // Cleared before OnExpand so an override sees the node as expanded. Nodes the override adds
      // to Nodes are then reported, because the collection is silent only while its node is
      // collapsed.
      isCollapsed=false;

      if (!OnExpand())
      {
        // A false result cancels: the node goes back to collapsed, the view is told, and the
        // children are left alone even when recursive is set.
        isCollapsed=true;
        UpdateTreeView(ItemChangeAction.ItemChanged);
        return;
      }

      UpdateTreeView(ItemChangeAction.ItemChanged);

      if (recursive)
      {
        foreach (PineappleTreeNode node in nodes)
          node.Expand(true);
      }
    }
    #endregion

    #region navigation
    /// <summary>
    /// The first child node; throws when this node has no children.
    /// </summary>
    [Browsable(false)]
    public PineappleTreeNode FirstNode
    {
      get
      {
        return nodes[0];
      }
    }

    [Browsable(false)]
    public PineappleTreeNode LastNode
    {
      // Throws ArgumentOutOfRangeException when there are no children, as Collection<T> does for
      // index -1.
      get
      {
        return nodes[nodes.Count-1];
      }
    }

    [Browsable(false)]
    public PineappleTreeNode PrevNode
    {
      get
      {
        // Looks this node up among its siblings, which for a top-level node means the view's list;
        // returns null for the first sibling.
        PineappleTreeNodeCollection owner=GetOwnerCollection();
        int index=owner.IndexOf(this);
        if (index<=0)
          return null;

        return owner[index-1];
      }
    }

    public PineappleTreeNode NextNode
    {
      get
      {
        // Returns null for the last sibling.
        PineappleTreeNodeCollection owner=GetOwnerCollection();
        int index=owner.IndexOf(this);
        if (index>=owner.Count-1)
          return null;

        return owner[index+1];
      }
    }

    [Browsable(false)]
    public void EnsureVisible()
    {
      treeView.EnsureVisible(this);
    }
    #endregion

    /// <summary>
    /// Goes through the owning collection, so the node is detached and the owner is notified as
    /// with any removal.
    /// </summary>
    public void Remove()
    {
      if (parent!=null)
        parent.nodes.Remove(this);
      else
        treeView.Nodes.Remove(this); // we are top-node
    }

    /// <summary>
    /// Joins the texts from the top-level ancestor down to this node. Example: "root" &gt; "docs"
    /// &gt; "a.txt" with "/" gives "root/docs/a.txt". A delimiter is added only after something has
    /// been appended, so an empty text at the front leaves no leading delimiter.
    /// </summary>
    public string BuildPath(string delimiter)
    {
      List<string> buffer=new List<string>();
      for (PineappleTreeNode node=this; node!=null; node=node.parent)
        buffer.Add(node.text);

      // it is inversed!
      buffer.Reverse();

      StringBuilder res=new StringBuilder();
      foreach (string t in buffer)
      {
        if (res.Length>0)
          res.Append(delimiter);

        res.Append(t);
      }

      return res.ToString();
    }

    public T GetTag<T>() where T: class
    {
      // Returns null when no tag is set or the tag is not a T.
      return Tag as T;
    }

    /// <returns>Node height in pixels</returns>
    public virtual int MeasureNodeHeight(Graphics g, int x, int width)
    {
      // Refreshes the cached text size first, which GetTextRectangle relies on later. The height
      // is the largest of the text row, each subitem shown in a later column, and the icon.
      // Example: text 15 plus paddings 2, 2 and 0 gives 19, and a 24-pixel icon with 4 pixels of
      // padding raises it to 28.
      UpdateTextSize(g, x);
      int result=textSize.Height;

      if (treeView.Columns.Count>0)
      {
        result+=treeView.Columns[0].TextPadding.Vertical+treeView.TextPadding.Vertical+textPadding.Vertical;

        // Subitem i sits in column i+1; subitems without a column, or columns without a subitem,
        // are skipped.
        for (int i=0; i<treeView.Columns.Count-1 && i<subitems.Count; i++)
        {
          PineappleTreeColumn column=treeView.Columns[i+1];
          int height=subitems[i].MeasureHeight(g, column);

          if (height>result)
            result=height;
        }
      }

      if (treeView.ImageList!=null && imageIndex!=-1)
      {
        int iconHeight=treeView.ImageList.ImageSize.Height+treeView.IconPadding.Vertical+iconPadding.Vertical;
        if (iconHeight>result)
          result=iconHeight;
      }

      return result;
    }

    public virtual void DrawNodeBackground(Graphics g, Rectangle bounds, ListItemRenderFlags flags)
    {
      #region Paint background
      // finally stop drawing if we are not in the visible area
      if (bounds.Bottom<0 || bounds.Y>treeView.ClientSize.Height)
        return;

      // draw backlight
      if (backlightColorIndex!=-1)
      {
        // The backlight spans the full client width, not just the node bounds.
        using (Brush bkgBrush=new SolidBrush(treeView.Backlights[backlightColorIndex].Color))
          g.FillRectangle(bkgBrush, treeView.ClientRectangle.X, bounds.Y, treeView.ClientRectangle.Width, bounds.Height);
      }
      #endregion
    }

    /// <summary>
    /// Fills the selection and picks the text colour. A selected row gets the system highlight,
    /// over the whole row with FullRowSelect or over checkbox, icon and text otherwise, plus a
    /// focus rectangle while the view has focus. An unselected row uses the node's highlight colour
    /// when its index is in range. A disabled view greys the text.
    /// </summary>
    protected void DrawSelection(Graphics g, Rectangle bounds, ListItemRenderFlags flags, out Color color)
    {
      if (treeView.Enabled)
      {
        // draw selection rectangle
        if ((flags & ListItemRenderFlags.Selected)!=0)
        {
          Rectangle rect;

          if (treeView.FullRowSelect)
            rect=bounds;
          else
            rect=GetTextRectangle(g, bounds, true);

          g.FillRectangle(SystemBrushes.Highlight, rect);

          if (treeView.Focused)
            ControlPaint.DrawFocusRectangle(g, rect);

          color=SystemColors.HighlightText;
        }
        else
        {
          if (highlightColorIndex>=0 && highlightColorIndex<treeView.Highlights.Count)
            color=treeView.Highlights[highlightColorIndex].Color;
          else
            color=SystemColors.ControlText;
        }
      }
      else
        color=SystemColors.GrayText;
    }

    /// <summary>
    /// Themed version; the rectangle runs from x 0 to bounds.Right. The checks run in order so a
    /// later one wins: selected, then hovered, then both together picks the hot-selected part. A
    /// disabled view uses the lost-focus look whatever the flags, and the text colour is always
    /// ControlText.
    /// </summary>
    protected void DrawThemedSelection(Graphics g, Rectangle bounds, ListItemRenderFlags flags, out Color color)
    {
      Rectangle rect=new Rectangle(0, bounds.Y, bounds.Right, bounds.Height);
      VisualStyleRenderer renderer=null;

      if (!treeView.Enabled)
      {
        renderer=rendererLostFocusSelected;
      }
      else
      {
        if ((flags & ListItemRenderFlags.Selected)!=0)
          renderer=rendererSelected;

        if ((flags & ListItemRenderFlags.Hovered)!=0)
          renderer=rendererHovered;

        if ((flags & (ListItemRenderFlags.Hovered|ListItemRenderFlags.Selected))==(ListItemRenderFlags.Hovered|ListItemRenderFlags.Selected))
          renderer=rendererSelectedHovered;
      }

      if (renderer!=null)
        renderer.DrawBackground(g, rect);

      color=SystemColors.ControlText;
    }


    /// <summary>
    /// The cell's own highlight index wins over the column's, and either one replaces foreColor,
    /// including a selected row's highlight text colour.
    /// </summary>
    protected virtual void DrawCell(Graphics g, Rectangle bounds, Color foreColor, PineappleTreeColumn column,
      string text, Font font, int highlightIndex, int columnIndex)
    {
      if (column.HighlightIndex!=-1)
        foreColor=treeView.Highlights[column.HighlightIndex].Color;

      if (highlightIndex!=-1)
        foreColor=treeView.Highlights[highlightIndex].Color;

      TextRenderer.DrawText(g, text, font, bounds, foreColor, column.GetFormatFlags());
    }

    /// <summary>
    /// Paints one row: the selection (themed when the Explorer style is available), then checkbox,
    /// icon and text, with each drawing call moving curX past what it drew. With no columns the
    /// text fills the rest of the bounds; with columns the node text goes in column 0 and the
    /// subitems go in the following columns.
    /// </summary>
    public virtual void DrawNode(Graphics g, Rectangle bounds, ListItemRenderFlags flags)
    {
      // finally stop drawing if we are not in the visible area
      if (bounds.Bottom<0 || bounds.Y>treeView.ClientSize.Height)
        return;

      #region Paint main row
      Color foreColor;
      if (CanUseThemesRenderer())
        DrawThemedSelection(g, bounds, flags, out foreColor);
      else
        DrawSelection(g, bounds, flags, out foreColor);
      #endregion

      #region Draw columns and subitems
      Padding pad=textPadding+treeView.TextPadding;

      int curX=bounds.X;

      int imageIdx=imageIndex;
      // A collapsed node shows collapsedImageIndex when one is set.
      if (isCollapsed && collapsedImageIndex!=-1)
        imageIdx=collapsedImageIndex;

      if (treeView.Columns.Count==0)
      {
        // if we have no columns, then draw plain node
        if (showCheckbox && treeView.ShowCheckboxes)
          BrokenControlHelper.DrawCheckbox(g, ref curX, bounds.Y, bounds.Height, treeView.CheckboxPadding, flags,
            treeView, isChecked, isMixed);

        if (treeView.ImageList!=null && imageIdx!=-1)
          BrokenControlHelper.DrawIcon(g, ref curX, bounds.Y, treeView, iconPadding, imageIdx, stateImageIndex);

        // The node's highlight colour replaces the selection colour here too.
        if (highlightColorIndex!=-1)
          foreColor=treeView.Highlights[highlightColorIndex].Color;

        TextRenderer.DrawText(g, text, Font, new Rectangle(curX+pad.Left, bounds.Y+pad.Top, bounds.Width-(curX-bounds.X)-pad.Horizontal,
          bounds.Height), foreColor, TextFormatFlags.WordEllipsis);
        return;
      }

      // draw columns
      PineappleTreeColumn column=treeView.Columns[0];

      if (showCheckbox && treeView.ShowCheckboxes)
        BrokenControlHelper.DrawCheckbox(g, ref curX, bounds.Y, bounds.Height, treeView.CheckboxPadding, flags, treeView,
          isChecked, isMixed);

      if (treeView.ImageList!=null && imageIdx!=-1)
        BrokenControlHelper.DrawIcon(g, ref curX, bounds.Y, treeView, iconPadding, imageIdx, stateImageIndex);

      // curX already includes the indent at bounds.X, so deeper nodes get a narrower first cell.
      int columnWidth=column.Width-curX-column.TextPadding.Horizontal-pad.Horizontal;
      if (subitems.Count==0 && treeView.AllowIgnoreColumns)
      {
        // add skipped columns if single row is present
        for (int i=1; i<treeView.Columns.Count; i++)
          columnWidth+=treeView.Columns[i].Width;
      }

      DrawCell(g, new Rectangle(curX+column.TextPadding.Left+pad.Left, bounds.Y+column.TextPadding.Top+pad.Top,
        columnWidth, bounds.Height-column.TextPadding.Vertical-pad.Vertical), foreColor, column, text, Font, highlightColorIndex, 0);

      // Later columns start at the first column's right edge whatever the indent, so subitems line
      // up across levels.
      curX=column.Width;

      for (int i=0; i<treeView.Columns.Count-1 && i<subitems.Count; i++)
      {
        PineappleTreeSubitem subitem=subitems[i];
        column=treeView.Columns[i+1];

        DrawCell(g, new Rectangle(curX+column.TextPadding.Left+pad.Left, bounds.Y+column.TextPadding.Top+pad.Top,
          column.Width-column.TextPadding.Horizontal-pad.Horizontal, bounds.Height-column.TextPadding.Vertical-pad.Vertical),
          foreColor, column, subitem.Text, subitem.Font, subitem.HighlightIndex, i+1);

        curX+=column.Width;
      }
      #endregion
    }

    /// <summary>
    /// Empty hooks for subclasses.
    /// </summary>
    public virtual void DoubleClick()
    {
    }

    public virtual void Click()
    {
    }

    /// <summary>
    /// The text offered in the label editor.
    /// </summary>
    public virtual string GetLabelEditText()
    {
      return text;
    }

    /// <summary>
    /// Goes through Text, so the size is remeasured and the view is told.
    /// </summary>
    public virtual void OnLabelEdited(string value)
    {
      Text=value;
    }

    /// <summary>
    /// eventsLock stops the children, while they are being set here, from running their own change
    /// handling and each notifying the parent. With group checkboxes on, the parent is refreshed
    /// once, after them.
    /// </summary>
    protected virtual void OnCheckedChanged()
    {
      if (eventsLock)
        return;

      // Nothing to do while detached or while the node or the view shows no checkbox.
      if (treeView==null || !treeView.ShowCheckboxes || !showCheckbox)
        return;

      if (treeView.GroupCheckbox)
      {
        eventsLock=true;
        // Each child whose state changes runs its own OnCheckedChanged, which pushes the value
        // down its subtree and calls back into this node's OnChildChecked.
        for (int i=0; i<nodes.Count; i++)
          nodes[i].IsChecked=isChecked;
        eventsLock=false;

        if (parent!=null)
          parent.OnChildChecked();
      }

      // Repaints whether or not group checkboxes are on.
      UpdateTreeView(ItemChangeAction.Repaint);
    }

    /// <summary>
    /// Rebuilds isChecked and isMixed from the children that show a checkbox: the first such child
    /// sets the state, and any child that differs marks the node mixed. Example: checked, then
    /// unchecked gives isChecked true and isMixed true. With no such child, isMixed becomes false
    /// and isChecked is kept. Fields are written directly, so no change handling or repaint runs
    /// here.
    /// </summary>
    protected virtual void OnChildChecked()
    {
      bool found=false;
      bool setChecked=false;

      isMixed=false;
      for (int i=0; i<nodes.Count; i++)
      {
        if (!nodes[i].showCheckbox)
          continue;

        if (!found)
        {
          found=true;
          setChecked=nodes[i].isChecked;
        }
        else if (nodes[i].isChecked!=setChecked)
        {
          isMixed=true;
        }
      }

      if (found && isChecked!=setChecked)
        isChecked=setChecked;

      // every ancestor is recomputed in turn
      if (parent!=null)
        parent.OnChildChecked();
    }

    /// <summary>
    /// Hook run by Expand; returning false cancels the expansion.
    /// </summary>
    protected virtual bool OnExpand()
    {
      return true;
    }

    public override string ToString()
    {
      return "PTN: "+text;
    }

    [Browsable(false)]
    public PineappleTreeView TreeView
    {
      get { return treeView; }
    }

    public PineappleTreeNodeCollection Nodes
    {
      get { return nodes; }
    }

    [Browsable(false)]
    public bool IsCollapsed
    {
      get { return isCollapsed; }
    }

    [Browsable(false)]
    public int Level
    {
      get { return level; }
    }

    public string Text
    {
      get { return text; }
      set
      {
        // An equal value does nothing; otherwise the cached size is marked stale and the view is
        // told.
        if (text==value)
          return;

        text=value;
        textSizeDirty=true;
        UpdateTreeView(ItemChangeAction.ItemChanged);
      }
    }

    public string ToolTipText
    {
      get { return toolTipText; }
      set { toolTipText=value; }
    }

    [ReadOnly(true)]
    [Browsable(false)]
    public bool Selected
    {
      get { return selected; }
      set
      {
        // Only repaints; the view's SelectedNode is not changed here.
        selected=value;
        if (treeView!=null)
          treeView.InternalRepaint();
      }
    }

    [Browsable(false)]
    public PineappleTreeNode Parent
    {
      get { return parent; }
    }

    public object Tag
    {
      get { return tag; }
      set { tag=value; }
    }

    [DefaultValue(-1)]
    public int HighlightColorIndex
    {
      get { return highlightColorIndex; }
      set
      {
        // Any value other than -1 must be a valid index into the view's Highlights list, which
        // DrawNode and DrawCell read without a check.
        highlightColorIndex=value;
        if (treeView!=null)
          treeView.Invalidate();
      }
    }

    [DefaultValue(-1)]
    public int BacklightColorIndex
    {
      get { return backlightColorIndex; }
      set
      {
        // The same rule applies to Backlights, which DrawNodeBackground reads.
        backlightColorIndex=value;
        if (treeView!=null)
          treeView.Invalidate();
      }
    }

    [Editor("System.Windows.Forms.Design.ImageIndexEditor, System.Design, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(UITypeEditor)), TypeConverter(typeof(ImageIndexConverter)), RelatedImageList("TreeView.ImageList"), DefaultValue(-1), RefreshProperties(RefreshProperties.Repaint)]
    public int ImageIndex
    {
      get { return imageIndex; }
      // No repaint or remeasure here. With columns, UpdateTextSize sees the changed icon width as
      // a different available width on its next call.
      set { imageIndex=value; }
    }

    [Editor("System.Windows.Forms.Design.ImageIndexEditor, System.Design, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(UITypeEditor)), TypeConverter(typeof(ImageIndexConverter)), RelatedImageList("TreeView.ImageList"), DefaultValue(-1), RefreshProperties(RefreshProperties.Repaint)]
    public int CollapsedImageIndex
    {
      get { return collapsedImageIndex; }
      set { collapsedImageIndex=value; }
    }

    [Editor("System.Windows.Forms.Design.ImageIndexEditor, System.Design, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(UITypeEditor)), TypeConverter(typeof(ImageIndexConverter)), RelatedImageList("TreeView.StateImageList"), DefaultValue(-1), RefreshProperties(RefreshProperties.Repaint)]
    public int StateImageIndex
    {
      get { return stateImageIndex; }
      set { stateImageIndex=value; }
    }

    public virtual bool HasChildNodes
    {
      get { return nodes.Count>0; }
    }

    public Font Font
    {
      get
      {
        // Falls back to the view's font, and is null while detached with no font set.
        if (font!=null)
          return font;
        if (treeView!=null)
          return treeView.Font;
        return null;
      }
      set
      {
        // Only marks the size stale; no repaint is requested.
        font=value;
        textSizeDirty=true;
      }
    }

    public bool IsChecked
    {
      get { return isChecked; }
      set
      {
        // Setting the same value runs no change handling.
        if (isChecked==value)
          return;

        isChecked=value;
        OnCheckedChanged();
      }
    }

    public BrokenAbstractAddableCollection<PineappleTreeSubitem, PineappleTreeNode> Subitems
    {
      get { return subitems; }
    }

    public bool ShowCheckbox
    {
      get { return showCheckbox; }
      set
      {
        if (showCheckbox==value)
          return;

        showCheckbox=value;
        // The view is told because the checkbox room changes the row layout.
        UpdateTreeView(ItemChangeAction.ItemChanged);
      }
    }

    [DefaultValue(typeof(Padding), "0, 0, 0, 0")]
    public Padding IconPadding
    {
      get { return iconPadding; }
      set { iconPadding=value; }
    }

    [DefaultValue(typeof(Padding), "0, 0, 0, 0")]
    public Padding TextPadding
    {
      get { return textPadding; }
      set { textPadding=value; }
    }
    
    #region internal methods
    /// <summary>
    /// Depth-first over the whole subtree; run with the new view on attach and with null on detach.
    /// </summary>
    private void SetOwnerRecursive(PineappleTreeView treeView)
    {
      this.treeView=treeView;
      foreach (PineappleTreeNode node in Nodes)
        node.SetOwnerRecursive(treeView);
    }

    /// <summary>
    /// Each child gets one more than its parent.
    /// </summary>
    private void SetLevelRecursive(int level)
    {
      this.level=level;
      foreach (PineappleTreeNode node in Nodes)
        node.SetLevelRecursive(level+1);
    }

    /// <summary>
    /// Top-level nodes have no parent and live in the view's list, which needs the node to be
    /// attached.
    /// </summary>
    private PineappleTreeNodeCollection GetOwnerCollection()
    {
      if (parent==null)
        return treeView.Nodes;
      return parent.Nodes;
    }

    /// <summary>
    /// Sorts this node's children, then each child's subtree in turn; the node's own siblings are
    /// not touched.
    /// </summary>
    internal void SortRecursive(bool asc)
    {
      nodes.Sort(asc);

      foreach (PineappleTreeNode node in nodes)
        node.SortRecursive(asc);
    }

    internal void SortRecursive(IComparer<PineappleTreeNode> comparer)
    {
      nodes.Sort(comparer);

      foreach (PineappleTreeNode node in nodes)
        node.SortRecursive(comparer);
    }

    internal void SortRecursive(Comparison<PineappleTreeNode> comparison)
    {
      nodes.Sort(comparison);

      foreach (PineappleTreeNode node in nodes)
        node.SortRecursive(comparison);
    }

    /// <summary>
    /// Silent while eventsLock is set or while detached; the node itself is the sender.
    /// </summary>
    private void UpdateTreeView(ItemChangeAction action)
    {
      if (eventsLock)
        return;

      if (treeView!=null)
        ((IBrokenAbstractOwner)treeView).OnItemsChanged(action, this);
    }
    #endregion

    #region interface
    /// <summary>
    /// Receives changes from the child collection and from subitems. With group checkboxes on, it
    /// first recomputes this node's checked state from its children, which also walks up the
    /// ancestors. It then forwards to the view with this node as sender, whatever sender was passed
    /// in.
    /// </summary>
    void IBrokenAbstractOwner.OnItemsChanged(ItemChangeAction action, object sender)
    {
      if (treeView!=null)
      {
        if (treeView.ShowCheckboxes && showCheckbox && treeView.GroupCheckbox)
          OnChildChecked();

        ((IBrokenAbstractOwner)treeView).OnItemsChanged(action, this);
      }
    }

    /// <summary>
    /// Makes a subitem holding only text, with no owner until one is assigned through
    /// IBrokenAbstractItem.
    /// </summary>
    PineappleTreeSubitem IBrokenAbstractCreator<PineappleTreeSubitem>.CreateItem(string text)
    {
      return new PineappleTreeSubitem(text);
    }
    #endregion
  }
}
