using System;

namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// Alignment of a column's text
  /// </summary>
  [Flags]
  internal enum ItemTextAlignment
  {
    HorizontalLeft=0,
    HorizontalCenter=1,
    HorizontalRight=2,
    VerticalTop=0,
    VerticalCenter=4,
    VerticalBottom=8
  }
}
