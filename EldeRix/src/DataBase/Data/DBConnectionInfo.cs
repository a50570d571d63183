/*
 * Holds one connection record: its id, connection type, protocol, protocol version and optional
 * settings, which default to null. Only ID is settable, so it can be assigned after construction.
 */
using System;

using TordeMex;

using EldeRix.Domain;

namespace EldeRix.DataBase.Data
{
	internal class DBConnectionInfo
	{
		public DBConnectionInfo(uint id, ConnectionTypes type, ProtocolTypes protocol, byte protocolVersion, IProtocolSettings settings = null)
		{
			ID = id;
			Type = type;
			Protocol = protocol;
			ProtocolVersion = protocolVersion;
			Settings = settings;
		}

		public uint ID
		{
			get;
			set;
		}

		public ConnectionTypes Type
		{
			get;
		}

		public ProtocolTypes Protocol
		{
			get;
		}

		public byte ProtocolVersion
		{
			get;
		}

		public IProtocolSettings Settings
		{
			get;
		}
	}
}
