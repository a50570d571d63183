// Stand-in for ReactiveUI 6's ReactiveDerivedCollection<T>, the class behind IReactiveDerivedList<T>
// (see ReactiveCommand.cs), which no served ReactiveUI has. Written from IxriRo's callers (the Macroscop
// tree's HierarchicalItems): a read-only view that follows its source collection, as the BCL's
// ReadOnlyObservableCollection<T> does.
using System.Collections.ObjectModel;

namespace ReactiveUI
{
    /// <summary>
    /// Read-only list following its source collection; changed only through the source.
    /// </summary>
    public class ReactiveDerivedCollection<T> : ReadOnlyObservableCollection<T>, IReactiveDerivedList<T>
    {
        public ReactiveDerivedCollection(ObservableCollection<T> source) : base(source)
        {
        }

        /// <summary>
        /// Nothing to release: the list holds no subscription of its own.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
