/*
 * Holds one tree view column's width, alignment, wrapping, highlight and header text. The owning
 * collection writes the view and index through the explicit interface members. Only Width and
 * Autosize changes call the view's OnItemsChanged so it can lay out again; the other properties
 * just hold values. GetFormatFlags turns the alignment flags into TextRenderer flags.
 * DrawColumnHeader paints a header cell with the visual style header element where one is defined,
 * else as a push button, and then draws the text on top.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// Column of PineappleTreeView: the node text stands in the first, subitem i in column i+1
  /// </summary>
  internal class PineappleTreeColumn: IBrokenAbstractItem<PineappleTreeView>
  {
    private PineappleTreeView ownerView;
    private int itemIndex;
    private string headerText;
    private int width=100;
    private bool autosize;

    public PineappleTreeColumn()
    {
    }

    public PineappleTreeColumn(string text)
    {
      headerText=text;
    }

    /// <summary>
    /// Only the collection writes this, and it is null while the column has no view. In that case
    /// UpdateOwner tells no one, and the header uses Control.DefaultFont.
    /// </summary>
    PineappleTreeView IBrokenAbstractItem<PineappleTreeView>.Owner { set { ownerView=value; } }

    int IBrokenAbstractItem<PineappleTreeView>.ItemIndex
    {
      get { return itemIndex; }
      set { itemIndex=value; }
    }

    void IBrokenAbstractItem<PineappleTreeView>.OnRemove()
    {
    }

    /// <summary>
    /// Autosize columns share the width that the fixed columns leave
    /// </summary>
    [DefaultValue(false)]
    public bool Autosize
    {
      get { return autosize; }
      set
      {
        autosize=value;
        UpdateOwner();
      }
    }

    public string HeaderText
    {
      get { return headerText; }
      set { headerText=value; }
    }

    public ItemTextAlignment TextAlignment { get; set; }

    public Padding TextPadding { get; set; }

    [DefaultValue(100)]
    public int Width
    {
      get { return width; }
      set
      {
        // An equal value leaves the view without a relayout call.
        if (width==value)
          return;

        width=value;
        UpdateOwner();
      }
    }

    [DefaultValue(0)]
    public int MinWidth { get; set; }

    /// <summary>
    /// Text wraps to the column width, and rows grow to hold it
    /// </summary>
    [DefaultValue(false)]
    public bool Multiline { get; set; }

    /// <summary>
    /// Index of the view's highlight colour for the column's text, -1 for none
    /// </summary>
    [DefaultValue(-1)]
    public int HighlightIndex { get; set; }=-1;

    public TextFormatFlags GetFormatFlags()
    {
      // Multiline wraps at word breaks. Otherwise the text stays on one line and is cut with an
      // ellipsis.
      TextFormatFlags flags=Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis;

      // HorizontalLeft and VerticalTop are 0, so they add no flag and TextRenderer's left and top
      // default applies. Center is tested before Right, so Center|Right gives centred text.
      if ((TextAlignment & ItemTextAlignment.HorizontalCenter)!=0)
        flags|=TextFormatFlags.HorizontalCenter;
      else if ((TextAlignment & ItemTextAlignment.HorizontalRight)!=0)
        flags|=TextFormatFlags.Right;

      if ((TextAlignment & ItemTextAlignment.VerticalCenter)!=0)
        flags|=TextFormatFlags.VerticalCenter;
      else if ((TextAlignment & ItemTextAlignment.VerticalBottom)!=0)
        flags|=TextFormatFlags.Bottom;

      return flags;
    }

    public void DrawColumnHeader(Graphics g, Rectangle rect, ListItemRenderFlags flags)
    {
      VisualStyleElement element=VisualStyleElement.Header.Item.Normal;
      PushButtonState buttonState=PushButtonState.Normal;
      if ((flags & ListItemRenderFlags.Selected)!=0)
      {
        element=VisualStyleElement.Header.Item.Pressed;
        buttonState=PushButtonState.Pressed;
      }
      else if ((flags & ListItemRenderFlags.Hovered)!=0)
      {
        element=VisualStyleElement.Header.Item.Hot;
        buttonState=PushButtonState.Hot;
      }

      if (VisualStyleRenderer.IsSupported && VisualStyleRenderer.IsElementDefined(element))
        new VisualStyleRenderer(element).DrawBackground(g, rect);
      else
        ButtonRenderer.DrawButton(g, rect, buttonState);

      Font font=ownerView!=null ? ownerView.HeaderFont : Control.DefaultFont;
      // Text keeps 2 pixels clear on each side beyond TextPadding. For example, a 100 pixel cell
      // with no padding gets a 96 pixel text area starting at x+2.
      Rectangle textRect=new Rectangle(rect.X+TextPadding.Left+2, rect.Y, rect.Width-TextPadding.Horizontal-4, rect.Height);
      // Header text is always single line and vertically centred, so WordBreak and Bottom are
      // masked off the column's flags. Only the horizontal alignment carries over from the cells.
      TextRenderer.DrawText(g, headerText, font, textRect, SystemColors.ControlText,
        (GetFormatFlags() & ~(TextFormatFlags.WordBreak|TextFormatFlags.Bottom))|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
    }

    private void UpdateOwner()
    {
      if (ownerView!=null)
        ((IBrokenAbstractOwner)ownerView).OnItemsChanged(ItemChangeAction.ItemChanged, this);
    }
  }
}
