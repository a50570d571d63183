using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxriRo.Model
{
    /// <summary>
    /// Reorders in place with Move, so bound views see moves instead of a reset.
    /// </summary>
    public static class  ObservableCollectionExtensions
    {
        public static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison)
        {
            List<T> list = new List<T>(collection);
            list.Sort(comparison);
            for (int i = 0; i < list.Count; i++)
            {
                // IndexOf finds the first equal item, so duplicates still end up in sorted order.
                // Each step costs O(n), so the whole sort is O(n²).
                collection.Move(collection.IndexOf(list[i]), i);
            }
        }
    }
}
