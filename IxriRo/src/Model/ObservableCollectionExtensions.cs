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
                // The search starts at i, past the items already placed, so an equal item placed
                // earlier is not moved again. Each step costs O(n), so the whole sort is O(n²).
                int j = i;
                while (!EqualityComparer<T>.Default.Equals(collection[j], list[i])) j++;
                collection.Move(j, i);
            }
        }
    }
}
