using System;

namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// State an item or column header is drawn in
  /// </summary>
  [Flags]
  internal enum ListItemRenderFlags
  {
    None=0,
    Selected=1,
    Hovered=2
  }
}
