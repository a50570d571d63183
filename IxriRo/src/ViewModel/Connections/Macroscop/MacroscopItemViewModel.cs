using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Extensions.Templates;
using ReactiveUI;

namespace IxriRo.ViewModel.Connections.Macroscop
{
    /// <summary>
    /// Узел дерева Macroscop: выделение, право на изменение (передается дочерним узлам), дочерние узлы.
    /// Изменения полей пишутся прямо в модель-копию кластера и отмечают кластер измененным.
    /// </summary>
    public abstract class MacroscopItemViewModel : PropertyChangedBase
    {
        private static readonly IReactiveDerivedList<IMacroscopHierarchicalObject> NoItems =
            new ReactiveDerivedCollection<IMacroscopHierarchicalObject>(new ObservableCollection<IMacroscopHierarchicalObject>());

        private readonly Action _changed;

        protected MacroscopItemViewModel(Action changed)
        {
            _changed = changed;
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; RaisePropertyChanged(nameof(IsSelected)); } }
        }

        private bool _accessToChange;
        /// <summary>
        /// Разрешено ли изменение (кнопка AccessToChangeButton главного окна)
        /// </summary>
        public bool AccessToChange
        {
            get => _accessToChange;
            private set { if (_accessToChange != value) { _accessToChange = value; RaisePropertyChanged(nameof(AccessToChange)); } }
        }

        public virtual IReactiveDerivedList<IMacroscopHierarchicalObject> HierarchicalItems => NoItems;

        public void SetAccessToChange(bool access)
        {
            AccessToChange = access;
            foreach (IMacroscopHierarchicalObject item in HierarchicalItems)
                item.SetAccessToChange(access);
        }

        /// <summary>
        /// Отметка об изменении данных кластера
        /// </summary>
        protected virtual void OnChanged() => _changed?.Invoke();

        /// <summary>
        /// Присваивает значение свойству модели, если оно другое, и сообщает об изменении
        /// </summary>
        protected void Set<T>(T current, T value, Action<T> assign, [CallerMemberName] string propName = null)
        {
            if (EqualityComparer<T>.Default.Equals(current, value))
                return;
            assign(value);
            RaisePropertyChanged(propName);
            OnChanged();
        }

        /// <summary>
        /// Команда изменения дерева, доступная только при разрешении на изменение
        /// </summary>
        protected ReactiveCommand<object> CreateEditCommand(Action execute)
        {
            var command = ReactiveCommand.Create(this.WhenAnyValue(x => x.AccessToChange));
            command.Subscribe(_ => execute());
            return command;
        }
    }

    /// <summary>
    /// Группа узлов кластера (серверы, рабочие места, профили)
    /// </summary>
    public class MacroscopGroupViewModel : MacroscopItemViewModel, IMacroscopHierarchicalObject
    {
        public string Description { get; }

        public ObservableCollection<IMacroscopHierarchicalObject> Items { get; } = new ObservableCollection<IMacroscopHierarchicalObject>();

        public override IReactiveDerivedList<IMacroscopHierarchicalObject> HierarchicalItems { get; }

        /// <summary>
        /// Добавление узла в группу (null у группы, которую заполняет сервер)
        /// </summary>
        public ReactiveCommand<object> AddCommand { get; }

        public MacroscopGroupViewModel(string description, Action add) : base(null)
        {
            Description = description;
            HierarchicalItems = new ReactiveDerivedCollection<IMacroscopHierarchicalObject>(Items);
            if (add != null)
                AddCommand = CreateEditCommand(add);
        }
    }
}
