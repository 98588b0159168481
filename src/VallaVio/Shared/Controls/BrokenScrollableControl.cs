using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using VallaVio.Shared.WinApi;

namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// Base of the list controls: a scrollable control with the list's look settings, and with the column header
  /// as a strip above the client area, outside it. Mouse positions over the header have y &lt; 0.
  /// </summary>
  internal abstract class BrokenScrollableControl: ScrollableControl
  {
    protected ColumnHeaderStyle columnHeaderStyle;
    protected ImageList imageList;
    protected Size checkboxSize=new Size(13, 13);
    protected Color disabledColor;
    protected string emptyListText;
    protected readonly NonClientArea nonClientHandler;

    private Font headerFont=DefaultFont;
    private bool drawBorder=true;

    protected BrokenScrollableControl()
    {
      nonClientHandler=new NonClientArea(this);
      SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|
        ControlStyles.ResizeRedraw|ControlStyles.Selectable, true);
    }

    [DefaultValue(ColumnHeaderStyle.None)]
    public ColumnHeaderStyle ColumnHeaderStyle
    {
      get { return columnHeaderStyle; }
      set
      {
        columnHeaderStyle=value;
        nonClientHandler.Recalculate();
      }
    }

    [DefaultValue(null)]
    public ImageList ImageList
    {
      get { return imageList; }
      set
      {
        imageList=value;
        Invalidate();
      }
    }

    public Size CheckboxSize
    {
      get { return checkboxSize; }
      set { checkboxSize=value; }
    }

    public Padding CheckboxPadding { get; set; }=new Padding(2);

    public Padding IconPadding { get; set; }=new Padding(2);

    public Padding TextPadding { get; set; }

    /// <summary>
    /// Text colours, picked by index by nodes, subitems and columns
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public List<ListHighlight> Highlights { get; }=new List<ListHighlight>();

    /// <summary>
    /// Row background colours, picked by index by nodes
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public List<ListHighlight> Backlights { get; }=new List<ListHighlight>();

    /// <summary>
    /// Background of the disabled control
    /// </summary>
    public Color DisabledColor
    {
      get { return disabledColor; }
      set
      {
        disabledColor=value;
        Invalidate();
      }
    }

    /// <summary>
    /// Text shown in the middle of an empty list
    /// </summary>
    public string EmptyListText
    {
      get { return emptyListText; }
      set
      {
        emptyListText=value;
        Invalidate();
      }
    }

    public Font HeaderFont
    {
      get { return headerFont; }
      set
      {
        headerFont=value;
        nonClientHandler.Recalculate();
      }
    }

    /// <summary>
    /// A one pixel border around the control
    /// </summary>
    [DefaultValue(true)]
    public bool DrawBorder
    {
      get { return drawBorder; }
      set
      {
        drawBorder=value;
        nonClientHandler.Recalculate();
      }
    }

    /// <summary>
    /// Height of the column header strip
    /// </summary>
    [Browsable(false)]
    public int HeaderHeight
    {
      get { return headerFont.Height+8; }
    }

    /// <summary>
    /// The frame around the client area: the border, and the header strip on top
    /// </summary>
    private Padding GetFrame()
    {
      int border=drawBorder ? 1 : 0;
      int header=columnHeaderStyle!=ColumnHeaderStyle.None ? HeaderHeight : 0;
      return new Padding(border, border+header, border, border);
    }

    protected virtual void UpdateColumns()
    {
    }

    protected virtual void OnNonClientPaint(Graphics g)
    {
    }

    protected override void OnSizeChanged(System.EventArgs e)
    {
      base.OnSizeChanged(e);
      if (!IsHandleCreated)
        return;

      UpdateColumns();
      // the rows span the new width, and wrapped text may take other heights
      (this as IBrokenAbstractOwner)?.OnItemsChanged(ItemChangeAction.ItemChanged, null);
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
      base.OnScroll(se);
      if (columnHeaderStyle!=ColumnHeaderStyle.None)
        nonClientHandler.Invalidate();
    }

    protected override void WndProc(ref Message m)
    {
      Padding frame=GetFrame();
      if (frame==Padding.Empty)
      {
        base.WndProc(ref m);
        return;
      }

      switch (m.Msg)
      {
        case NonClientArea.WM_NCCALCSIZE:
          base.WndProc(ref m);
          NonClientArea.ShrinkClientRect(m.LParam, frame);
          return;

        case NonClientArea.WM_NCPAINT:
          base.WndProc(ref m);
          nonClientHandler.Paint(ref m, PaintFrame);
          return;

        case NonClientArea.WM_NCHITTEST:
          base.WndProc(ref m);
          // the header takes the mouse as the client area does, with y < 0
          if (IsOverHeader(PointToClient(NonClientArea.GetScreenPoint(m.LParam)), frame))
            m.Result=(System.IntPtr)NonClientArea.HTCLIENT;
          return;

        case NonClientArea.WM_NCMOUSEMOVE:
        case NonClientArea.WM_NCLBUTTONDOWN:
        case NonClientArea.WM_NCLBUTTONUP:
          // Windows turns the mouse over the header into client messages itself; Mono sends these,
          // its moves without a position
          Point pos=PointToClient(MousePosition);
          if (!IsOverHeader(pos, frame))
            break;

          if (m.Msg==NonClientArea.WM_NCMOUSEMOVE)
            OnMouseMove(new MouseEventArgs(MouseButtons, 0, pos.X, pos.Y, 0));
          else if (m.Msg==NonClientArea.WM_NCLBUTTONDOWN)
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, pos.X, pos.Y, 0));
          else
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, pos.X, pos.Y, 0));
          return;
      }

      base.WndProc(ref m);
    }

    private bool IsOverHeader(Point pt, Padding frame)
    {
      return pt.Y<0 && pt.Y>=frame.Bottom-frame.Top && pt.X>=0 && pt.X<ClientSize.Width;
    }

    private void PaintFrame(Graphics g)
    {
      Padding frame=GetFrame();
      if (drawBorder)
        ControlPaint.DrawBorder(g, new Rectangle(0, 0, Width, Height), SystemColors.ControlDark, ButtonBorderStyle.Solid);

      if (columnHeaderStyle==ColumnHeaderStyle.None)
        return;

      g.SetClip(new Rectangle(frame.Left, frame.Bottom, Width-frame.Horizontal, frame.Top-frame.Bottom));
      g.TranslateTransform(frame.Left, frame.Bottom);
      OnNonClientPaint(g);
    }
  }
}
