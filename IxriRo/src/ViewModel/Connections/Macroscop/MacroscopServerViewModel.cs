/*
 * Shows one cluster server for editing. Its editable properties go through Set into the server
 * model held in the cluster's clone, and each real change calls the cluster's callback. Version
 * and IsAvailable are read-only.
 */
using System;
using IxriRo.Model.Macroscop;
using ReactiveUI;

namespace IxriRo.ViewModel.Connections.Macroscop
{
    /// <summary>
    /// Сервер кластера Macroscop; доступность и версию сообщает сервер конфигурации
    /// </summary>
    public class MacroscopServerViewModel : MacroscopItemViewModel, IMacroscopHierarchicalObject
    {
        public MacroscopServerModel Model { get; }

        /// <summary>
        /// Set uses default equality, so assigning the current IP raises nothing and does not mark
        /// the cluster changed.
        /// </summary>
        public string IP { get => Model.IP; set => Set(Model.IP, value, v => Model.IP = v); }
        /// <summary>
        /// Being a ushort, the port is limited to 0–65535 by its type.
        /// </summary>
        public ushort Port { get => Model.Port; set => Set(Model.Port, value, v => Model.Port = v); }
        public string Login { get => Model.Login; set => Set(Model.Login, value, v => Model.Login = v); }
        public string Password { get => Model.Password; set => Set(Model.Password, value, v => Model.Password = v); }
        public string Description { get => Model.Description; set => Set(Model.Description, value, v => Model.Description = v); }
        public string Note { get => Model.Note; set => Set(Model.Note, value, v => Model.Note = v); }
        public string Version => Model.Version;
        public bool IsAvailable => Model.IsAvailable;

        public ReactiveCommand<object> RemoveCommand { get; }

        public MacroscopServerViewModel(MacroscopServerModel model, Action changed, Action<MacroscopServerViewModel> remove) : base(changed)
        {
            Model = model;
            // Enabled only while AccessToChange is true; the supplied delegate removes the node
            // from the Servers group and marks the change.
            RemoveCommand = CreateEditCommand(() => remove(this));
        }
    }
}
