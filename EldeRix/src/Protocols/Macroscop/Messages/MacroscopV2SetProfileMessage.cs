/*
 * Describes a Macroscop request that assigns a client profile to a monitor, rendered as an HTTP
 * GET URL. ObjectID is fixed at construction and is 0 with the parameterless constructor.
 */
using System;

namespace EldeRix.Protocols.Macroscop.Messages
{
	class MacroscopV2SetProfileMessage : IMacroscopConcreteMessage
	{
		public MacroscopV2SetProfileMessage(uint objectID)
		{
			ObjectID = objectID;
		}

		public MacroscopV2SetProfileMessage()
		{
			ObjectID = 0;
		}

		public string IP { get; set; }
		public ushort Port { get; set; }
		public string ClientIP { get; set; }
		public string ClientLogin { get; set; }
		public uint MonitorNum { get; set; }
		public string ProfileID { get; set; }
		public string Login { get; set; }
		public string PasswordMd5 { get; set; }
		public uint ObjectID { get; }
		public uint ID { get; set; }

		public void ParseData(byte[] data)
		{
			throw new NotImplementedException();
		}

		public byte[] ToBytesArray()
		{
			throw new NotImplementedException();
		}

		public MacroscopMessagesTypes MsgType { get; }

		public string GetRequest()
		{
			// A non-blank ClientIP selects the client by clientip; otherwise the client is
			// selected by clientlogin.
			return $"http://{IP}:{Port}/command?type=setprofile&{(!string.IsNullOrWhiteSpace(ClientIP) ? $"clientip={ClientIP}" : $"clientlogin={ClientLogin}")}&monitor={MonitorNum}&profileid={ProfileID}&login={Login}&password={PasswordMd5}";
		}

		/// <summary>
		/// Makes a shallow copy. The properties hold only strings, numbers and an enum, so setting
		/// one on the copy leaves the original unchanged.
		/// </summary>
		public MacroscopV2SetProfileMessage Clone()
		{
			return (MacroscopV2SetProfileMessage)MemberwiseClone();
		}

		public override string ToString()
		{
			return GetRequest();
		}
	}
}
