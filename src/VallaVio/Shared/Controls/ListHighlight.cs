using System.Drawing;

namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// A highlight (text) or backlight (background) colour of the list
  /// </summary>
  internal class ListHighlight
  {
    public Color Color { get; set; }
  }
}
