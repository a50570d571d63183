/*
 * Mirrors one transmitter's state as the server reports it and lets WPF bindings follow it. Every
 * scalar property goes through the shared Set helper, which stores the value and raises
 * PropertyChanged under the property's own name only when the value differs. Objects is a
 * thread-safe observable collection created with the instance and exposed without a setter, so
 * ObjectModel instances can add themselves to it from their Transmitter setter while the interface
 * enumerates a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Extensions.Collections;
using Extensions.Templates;

namespace IxriRo.Model
{
    /// <summary>
    /// Передатчик пультовых событий и его состояние, как его присылает сервер
    /// </summary>
    public class TransmitterInfoModel : PropertyChangedBase
    {
        private uint _id;
        /// <summary>
        /// Номер передатчика
        /// </summary>
        public uint ID
        {
            get => _id;
            set => Set(ref _id, value);
        }

        /// <summary>
        /// Like every property here, setting Handled from true to true raises no event.
        /// </summary>
        private bool _handled;
        /// <summary>
        /// Обрабатывается
        /// </summary>
        public bool Handled
        {
            get => _handled;
            set => Set(ref _handled, value);
        }

        private int _bufferSize;
        /// <summary>
        /// Количество событий в буфере
        /// </summary>
        public int BufferSize
        {
            get => _bufferSize;
            set => Set(ref _bufferSize, value);
        }

        /// <summary>
        /// Set compares arrays by reference, so assigning a new array with the same bytes still
        /// notifies, while editing the stored array in place notifies nothing.
        /// </summary>
        private byte[] _channelsStatus;
        /// <summary>
        /// Состояние каналов связи
        /// </summary>
        public byte[] ChannelsStatus
        {
            get => _channelsStatus;
            set => Set(ref _channelsStatus, value);
        }

        private byte _currentChannelNum;
        /// <summary>
        /// Номер текущего канала
        /// </summary>
        public byte CurrentChannelNum
        {
            get => _currentChannelNum;
            set => Set(ref _currentChannelNum, value);
        }

        private string _description;
        /// <summary>
        /// Описание
        /// </summary>
        public string Description
        {
            get => _description;
            set => Set(ref _description, value);
        }

        /// <summary>
        /// Null means no time is known; Set compares nullable values, so null to null counts as no
        /// change and null to a time as a change.
        /// </summary>
        private DateTime? _firstConnectTime;
        /// <summary>
        /// Время первого подключения
        /// </summary>
        public DateTime? FirstConnectTime
        {
            get => _firstConnectTime;
            set => Set(ref _firstConnectTime, value);
        }

        /// <summary>
        /// DateTime equality compares ticks, so two timestamps within the same second but a few
        /// ticks apart still count as a change.
        /// </summary>
        private DateTime? _lastMessageTime;
        /// <summary>
        /// Время последнего сообщения
        /// </summary>
        public DateTime? LastMessageTime
        {
            get => _lastMessageTime;
            set => Set(ref _lastMessageTime, value);
        }

        private DateTime? _lostConnectTime;
        /// <summary>
        /// Время потери связи
        /// </summary>
        public DateTime? LostConnectTime
        {
            get => _lostConnectTime;
            set => Set(ref _lostConnectTime, value);
        }

        /// <summary>
        /// Counts and version numbers are single bytes, so each holds 0 to 255.
        /// </summary>
        private byte _zoneCount;
        /// <summary>
        /// Количество зон
        /// </summary>
        public byte ZoneCount
        {
            get => _zoneCount;
            set => Set(ref _zoneCount, value);
        }

        private byte _swVersion;
        /// <summary>
        /// Версия ПО
        /// </summary>
        public byte SWVersion
        {
            get => _swVersion;
            set => Set(ref _swVersion, value);
        }

        private byte _swRevision;
        /// <summary>
        /// Ревизия ПО
        /// </summary>
        public byte SWRevision
        {
            get => _swRevision;
            set => Set(ref _swRevision, value);
        }

        private uint _password;
        /// <summary>
        /// Пароль
        /// </summary>
        public uint Password
        {
            get => _password;
            set => Set(ref _password, value);
        }

        private bool _isConnected;
        /// <summary>
        /// Подключен
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            set => Set(ref _isConnected, value);
        }

        private bool _reconnectWait;
        /// <summary>
        /// Ожидание переподключения
        /// </summary>
        public bool ReconnectWait
        {
            get => _reconnectWait;
            set => Set(ref _reconnectWait, value);
        }

        /// <summary>
        /// Both timeouts are 16-bit unsigned and hold 0 to 65535.
        /// </summary>
        private ushort _gprsTimeout;
        /// <summary>
        /// Таймаут GPRS
        /// </summary>
        public ushort GPRSTimeout
        {
            get => _gprsTimeout;
            set => Set(ref _gprsTimeout, value);
        }

        private ushort _csdTimeout;
        /// <summary>
        /// Таймаут CSD
        /// </summary>
        public ushort CSDTimeout
        {
            get => _csdTimeout;
            set => Set(ref _csdTimeout, value);
        }

        private byte _gsmLevel;
        /// <summary>
        /// Уровень GSM сигнала
        /// </summary>
        public byte GSMLevel
        {
            get => _gsmLevel;
            set => Set(ref _gsmLevel, value);
        }

        private byte _gsmErrorsLevel;
        /// <summary>
        /// Уровень ошибок GSM
        /// </summary>
        public byte GSMErrorsLevel
        {
            get => _gsmErrorsLevel;
            set => Set(ref _gsmErrorsLevel, value);
        }

        /// <summary>
        /// Doubles compare exactly, so a reading that differs only in its last digit still
        /// notifies.
        /// </summary>
        private double _voltage;
        /// <summary>
        /// Напряжение, В
        /// </summary>
        public double Voltage
        {
            get => _voltage;
            set => Set(ref _voltage, value);
        }

        /// <summary>
        /// Each state flag and its controlling flag are stored separately; a setter changes one of
        /// them and notifies only its own name.
        /// </summary>
        private bool _powerAvailable;
        /// <summary>
        /// Питание есть
        /// </summary>
        public bool PowerAvailable
        {
            get => _powerAvailable;
            set => Set(ref _powerAvailable, value);
        }

        private bool _powerAvailableControlling;
        /// <summary>
        /// Контроль питания
        /// </summary>
        public bool PowerAvailableControlling
        {
            get => _powerAvailableControlling;
            set => Set(ref _powerAvailableControlling, value);
        }

        private bool _tamperControlling;
        /// <summary>
        /// Контроль тампера
        /// </summary>
        public bool TamperControlling
        {
            get => _tamperControlling;
            set => Set(ref _tamperControlling, value);
        }

        private bool _tamperIsOpen;
        /// <summary>
        /// Тампер открыт
        /// </summary>
        public bool TamperIsOpen
        {
            get => _tamperIsOpen;
            set => Set(ref _tamperIsOpen, value);
        }

        private bool _voltageAvailable;
        /// <summary>
        /// Напряжение в норме
        /// </summary>
        public bool VoltageAvailable
        {
            get => _voltageAvailable;
            set => Set(ref _voltageAvailable, value);
        }

        private bool _voltageAvailableControlling;
        /// <summary>
        /// Контроль напряжения
        /// </summary>
        public bool VoltageAvailableControlling
        {
            get => _voltageAvailableControlling;
            set => Set(ref _voltageAvailableControlling, value);
        }

        /// <summary>
        /// SIM numbers are kept as text, so leading zeros and a plus sign survive, and Set treats
        /// null and an empty string as different values.
        /// </summary>
        private string _simNumOne;
        /// <summary>
        /// Номер первой SIM
        /// </summary>
        public string SimNumOne
        {
            get => _simNumOne;
            set => Set(ref _simNumOne, value);
        }

        private string _simNumTwo;
        /// <summary>
        /// Номер второй SIM
        /// </summary>
        public string SimNumTwo
        {
            get => _simNumTwo;
            set => Set(ref _simNumTwo, value);
        }

        /// <summary>
        /// Stored as the text received; nothing here parses it.
        /// </summary>
        private string _ip;
        /// <summary>
        /// IP-адрес передатчика
        /// </summary>
        public string IP
        {
            get => _ip;
            set => Set(ref _ip, value);
        }

        /// <summary>
        /// Объекты, подключенные к передатчику
        /// </summary>
        public ThreadSafeObservableCollection<ObjectModel> Objects { get; } = new ThreadSafeObservableCollection<ObjectModel>();

        /// <summary>
        /// EqualityComparer&lt;T&gt;.Default uses IEquatable where a type has it, so strings
        /// compare by content and arrays by reference. CallerMemberName fills propName with the
        /// calling property's name, so each notification matches the binding path of the property
        /// that was set.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propName = null)
        {
            // The early return keeps repeated server updates from flooding the interface: setting
            // BufferSize from 5 to 5 raises nothing, while 5 to 6 raises BufferSize once.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            // Goes through the base method, so notifications paused with StopNotifyChanged are
            // suppressed here as well.
            RaisePropertyChanged(propName);
        }
    }
}
