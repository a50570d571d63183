/*
 * Holds one alarm as a set of bindable fields. Every setter compares with the stored value and
 * raises PropertyChanged only on a real change, so assigning the same value again is silent.
 * ObjectNum is a computed display string fed by ObjectNumber, and the constructor gives SendedInfo
 * an empty list.
 */
using System;
using System.ComponentModel;
using Extensions.Templates;
using IxriRo.Model;

namespace IxriRo.ViewModel.Alarms
{
    public class AlarmViewModel : PropertyChangedBase
    {
        #region PublicProperties
        private uint _id;
        public uint ID
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    RaisePropertyChanged("ID");
                }
            }
        }

        private uint _objID;
        public uint ObjectID
        {
            get { return _objID; }
            set
            {
                if (_objID != value)
                {
                    _objID = value;
                    RaisePropertyChanged("ObjectID");
                }
            }
        }

        /// <summary>
        /// Zero stands for an unknown object number: ObjectNumber 0 shows "* * * *", while 1234
        /// shows "1234".
        /// </summary>
        public string ObjectNum => ObjectNumber > 0 ? ObjectNumber.ToString() : "* * * *";

        private uint _objNumber;
        public uint ObjectNumber
        {
            get { return _objNumber; }
            set
            {
                if (_objNumber != value)
                {
                    _objNumber = value;
                    // ObjectNum has no setter of its own, so this setter must announce it; without
                    // this line a bound view would keep showing the old text.
                    RaisePropertyChanged(nameof(ObjectNum));
                    RaisePropertyChanged("ObjectNumber");
                }
            }
        }

        /// <summary>
        /// AlarmTime and ReceiveTime are kept apart, and neither setter touches the other.
        /// </summary>
        private DateTime _alarmTime;
        public DateTime AlarmTime
        {
            get { return _alarmTime; }
            set
            {
                // DateTime inequality compares ticks only, so a value that differs just in Kind
                // raises no notice.
                if (_alarmTime != value)
                {
                    _alarmTime = value;
                    RaisePropertyChanged("AlarmTime");
                }
            }
        }

        private DateTime _receiveTime;
        public DateTime ReceiveTime
        {
            get { return _receiveTime; }
            set
            {
                if (_receiveTime != value)
                {
                    _receiveTime = value;
                    RaisePropertyChanged("ReceiveTime");
                }
            }
        }

        private BindingList<InfoAboutSendAlarmModel> _sendedInfo;
        public BindingList<InfoAboutSendAlarmModel> SendedInfo
        {
            get { return _sendedInfo; }
            set
            {
                // Compared by reference: replacing the list notifies, while adding or removing
                // items inside it is reported by the BindingList's own ListChanged event instead.
                if (_sendedInfo != value)
                {
                    _sendedInfo = value;
                    RaisePropertyChanged("SendedInfo");
                }
            }
        }

        private uint _code;
        public uint Code
        {
            get { return _code; }
            set
            {
                if (_code != value)
                {
                    _code = value;
                    RaisePropertyChanged("Code");
                }
            }
        }

        /// <summary>
        /// Attribute, section and zone are single bytes, so each holds 0 to 255.
        /// </summary>
        private byte _attribute;
        public byte Attribute
        {
            get { return _attribute; }
            set
            {
                if (_attribute != value)
                {
                    _attribute = value;
                    RaisePropertyChanged("Attribute");
                }
            }
        }

        private byte _section;
        public byte SectionNumber
        {
            get { return _section; }
            set
            {
                if (_section != value)
                {
                    _section = value;
                    RaisePropertyChanged("SectionNumber");
                }
            }
        }

        private byte _zone;
        public byte ZoneNumber
        {
            get { return _zone; }
            set
            {
                if (_zone != value)
                {
                    _zone = value;
                    RaisePropertyChanged("ZoneNumber");
                }
            }
        }

        private AlarmColor _alarmDescription;
        public AlarmColor AlarmDescription
        {
            get { return _alarmDescription; }
            set
            {
                if (_alarmDescription != value)
                {
                    _alarmDescription = value;
                    RaisePropertyChanged("AlarmDescription");
                }
            }
        }

        #endregion

        public AlarmViewModel()
        {
            // Starting with an empty list means callers can add send records straight away without
            // a null check.
            SendedInfo = new BindingList<InfoAboutSendAlarmModel>();
        }
    }
}
