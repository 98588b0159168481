namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// Creates the items that are added to its collection by text
  /// </summary>
  internal interface IBrokenAbstractCreator<T>
  {
    T CreateItem(string text);
  }
}
