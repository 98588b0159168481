namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// Whether the column header strip is shown above the items
  /// </summary>
  internal enum ColumnHeaderStyle
  {
    None,
    Clickable
  }
}
