namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// What an owner is told about a change of its items
  /// </summary>
  internal enum ItemChangeAction
  {
    Repaint,
    ItemChanged,
    ItemRemoved
  }
}
