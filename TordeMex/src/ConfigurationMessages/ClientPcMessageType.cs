using JsonProtocolBase.JsonMessages;

namespace TordeMex.ConfigurationMessages
{
    public class ClientPcMessageType : JsonMessageType
    {
        /// <summary>
        /// Every entry is built by this constructor with an empty name; JsonMessageTypesLoader.Load
        /// names each after its static field. Messages return them from
        /// MsgType; for example, Events.Receive gives ReceiveAlarm.
        /// </summary>
        public ClientPcMessageType():base("")
        {
            
        }

        //Список сообщение
        public static ClientPcMessageType MessagesList = new ClientPcMessageType();
        

        //Добавить подключение
        public static ClientPcMessageType AddConnection = new ClientPcMessageType();

        //Добавить i-Guard
        public static ClientPcMessageType AddIGuardTcpServer = new ClientPcMessageType();

        //Добавить I-Guard CSD
        public static ClientPcMessageType AddIGuardCsdReceiver = new ClientPcMessageType();

        //Добавить Surgard TCP
        public static ClientPcMessageType AddSurgardTcpClient = new ClientPcMessageType();

        //Добавить Surgard COM
        public static ClientPcMessageType AddSurgardComClient = new ClientPcMessageType();

        public static ClientPcMessageType AddMacroscopClient = new ClientPcMessageType();

        //Изменить настройки I-Guard
        public static ClientPcMessageType ChangeIGuardTCPServer = new ClientPcMessageType();

        //Изменить настройки I-Guard
        public static ClientPcMessageType ChangeIGuardCSDReceiver = new ClientPcMessageType();

        //Изменить настройки Surgard TCP
        public static ClientPcMessageType ChangeSurgardTcpClient = new ClientPcMessageType();

        //Изменить настройки Surgard COM
        public static ClientPcMessageType ChangeSurgardComClient = new ClientPcMessageType();

        public static ClientPcMessageType ChangeMacroscopClient = new ClientPcMessageType();


        public static ClientPcMessageType DeleteConnection = new ClientPcMessageType();
        public static ClientPcMessageType ChangeConnection = new ClientPcMessageType();

        public static ClientPcMessageType StartConnection = new ClientPcMessageType();
        public static ClientPcMessageType StopConnection = new ClientPcMessageType();

        //Добавить передатчик
        public static ClientPcMessageType AddTransmitter = new ClientPcMessageType();

        //Удалить передатчик
        public static ClientPcMessageType DeleteTransmitter = new ClientPcMessageType();

        //Изменить переатчик
        public static ClientPcMessageType ChangeTransmitter = new ClientPcMessageType();

        //Добавить объект
        public static ClientPcMessageType AddObject = new ClientPcMessageType();

        //Удалить объект
        public static ClientPcMessageType DeleteObject = new ClientPcMessageType();

        //Изменить объект
        public static ClientPcMessageType ChangeObject = new ClientPcMessageType();


        //Сообщение получения сигнала
        public static ClientPcMessageType ReceiveAlarm = new ClientPcMessageType();

        //Сообщение отправки сигнала
        public static ClientPcMessageType SendedAlarm = new ClientPcMessageType();

        //Сообщение об ошибке отправки сигнала
        public static ClientPcMessageType ErrorSendedAlarm = new ClientPcMessageType();

        //Сообщенией об архиве
        public static ClientPcMessageType AlarmArchiveItem = new ClientPcMessageType();

        //Запрос архива событий
        public static ClientPcMessageType GetAlarmsArchive = new ClientPcMessageType();

        //Начинает передавать архив тревог
        public static ClientPcMessageType BeginSendAlarmsArchive = new ClientPcMessageType();

        //Заканчивает передавать архив тревог
        public static ClientPcMessageType EndSendAlarmsArchive = new ClientPcMessageType();

        //Добавить информацию о тревожном сигале
        public static ClientPcMessageType AddAlarmInfo = new ClientPcMessageType();

        //Удалить информацию о тревожном сигале
        public static ClientPcMessageType DeleteAlarmInfo = new ClientPcMessageType();

        //Изменить информацию о тревожном сигше
        public static ClientPcMessageType ChangeAlarmInfo = new ClientPcMessageType();

        /// <summary>
        /// Used by AlarmInfo.AlarmsGroups, which sends pairs of group ID and name.
        /// </summary>
        public static ClientPcMessageType AlarmsGroups = new ClientPcMessageType();

        /// <summary>
        /// Used by Answers.Success, whose payload is an object array.
        /// </summary>
        public static ClientPcMessageType SuccessAnswer = new ClientPcMessageType();

        /// <summary>
        /// Used by Answers.Error, whose only payload is a description.
        /// </summary>
        public static ClientPcMessageType ErrorAnswer = new ClientPcMessageType();

        public static ClientPcMessageType BeginInit = new ClientPcMessageType();

        public static ClientPcMessageType EndInit = new ClientPcMessageType();

        public static ClientPcMessageType KeepAliveFromServer = new ClientPcMessageType();
        public static ClientPcMessageType KeepAliveFromClient = new ClientPcMessageType();

        /// <summary>
        /// Used by Auth.ClientInfo. AuthAnswer below is used by Auth.AuthAnswer.
        /// </summary>
        public static ClientPcMessageType AuthClientInfo = new ClientPcMessageType();
        public static ClientPcMessageType AuthAnswer = new ClientPcMessageType();
        

        public static ClientPcMessageType GetServerInfo = new ClientPcMessageType();
        public static ClientPcMessageType ServerInfo = new ClientPcMessageType();

        public static ClientPcMessageType GetUsersInfo = new ClientPcMessageType();
        public static ClientPcMessageType BeginSendUsersInfo = new ClientPcMessageType();
        public static ClientPcMessageType EndSendUsersInfo = new ClientPcMessageType();
        public static ClientPcMessageType UserInfo = new ClientPcMessageType();


        public static ClientPcMessageType SetUserPassword = new ClientPcMessageType();
        public static ClientPcMessageType AddUser = new ClientPcMessageType();
        public static ClientPcMessageType ChangeUser = new ClientPcMessageType();
        public static ClientPcMessageType DeleteUser = new ClientPcMessageType();
    }
}
