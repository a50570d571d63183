/*
 * Shows a cluster workplace with its monitors as child nodes. Both node types write edits straight
 * into models from the cluster's clone, and both are given the same changed callback, so an edit
 * at either level marks the cluster changed. The monitor nodes are built once, from
 * model.Monitors, when the workplace is constructed. Nothing here adds or removes monitors. The
 * workplace can be removed, while a monitor can only be edited.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using IxriRo.Model.Macroscop;
using ReactiveUI;

namespace IxriRo.ViewModel.Connections.Macroscop
{
    /// <summary>
    /// Рабочее место кластера Macroscop с его мониторами
    /// </summary>
    public class MacroscopWorkplaceViewModel : MacroscopItemViewModel, IMacroscopHierarchicalObject
    {
        public MacroscopWorkplaceModel Model { get; }

        public string IP { get => Model.IP; set => Set(Model.IP, value, v => Model.IP = v); }
        public string Login { get => Model.Login; set => Set(Model.Login, value, v => Model.Login = v); }
        public string Description { get => Model.Description; set => Set(Model.Description, value, v => Model.Description = v); }
        public bool UseLoginToRequest { get => Model.UseLoginToRequest; set => Set(Model.UseLoginToRequest, value, v => Model.UseLoginToRequest = v); }
        public bool AutoincrementMonitor { get => Model.AutoincrementMonitor; set => Set(Model.AutoincrementMonitor, value, v => Model.AutoincrementMonitor = v); }

        public override IReactiveDerivedList<IMacroscopHierarchicalObject> HierarchicalItems { get; }

        public ReactiveCommand<object> RemoveCommand { get; }

        public MacroscopWorkplaceViewModel(MacroscopWorkplaceModel model, Action changed, Action<MacroscopWorkplaceViewModel> remove) : base(changed)
        {
            Model = model;
            // The monitor list is a snapshot of model.Monitors taken now. Monitors get the
            // cluster's callback directly rather than this node's OnChanged. Because they are
            // HierarchicalItems, SetAccessToChange on the workplace also reaches them.
            HierarchicalItems = new ReactiveDerivedCollection<IMacroscopHierarchicalObject>(new ObservableCollection<IMacroscopHierarchicalObject>(
                model.Monitors.Select(m => new MacroscopMonitorViewModel(m, changed))));
            // Enabled only in edit mode; the delegate removes the node from the Workplaces group
            // and calls the cluster's OnChanged.
            RemoveCommand = CreateEditCommand(() => remove(this));
        }
    }

    /// <summary>
    /// Монитор рабочего места
    /// </summary>
    public class MacroscopMonitorViewModel : MacroscopItemViewModel, IMacroscopHierarchicalObject
    {
        public MacroscopWorkplaceMonitorModel Model { get; }

        /// <summary>
        /// A ushort, so the monitor number cannot be negative or exceed 65535.
        /// </summary>
        public ushort Number { get => Model.Number; set => Set(Model.Number, value, v => Model.Number = v); }
        public string Description { get => Model.Description; set => Set(Model.Description, value, v => Model.Description = v); }
        public bool IsEnabled { get => Model.IsEnabled; set => Set(Model.IsEnabled, value, v => Model.IsEnabled = v); }

        /// <summary>
        /// A monitor has no RemoveCommand; it can only be edited.
        /// </summary>
        public MacroscopMonitorViewModel(MacroscopWorkplaceMonitorModel model, Action changed) : base(changed)
        {
            Model = model;
        }
    }
}
