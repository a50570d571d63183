/*
 * Declares the contract for a protocol that pushes configuration changes to a server and queries
 * it. It covers objects, transmitters, connections, alarm colors and user accounts, plus server
 * info and the alarm archive. Nearly every call returns a success flag or a result and reports a
 * message through an out error string. User lists and archive alarms come back through callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using IxriRo.Model;
using IxriRo.Model.Connections;
using IxriRo.ViewModel.Alarms;
using TordeMex;

namespace IxriRo.Protocols.ServerConfigurator
{
    public interface IServerConfigurator : IProtocol, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised with a string argument when the link to the server is lost.
        /// </summary>
        event Action<string> Disconnected;

        bool IsInit { get; }

        bool ObjectAdded(ObjectModel newObj, out string error);
        bool ObjectChanged(ObjectModel changeObj, out string error);
        bool ObjectDeleted(ObjectModel delObj, out string error);

        bool TransmitterAdded(TransmitterInfoModel newTransmitter, out string error);
        bool TransmitterChanged(TransmitterInfoModel changeTransmitter, out string error);
        bool TransmitterDeleted(TransmitterInfoModel delTransmitter, out string error);

        bool ConnectionAdded(IConnectionInfoModel newConnection, out string error);
        /// <summary>
        /// Start and stop take the concrete ConnectionInfoModel, while add, change and delete take
        /// the IConnectionInfoModel interface.
        /// </summary>
        bool ConnectionStarting(ConnectionInfoModel stConnection, out string error);
        bool ConnectionStopping(ConnectionInfoModel stConnection, out string error);
        bool ConnectionChanged(IConnectionInfoModel changeConnection, out string error);
        bool ConnectionDeleted(IConnectionInfoModel delConnection, out string error);

        bool AlarmColorAdded(AlarmColor newColor, out string error);
        /// <summary>
        /// The color's previous protocol, code and attribute are passed alongside the changed
        /// color.
        /// </summary>
        bool AlarmColorChanged(AlarmColor changeColor, ProtocolTypes oldProtocol, UInt32 oldCode, UInt32 oldAttr, out string error);
        bool AlarmColorDeleted(AlarmColor delColor, out string error);

        /// <summary>
        /// The user list is delivered through the callback, not through the return value.
        /// </summary>
        bool LoadUsersInfo(Action<List<UserInfoModel>> callback, out string error);
        bool SetUserPassword(string login, SecureString pass, out string error);
        bool AddUser(string login, SecureString pass, out string error);
        bool ChangeUserInfo(UserInfoModel user, out string error);
        bool DeleteUser(string login, out string error);

        void Reinitialize();

        ServerInfo GetServerInfo(out string error);

        /// <summary>
        /// The period bounds and the filter pairs each have their own enabling flag.
        /// </summary>
        bool GetAlarmsArchive(UInt32 objNum, bool usePeriod, DateTime startPeriod, DateTime endPeriod,
            bool useFilters, List<Tuple<UInt32, UInt32>> filters, Action<List<AlarmViewModel>> callback, out string error);
    }
}
