/*
 * Node of a selectable tree, with a description, a switch for change access and a reactive list of
 * child nodes.
 */
using ReactiveUI;

namespace IxriRo.ViewModel.Connections.Macroscop
{
    public interface IMacroscopHierarchicalObject
    {
        bool IsSelected { get; set; }
        string Description { get; }
        void SetAccessToChange(bool access);
        IReactiveDerivedList<IMacroscopHierarchicalObject> HierarchicalItems { get; }
    }
}
