namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// Item of a BrokenAbstractAddableCollection, which hands it its owner and index
  /// </summary>
  internal interface IBrokenAbstractItem<TOwner>
  {
    TOwner Owner { set; }
    int ItemIndex { get; set; }
    void OnRemove();
  }
}
