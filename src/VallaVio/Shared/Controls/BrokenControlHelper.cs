using System.Drawing;
using System.Windows.Forms;

namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// Drawing and measuring shared by the list controls
  /// </summary>
  internal static class BrokenControlHelper
  {
    /// <summary>
    /// Height of one line of text in the font, in pixels
    /// </summary>
    public static int PixelHeight(Font font)
    {
      return font.Height;
    }

    /// <summary>
    /// Draws the view's checkbox, vertically centred in the row, and moves x past it and its padding
    /// </summary>
    public static void DrawCheckbox(Graphics g, ref int x, int y, int height, Padding padding, ListItemRenderFlags flags,
      BrokenScrollableControl view, bool isChecked, bool isMixed)
    {
      Size size=view.CheckboxSize;
      Rectangle rect=new Rectangle(x+padding.Left, y+(height-size.Height)/2, size.Width, size.Height);

      ButtonState state=ButtonState.Normal;
      if (!view.Enabled)
        state|=ButtonState.Inactive;

      if (isMixed)
        ControlPaint.DrawMixedCheckBox(g, rect, state|ButtonState.Checked);
      else
        ControlPaint.DrawCheckBox(g, rect, isChecked ? state|ButtonState.Checked : state);

      x+=size.Width+padding.Horizontal;
    }

    /// <summary>
    /// Draws the image of the view's image list, with the state image over it, and moves x past it
    /// and both paddings
    /// </summary>
    public static void DrawIcon(Graphics g, ref int x, int y, BrokenScrollableControl view, Padding iconPadding, int imageIndex,
      int stateImageIndex)
    {
      ImageList images=view.ImageList;
      int left=x+view.IconPadding.Left+iconPadding.Left;
      int top=y+view.IconPadding.Top+iconPadding.Top;

      if (imageIndex>=0 && imageIndex<images.Images.Count)
        images.Draw(g, left, top, imageIndex);
      if (stateImageIndex>=0 && stateImageIndex<images.Images.Count)
        images.Draw(g, left, top, stateImageIndex);

      x+=images.ImageSize.Width+view.IconPadding.Horizontal+iconPadding.Horizontal;
    }
  }
}
