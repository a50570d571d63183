using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;

namespace Extensions.Collections {
  /// <summary>
  /// ObservableCollection, которую меняют потоки сокетов, пока ее читает интерфейс.
  /// Изменения идут под блокировкой, WPF синхронизируется по ней же.
  /// </summary>
  public class ThreadSafeObservableCollection<T> : ObservableCollection<T>, IEnumerable<T> {

    private readonly object lockObj = new object();

    public ThreadSafeObservableCollection() {
      BindingOperations.EnableCollectionSynchronization(this, lockObj);
    }

    /// <summary>
    /// Удаляет все элементы, подходящие под условие
    /// </summary>
    public void Remove(Func<T, bool> predicate) {
      lock (lockObj) {
        foreach (T item in this.Where(predicate).ToList())
          Remove(item);
      }
    }

    /// <summary>
    /// Перечисляет снимок коллекции
    /// </summary>
    public new IEnumerator<T> GetEnumerator() {
      lock (lockObj) {
        return new List<T>(Items).GetEnumerator();
      }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    protected override void InsertItem(int index, T item) {
      lock (lockObj) base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index) {
      lock (lockObj) base.RemoveItem(index);
    }

    protected override void SetItem(int index, T item) {
      lock (lockObj) base.SetItem(index, item);
    }

    protected override void MoveItem(int oldIndex, int newIndex) {
      lock (lockObj) base.MoveItem(oldIndex, newIndex);
    }

    protected override void ClearItems() {
      lock (lockObj) base.ClearItems();
    }
  }
}
