/*
 * Wraps one Macroscop cluster as the root of an editable tree. Load clones Source into Model and
 * builds server, workplace and profile child nodes over the clone's lists. Field edits in the
 * cluster, its servers, workplaces and monitors write straight into that clone, and each one sets
 * IsChanged through this class's OnChanged. Load must run after the three groups exist, which is
 * why the constructor calls it last. GetModel copies the tree's current servers and workplaces
 * back into the clone before it is sent.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using IxriRo.Model.Macroscop;
using ReactiveUI;

namespace IxriRo.ViewModel.Connections.Macroscop
{
    /// <summary>
    /// Кластер Macroscop (подключение): серверы, рабочие места, профили. Изменяется копия модели из
    /// App.MacroscopClusters; MainViewModel загружает ее заново, когда сервер сообщает об изменении кластеров.
    /// </summary>
    public class MacroscopClusterViewModel : MacroscopItemViewModel, IMacroscopHierarchicalObject
    {
        /// <summary>
        /// Модель из коллекции приложения (у нового кластера - заготовка)
        /// </summary>
        public MacroscopClusterModel Source { get; }

        /// <summary>
        /// Изменяемая копия, она же отправляется серверу
        /// </summary>
        public MacroscopClusterModel Model { get; private set; }

        /// <summary>
        /// Изменен ли кластер после загрузки
        /// </summary>
        public bool IsChanged { get; set; }

        /// <summary>
        /// Set writes only when the value differs, so retyping the same description leaves
        /// IsChanged false; the write goes into the clone, never into Source.
        /// </summary>
        public string Description { get => Model.Description; set => Set(Model.Description, value, v => Model.Description = v); }
        public bool IsUsed { get => Model.IsUsed; set => Set(Model.IsUsed, value, v => Model.IsUsed = v); }
        /// <summary>
        /// Has no setter and never calls Set, so it is refreshed only when Load raises a change for
        /// every property.
        /// </summary>
        public bool IsStarted => Model.IsStarted;

        public MacroscopGroupViewModel Servers { get; }
        public MacroscopGroupViewModel Workplaces { get; }
        public MacroscopGroupViewModel Profiles { get; }

        public override IReactiveDerivedList<IMacroscopHierarchicalObject> HierarchicalItems { get; }

        public ReactiveCommand<object> RemoveCommand { get; }

        /// <summary>
        /// The base gets no change callback because this class overrides OnChanged to mark itself;
        /// remove is the owner's handler, which takes this cluster out of its list.
        /// </summary>
        public MacroscopClusterViewModel(MacroscopClusterModel source, Action<MacroscopClusterViewModel> remove) : base(null)
        {
            Source = source;
            // The lambda reads Servers only when the add command runs, by which time the
            // constructor has assigned the property; the new default server is marked as a change
            // at once.
            Servers = new MacroscopGroupViewModel("Серверы", () =>
            {
                Servers.Items.Add(NewServer(MacroscopServerModel.GetDefaultServer()));
                OnChanged();
            });
            Workplaces = new MacroscopGroupViewModel("Рабочие места", () =>
            {
                Workplaces.Items.Add(NewWorkplace(MacroscopWorkplaceModel.GetDefaultWorkplace()));
                OnChanged();
            });
            // A null add action leaves the group without an AddCommand, so profiles can only come
            // from Load.
            Profiles = new MacroscopGroupViewModel("Профили", null);
            // The children are fixed in the order servers, workplaces, profiles; this list never
            // changes after construction.
            HierarchicalItems = new ReactiveDerivedCollection<IMacroscopHierarchicalObject>(
                new ObservableCollection<IMacroscopHierarchicalObject> { Servers, Workplaces, Profiles });
            // CreateEditCommand ties the command to AccessToChange, so a cluster can be removed
            // only in edit mode.
            RemoveCommand = CreateEditCommand(() => remove(this));

            Load();
        }

        /// <summary>
        /// Every child created here gets this method as its change callback, so any edit in the
        /// tree ends up setting this flag.
        /// </summary>
        protected override void OnChanged() => IsChanged = true;

        /// <summary>
        /// Заполняет дерево из новой копии модели (изменения отменяются)
        /// </summary>
        public void Load()
        {
            // A fresh clone discards all edits made to the previous Model; Source itself is left
            // unchanged.
            Model = (MacroscopClusterModel)Source.Clone();
            IsChanged = false;

            Servers.Items.Clear();
            foreach (MacroscopServerModel server in Model.Servers)
                Servers.Items.Add(NewServer(server));
            Workplaces.Items.Clear();
            foreach (MacroscopWorkplaceModel workplace in Model.Workplaces)
                Workplaces.Items.Add(NewWorkplace(workplace));
            Profiles.Items.Clear();
            foreach (MacroscopClusterProfileModel profile in Model.Profiles)
                Profiles.Items.Add(new MacroscopProfileViewModel(profile));

            // Profile nodes are created without an access setting, so the current value is pushed
            // down the whole tree again. It reaches the groups and, through them, every server,
            // workplace, monitor and profile.
            SetAccessToChange(AccessToChange);
            // An empty property name asks bindings to reread every property, so they pick up
            // values from the new Model, including IsStarted.
            RaisePropertyChanged(string.Empty);
        }

        private MacroscopServerViewModel NewServer(MacroscopServerModel model)
        {
            // Field edits on the server and its removal both call this cluster's OnChanged.
            // Setting access here enables the new server's RemoveCommand when it is added during
            // editing.
            var server = new MacroscopServerViewModel(model, OnChanged, s => { Servers.Items.Remove(s); OnChanged(); });
            server.SetAccessToChange(AccessToChange);
            return server;
        }

        private MacroscopWorkplaceViewModel NewWorkplace(MacroscopWorkplaceModel model)
        {
            var workplace = new MacroscopWorkplaceViewModel(model, OnChanged, w => { Workplaces.Items.Remove(w); OnChanged(); });
            workplace.SetAccessToChange(AccessToChange);
            return workplace;
        }

        /// <summary>
        /// Копия модели с серверами и рабочими местами дерева, для отправки серверу
        /// </summary>
        public MacroscopClusterModel GetModel()
        {
            // The lists are rebuilt in tree order from the nodes' own models. The cast holds
            // because only NewServer and NewWorkplace fill these groups. Profiles are left as
            // cloned. The same Model instance is returned, not a further copy.
            Model.Servers.Clear();
            Model.Servers.AddRange(Servers.Items.Cast<MacroscopServerViewModel>().Select(s => s.Model));
            Model.Workplaces.Clear();
            Model.Workplaces.AddRange(Workplaces.Items.Cast<MacroscopWorkplaceViewModel>().Select(w => w.Model));
            return Model;
        }
    }

    /// <summary>
    /// Профиль трансляции кластера (список приходит от сервера)
    /// </summary>
    public class MacroscopProfileViewModel : MacroscopItemViewModel, IMacroscopHierarchicalObject
    {
        /// <summary>
        /// Read-only: no setters and no change callback, so a profile never marks the cluster
        /// changed.
        /// </summary>
        public MacroscopClusterProfileModel Model { get; }

        public string ID => Model.ID;
        public string Description => Model.Name;

        public MacroscopProfileViewModel(MacroscopClusterProfileModel model) : base(null)
        {
            Model = model;
        }
    }
}
