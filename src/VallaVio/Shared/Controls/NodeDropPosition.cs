namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// Where a dragged node is dropped relative to the target node
  /// </summary>
  internal enum NodeDropPosition
  {
    NodeItself,
    Before,
    After
  }
}
