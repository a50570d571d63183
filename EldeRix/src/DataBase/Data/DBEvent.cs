/*
 * Describes a received event and the list of its retransmissions. Each AddTranslated call marks
 * the event as translated and appends a TranslatedEventInfo stamped with the event's current ID,
 * so ID should be set before translations are added.
 */
using System;
using System.Collections.Generic;

namespace EldeRix.DataBase.Data
{
	public class TranslatedEventInfo
	{
		public TranslatedEventInfo(uint eventId, DateTime translatedTime, TordeMex.TranslatedMsgStatus translatedStatus, uint translatedConnectionID)
		{
			EventID = eventId;
			TranslatedTime = translatedTime;
			TranslatedStatus = translatedStatus;
			TranslatedConnectionID = translatedConnectionID;
		}

		public uint EventID { get; }

		public DateTime TranslatedTime { get; }

		public TordeMex.TranslatedMsgStatus TranslatedStatus { get; }

		public uint TranslatedConnectionID { get; }
	}

	public class DBEvent
	{
		/// <summary>
		/// Builds an event without an ID; ID and ObjectNum stay 0, and the event starts
		/// untranslated with an empty translation list.
		/// </summary>
		public DBEvent(uint objectID, uint connectionID, DateTime eventTime, DateTime receiveTime, byte attribute, uint code, byte section, byte zone)
		{
			ObjectID = objectID;
			ConnectionID = connectionID;
			EventTime = eventTime;
			ReceiveTime = receiveTime;
			Attribute = attribute;
			Code = code;
			Section = section;
			Zone = zone;
			IsTranslated = false;
			TranslatedInfo = new List<TranslatedEventInfo>();
		}

		/// <summary>
		/// Builds an event whose ID and object number are already known; it still starts
		/// untranslated with an empty list.
		/// </summary>
		public DBEvent(uint id, uint objectID, uint objectNum, uint connectionID, DateTime eventTime, DateTime receiveTime, byte attribute, uint code, byte section, byte zone)
		{
			ID = id;
			ObjectID = objectID;
			ObjectNum = objectNum;
			ConnectionID = connectionID;
			EventTime = eventTime;
			ReceiveTime = receiveTime;
			Attribute = attribute;
			Code = code;
			Section = section;
			Zone = zone;
			IsTranslated = false;
			TranslatedInfo = new List<TranslatedEventInfo>();
		}

		/// <summary>
		/// Settable so an ID can be assigned after construction. AddTranslated copies the value at
		/// call time, so entries added while it is 0 keep EventID 0.
		/// </summary>
		public uint ID
		{
			get;
			set;
		}

		public uint ObjectID
		{
			get;
		}

		public uint ObjectNum
		{
			get;
		}

		public uint ConnectionID
		{
			get;
		}

		public DateTime EventTime
		{
			get;
		}

		public DateTime ReceiveTime
		{
			get;
		}

		public byte Attribute
		{
			get;
		}

		public uint Code
		{
			get;
		}

		public byte Section
		{
			get;
		}

		public byte Zone
		{
			get;
		}

		public bool IsTranslated
		{
			get;
			private set;
		}

		public List<TranslatedEventInfo> TranslatedInfo	{	get;	}

		/// <summary>
		/// Nothing here rejects a repeat: adding the same status and connection twice stores two
		/// entries.
		/// </summary>
		public void AddTranslated(DateTime translatedTime, TordeMex.TranslatedMsgStatus translatedStatus, uint connID)
		{
			IsTranslated = true;
			TranslatedInfo.Add(new TranslatedEventInfo(ID, translatedTime, translatedStatus, connID));
		}
	}
}
