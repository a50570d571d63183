/*
 * Records the outcome of sending an alarm over one connection: the connection, which is fixed at
 * construction, the send time and a status. StatusText turns the status into a display message.
 * The Status setter also announces StatusText, so bindings to the text refresh whenever the status
 * changes.
 */
using Extensions.Templates;
using TordeMex;
using System;

namespace IxriRo.Model
{
    public class InfoAboutSendAlarmModel : PropertyChangedBase
    {
        public ConnectionInfoModel Connection { get; }

        private DateTime sendedTime;
        public DateTime SendedTime
        {
            get
            {
                return sendedTime;
            }
            set
            {
                if (sendedTime != value)
                {
                    sendedTime = value;
                    RaisePropertyChanged("SendedTime");
                }
            }
        }

        /// <summary>
        /// Derived from Status; the Status setter raises PropertyChanged for it too.
        /// </summary>
        public string StatusText
        {
            get
            {
                // Only NotConnected and Success have a message. For any other status the getter
                // throws ArgumentOutOfRangeException each time it is read.
                switch (Status)
                {
                    case TranslatedMsgStatus.NotConnected:
                        return "Ошибка при отправке. Отсутствует соединение";

                    case TranslatedMsgStatus.Success:
                        return "Успешно отправлено";

                    default:
                        throw new ArgumentOutOfRangeException(nameof(Status), Status, null);
                }
            }
        }

        private TranslatedMsgStatus status;
        public TranslatedMsgStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                if (status != value)
                {
                    status = value;
                    RaisePropertyChanged("Status");
                    RaisePropertyChanged("StatusText");
                }
            }
        }

        /// <summary>
        /// An unmapped status is stored here without error. The exception shows up only later, when
        /// StatusText is read.
        /// </summary>
        public InfoAboutSendAlarmModel(ConnectionInfoModel conn, DateTime sendedTime, TranslatedMsgStatus status)
        {
            Connection = conn;
            SendedTime = sendedTime;
            Status = status;
        }
    }
}
