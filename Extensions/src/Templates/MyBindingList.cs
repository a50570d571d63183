/*
 * Extends BindingList so that subscribers of the new ListChanged event also receive the item a
 * removal took out. RemoveItem keeps the element in a field across the base call, and
 * OnListChanged, which the base raises during that call, attaches it to the extended event args.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Extensions.Templates {
  /// <summary>
  /// Аргументы изменения списка с удаленным элементом
  /// </summary>
  public class ListChangedEventArgsWithRemovedItem : ListChangedEventArgs {
    public object RemovedItem { get; }

    public ListChangedEventArgsWithRemovedItem(ListChangedEventArgs e, object removedItem)
      : base(e.ListChangedType, e.NewIndex, e.OldIndex) {
      RemovedItem = removedItem;
    }
  }

  public delegate void ListChangedWithRemovedItemEventHandler(object sender, ListChangedEventArgsWithRemovedItem e);

  /// <summary>
  /// BindingList, который при удалении сообщает удаленный элемент
  /// </summary>
  public class MyBindingList<T> : BindingList<T> {

    public new event ListChangedWithRemovedItemEventHandler ListChanged;

    private object removedItem;

    public MyBindingList() { }

    public MyBindingList(IList<T> list) : base(list) { }

    protected override void RemoveItem(int index) {
      // Captured before the base call, because after removal the index no longer points at it, and
      // reset afterwards so that add and change events carry null.
      removedItem = this[index];
      base.RemoveItem(index);
      removedItem = null;
    }

    protected override void OnListChanged(ListChangedEventArgs e) {
      base.OnListChanged(e);
      ListChanged?.Invoke(this, new ListChangedEventArgsWithRemovedItem(e, removedItem));
    }
  }
}
