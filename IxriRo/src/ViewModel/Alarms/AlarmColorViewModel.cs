using Extensions.Templates;
using IxriRo.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriRo.ViewModel.Alarms
{
    /// <summary>
    /// ModelView для состояния цвета тревоги
    /// </summary>
    public class AlarmColorViewModel : PropertyChangedBase
    {
        #region Properties
        public uint Code
        {
            get => code;
            set
            {
                if (code != value)
                {
                    code = value;
                    RaisePropertyChanged("Code");
                }
            }
        }
        private uint code = default;

        /// <summary>
        /// Атрибут
        /// </summary>
        public uint Attribute
        {
            get => attribute;
            set
            {
                if (attribute != value)
                {
                    attribute = value;
                    RaisePropertyChanged("Attribute");
                }
            }
        }
        private uint attribute = default;

        /// <summary>
        /// Описание
        /// </summary>
        public string Description
        {
            get => description;
            set
            {
                if (description != value)
                {
                    description = value;
                    RaisePropertyChanged("Description");
                }
            }
        }
        private string description = default;

        /// <summary>
        /// Цвет
        /// </summary>
        public string Color
        {
            get => color;
            set
            {
                if (color != value)
                {
                    color = value;
                    RaisePropertyChanged("Color");
                }
            }
        }
        private string color = default;

        /// <summary>
        /// Группы
        /// </summary>
        public MyBindingList<AlarmGroupViewModel> AlarmsGroups
        {
            get => alarmsGroups;
            set
            {
                if (alarmsGroups != value)
                {
                    alarmsGroups = value;
                    RaisePropertyChanged("AlarmsGroups");
                }
            }
        }
        private MyBindingList<AlarmGroupViewModel> alarmsGroups;

        /// <summary>
        /// Выбранная группа
        /// </summary>
        public AlarmGroupViewModel SelectedGroup { get; private set; }

        /// <summary>
        /// Список имен выбранных групп
        /// </summary>
        public string SelectedGroupsText => string.Join(", ", AlarmsGroups.Where(ag => ag.IsSelected).Select(ag => ag.Name));

        /// <summary>
        /// Признак изменения состояния
        /// </summary>
        [NoMagic]
        public bool Changed { get; private set; }

        /// <summary>
        /// Признак нового состояния
        /// </summary>
        [NoMagic]
        public bool IsNew { get; private set; } = false;

        /// <summary>
        /// Класс тревоги
        /// </summary>
        public AlarmColor AlarmColor { get => alarmColor; private set { if (alarmColor != value) { alarmColor = value; RaisePropertyChanged("AlarmColor"); } } }
        private AlarmColor alarmColor = default;

        #endregion

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="alarmColor">состояние тревоги</param>
        /// <param name="alarmsGroups">Список групп</param>
        public AlarmColorViewModel(AlarmColor alarmColor, List<AlarmGroup> alarmsGroups)
        {
            // The constructor's own property sets raise change notifications, and the override
            // below marks Changed on each, so Changed must be reset at the end or every loaded
            // scheme would count as edited.
            AlarmColor = alarmColor;
            //параметры состояния
            Code = AlarmColor.Code;
            Attribute = AlarmColor.Attribute;
            Description = AlarmColor.Description;
            Color = AlarmColor.Color;
            // A group starts selected only when the model's Groups list already contains it, so
            // the check depends on how AlarmGroup compares for equality.
            AlarmsGroups = new MyBindingList<AlarmGroupViewModel>(alarmsGroups.Select(ag => new AlarmGroupViewModel(ag, alarmColor.Groups.Contains(ag))).ToList());
            AlarmsGroups.RaiseListChangedEvents = true;
            // The handler is attached after the list is filled, so building the list raises no
            // SelectedGroupsText notification.
            AlarmsGroups.ListChanged += AlarmsGroups_ListChanged;
            // Taken once here and never updated, so it keeps the first group selected at load
            // time.
            SelectedGroup = AlarmsGroups.FirstOrDefault(ag => ag.IsSelected);
            // Must stay the last step: every set above has already flipped Changed to true.
            Changed = false;
        }

        /// <summary>
        /// Событие изменения списка групп
        /// </summary>
        /// <param name="sender">объект - источник события</param>
        /// <param name="e">Аргументы</param>
        private void AlarmsGroups_ListChanged(object sender, ListChangedEventArgsWithRemovedItem e)
        {
            RaisePropertyChanged("SelectedGroupsText");
        }

        /// <summary>
        /// Конструктор нового состояния
        /// </summary>
        public AlarmColorViewModel()
        {
            // Every one of these sets goes through the override, so a new scheme has Changed true
            // from the start.
            Code = 0;
            Attribute = 0;
            Description = "";
            Color = "#FFFFFF";
            // IsNew is set through its auto-property, so it raises no notification and leaves
            // Changed as the sets above left it.
            IsNew = true;
        }

        /// <summary>
        /// Сохранить состояние тревоги (перенести данные)
        /// </summary>
        public void Save()
        {
            // A new row has no AlarmColor yet, so it goes to the IsNew branch below.
            if (Changed && !IsNew)
            {
                AlarmColor.Code = Code;
                AlarmColor.Attribute = Attribute;
                AlarmColor.Description = Description;
                AlarmColor.Color = Color;
                AlarmColor.Groups = AlarmsGroups.Where(ag => ag.IsSelected).Select(ag => ag.GetAlarmGroup()).ToList();
            }
            //если новый объект
            else
            {
                // A new scheme gets a model object here, with a first argument of 0 and the
                // protocol type fixed.
                if (IsNew)
                {
                    AlarmColor = new AlarmColor(0, TordeMex.ProtocolTypes.IGuard, Code, Attribute, Description, Color, AlarmsGroups.Where(ag => ag.IsSelected).Select(ag => ag.GetAlarmGroup()).ToList());
                }
            }
        }

        /// <summary>
        /// Уведомление об изменении свойств
        /// </summary>
        /// <param name="propName"></param>
        protected override void RaisePropertyChanged(string propName)
        {
            // Any notification, including SelectedGroupsText raised by a group toggle, marks the
            // scheme as edited.
            Changed = true;
            base.RaisePropertyChanged(propName);
        }
    }
}
