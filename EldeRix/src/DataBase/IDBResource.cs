/*
 * Declares the storage operations the program needs for devices, transmitters, events and their
 * descriptions, retransmission settings, connections and users. All of these are exchanged as the
 * record types in EldeRix.DataBase.Data. Most writes report success as a bool, but InsertEvent
 * returns a uint, AddConnection returns a DBConnectionInfo and AuthUser returns a DBUserInfo.
 * GetExceptionCode maps an exception to an int code.
 */
using System;
using System.Collections.Generic;

using TordeMex;

using EldeRix.DataBase.Data;
using EldeRix.Domain;

namespace EldeRix.DataBase
{
	internal interface IDBResource
	{	
		bool CheckConnection();

		#region Devices

		/// <summary>
		/// Returns the result of the check as a bool and also gives the stored id through idInDB.
		/// </summary>
		bool CheckDevicePassword(out uint idInDB, uint transmitterId, uint password);

		DBObject[] GetDevices(uint transmitterID);

		DBObject[] GetDevices();

		DBObject GetDevice(uint id);

		bool AddDevice(DBObject val);
		
		bool ChangeDevice(DBObject val);

		bool DeleteDevice(uint id);

		#endregion

		#region Transmitters

		DBTransmitter GetTransmitterInfo(uint id);

		DBTransmitter[] GetTransmitters();

		bool UpdateLastMessageTime(uint id, DateTime time);

		bool UpdateFirstConnectTime(uint id, DateTime time);

		bool UpdateLostConnectTime(uint id, DateTime time);

		bool AddTransmitter(DBTransmitter val);

		bool AddOrSetTransmitter(DBTransmitter val);

		bool DeleteTransmitter(uint id);

		#endregion

		#region Events

		/// <summary>
		/// Uses 50 as the count when the caller gives none.
		/// </summary>
		DBEvent[] GetEvents(uint count = 50);

		uint InsertEvent(DBEvent dbEvent);

		bool InsertTranslatedEvent(TranslatedEventInfo dbEvent);

		DBEvent[] GetTranslatedEvents(TordeMex.TranslatedMsgStatus translatedStatus, uint translatedConnectionID);

		DBEvent GetEventByID(uint eventID);

		/// <summary>
		/// The period and filter arguments come with the flags usePeriod and useFilters, so callers
		/// must pass all of them even when a flag is false.
		/// </summary>
		DBEvent[] GetEventsArchive(uint objID, bool usePeriod, DateTime startPeriod, DateTime endPeriod, bool useFilters, List<Tuple<uint, uint>> filters);

		DBEventGroup[] GetEventsGroups();

		DBEventDescription[] GetEventsInfo();

		DBEventDescription GetEventInfo(uint id);

		bool AddEventInfo(DBEventDescription val);

		bool ChangeEventInfo(uint id, DBEventDescription newDesc);

		bool DeleteEventInfo(uint id);

		#endregion
		
		#region Translate

		bool DeleteRetranslationsConfig(uint fromObjID);

		bool AddRetranslationsConfig(DBTranslationInfo val);

		DBTranslationInfo[] GetRetranslationsConfig(uint objID);

		bool AddOrChangeMacroscopRetranslationConfig(DBMacroscopTranslationInfo config);

		DBMacroscopTranslationInfo GetMacroscopTranslationConfig(uint objID);
		#endregion
		
		#region Connections

		DBConnectionInfo[] GetConnections();

		DBConnectionInfo GetConnectionInfo(uint id);

		/// <summary>
		/// Returns a connection record instead of a bool.
		/// </summary>
		DBConnectionInfo AddConnection(DBConnectionInfo val);

		bool DeleteConnection(uint id);

		bool SetConnectionConfig(uint id, IProtocolSettings val);
		#endregion

		#region Users

		DBUserInfo AuthUser(DBUserInfo val);

		DBUserInfo[] GetUsersInfo();

		bool SetUserPassword(string login, string newpass);

		bool AddUser(DBUserInfo val);

		bool ChangeUserInfo(string login, string permissions);

		bool DeleteUser(string login);

		#endregion
		
		int GetExceptionCode(Exception exception);
	}
}
