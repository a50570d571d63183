/*
 * Holds one device record: id, number, owning transmitter id, description, type and handled flag.
 * Only ID is settable after construction.
 */
using System;

using TordeMex;

namespace EldeRix.DataBase.Data
{
	internal class DBObject
	{
		public DBObject(uint id, uint number, uint transmitterID, string description, ObjectsTypes type, bool handled)
		{
			ID = id;
			Number = number;
			TransmitterID = transmitterID;
			Description = description;
			Type = type;
			Handled = handled;
		}

		public uint ID
		{
			get;
			set;
		}

		public uint Number
		{
			get;
		}

		public uint TransmitterID
		{
			get;
		}

		public string Description
		{
			get;
		}

		public ObjectsTypes Type
		{
			get;
		}

		public bool Handled
		{
			get;
		}
	}
}
