/*
 * Describes a request for a Macroscop server's client profiles, which GetRequest renders as an
 * HTTP GET URL.
 */
using System;

namespace EldeRix.Protocols.Macroscop.Messages
{
	/// <summary>
	///Сообщение запроса клиентских профилей сервера видеонаблюдения
	/// </summary>
	class MacroscopV2GetProfiles : IMacroscopConcreteMessage
	{
		public MacroscopMessagesTypes MsgType { get; } = MacroscopMessagesTypes.GetProfiles;
		public string IP { get; set; }
		public ushort Port { get; set; }
		public string Login { get; set; }
		public string PasswordMd5 { get; set; }
		public ResponseTypes ResponseType { get; } = ResponseTypes.Json;
		public uint ID { get; set; }

		public void ParseData(byte[] data)
		{
			throw new NotImplementedException();
		}

		public byte[] ToBytesArray()
		{
			throw new NotImplementedException();
		}

		public string GetRequest()
		{
			// Sent to the command endpoint with type=getprofiles. The reply is requested as JSON
			// because ResponseType is fixed to Json, and no value is URL-encoded.
			return $"http://{IP}:{Port}/command?type=getprofiles&responsetype={ResponseType}&login={Login}&password={PasswordMd5}";
		}
	}
}
