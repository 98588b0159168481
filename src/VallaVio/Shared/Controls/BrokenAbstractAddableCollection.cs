/*
 * Ties every item in the list to one owner and keeps each item's ItemIndex equal to its position.
 * All changes go through the Collection<T> hooks: added items get the owner, and removed or
 * replaced items get OnRemove, a null owner and index -1. Each change then renumbers from the
 * changed position to the end and calls the owner's OnItemsChanged with ItemChanged. Add(string)
 * has the owner build the item, then takes the same insert path.
 */
using System.Collections.ObjectModel;

namespace VallaVio.Shared.Controls
{
  /// <summary>
  /// Collection that hands each item its owner and index, and tells the owner of every change
  /// </summary>
  internal class BrokenAbstractAddableCollection<TItem, TOwner>: Collection<TItem>
    where TItem: IBrokenAbstractItem<TOwner>
    where TOwner: class, IBrokenAbstractOwner, IBrokenAbstractCreator<TItem>
  {
    /// <summary>
    /// Handed to each item as it goes in, and passed as the creator and the listener of every
    /// change.
    /// </summary>
    private readonly TOwner owner;

    public BrokenAbstractAddableCollection(TOwner owner)
    {
      this.owner=owner;
    }

    /// <summary>
    /// Creates the item through the owner and adds it
    /// </summary>
    public TItem Add(string text)
    {
      TItem item=owner.CreateItem(text);
      Add(item);
      return item;
    }

    protected override void InsertItem(int index, TItem item)
    {
      // The base insert runs first, so renumbering sees the item at its new place. For example,
      // inserting at 1 into three items renumbers positions 1, 2 and 3.
      base.InsertItem(index, item);
      item.Owner=owner;
      UpdateIndexes(index);
    }

    protected override void SetItem(int index, TItem item)
    {
      DetachItem(this[index]);
      base.SetItem(index, item);
      item.Owner=owner;
      UpdateIndexes(index);
    }

    protected override void RemoveItem(int index)
    {
      // Detach runs while the item is still readable at index. The renumbering afterwards closes
      // the gap from index onward.
      DetachItem(this[index]);
      base.RemoveItem(index);
      UpdateIndexes(index);
    }

    protected override void ClearItems()
    {
      // Every item is detached before the base clears the list. The owner then gets one
      // ItemChanged for the whole clear.
      foreach (TItem item in this)
        DetachItem(item);
      base.ClearItems();
      owner.OnItemsChanged(ItemChangeAction.ItemChanged, this);
    }

    private static void DetachItem(TItem item)
    {
      item.OnRemove();
      item.Owner=null;
      item.ItemIndex=-1;
    }

    private void UpdateIndexes(int from)
    {
      for (int i=from; i<Count; i++)
        this[i].ItemIndex=i;
      owner.OnItemsChanged(ItemChangeAction.ItemChanged, this);
    }
  }
}
