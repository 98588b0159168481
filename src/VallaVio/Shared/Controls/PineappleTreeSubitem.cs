/*
 * Holds one extra column cell of a tree node: its text, an optional font and highlight index, and
 * a cached height. The owning node is assigned through IBrokenAbstractItem and is told of text and
 * highlight changes through IBrokenAbstractOwner, which forwards them to the view. The node calls
 * MeasureHeight while sizing its row.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VallaVio.Shared.Controls
{
  internal class PineappleTreeSubitem: IBrokenAbstractItem<PineappleTreeNode>
  {
    private string text;
    private PineappleTreeNode ownerItem;
    private int itemIndex;
    private Font font;
    private int highlightIndex=-1;

    private int lastWidth=-1;
    private int lastHeight=-1;

    public PineappleTreeSubitem(string text)
    {
      this.text=text;
    }

    public PineappleTreeSubitem()
    {
    }

    PineappleTreeNode IBrokenAbstractItem<PineappleTreeNode>.Owner { set { ownerItem=value; } }

    int IBrokenAbstractItem<PineappleTreeNode>.ItemIndex
    {
      get { return itemIndex; }
      set { itemIndex=value; }
    }

    void IBrokenAbstractItem<PineappleTreeNode>.OnRemove()
    {
    }

    public int HighlightIndex
    {
      get { return highlightIndex; }
      set
      {
        highlightIndex=value;
        if (ownerItem!=null)
          ((IBrokenAbstractOwner)ownerItem).OnItemsChanged(ItemChangeAction.Repaint, null);
      }
    }

    internal virtual int MeasureHeight(Graphics g, PineappleTreeColumn column)
    {
      // Remeasures only when the column width changed or Text cleared the cache. Multiline columns
      // wrap the text to the column width minus paddings; other columns take one line height of
      // the view's font. Paddings are added on every call, outside the cache: a 15-pixel line with
      // 2 and 2 pixels of padding returns 19. Needs an owner attached to a view.
      if (lastWidth!=column.Width || lastHeight==-1)
      {
        lastWidth=column.Width;
        if (column.Multiline)
        {
          lastHeight=TextRenderer.MeasureText(g, text, ownerItem.TreeView.Font,
            new Size(column.Width-column.TextPadding.Horizontal-ownerItem.TreeView.TextPadding.Horizontal, int.MaxValue),
            column.GetFormatFlags()).Height;
        }
        else
        {
          lastHeight=BrokenControlHelper.PixelHeight(ownerItem.TreeView.Font);
        }
      }

      return lastHeight+column.TextPadding.Vertical+ownerItem.TreeView.TextPadding.Vertical;
    }

    public string Text
    {
      get { return text; }
      set
      {
        if (text==value)
          return;

        text=value;
        // Forces the next MeasureHeight call to measure again.
        lastHeight=-1;

        if (ownerItem!=null)
          ((IBrokenAbstractOwner)ownerItem).OnItemsChanged(ItemChangeAction.ItemChanged, null);
      }
    }

    public Font Font
    {
      get
      {
        if (font!=null)
          return font;
        // Falls back to the owning node's font, so an owner must be set.
        return ownerItem.Font;
      }
      set { font=value; }
    }

    public override string ToString()
    {
      return "Subitem: "+text;
    }
  }
}
