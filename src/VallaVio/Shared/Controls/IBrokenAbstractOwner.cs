namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// Owner of a BrokenAbstractAddableCollection; told of every change to its items
  /// </summary>
  internal interface IBrokenAbstractOwner
  {
    void OnItemsChanged(ItemChangeAction action, object sender);
  }
}
