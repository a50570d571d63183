/*
 * Describes a request for a Macroscop server's configuration and renders it as an HTTP GET URL.
 * ToString returns that same URL.
 */
using System;

namespace EldeRix.Protocols.Macroscop.Messages
{
	/// <summary>
	///Сообщение запроса конфигурации сервера видеонаблюдения
	/// </summary>
	class MacroscopV2GetConfig : IMacroscopConcreteMessage
	{
		public MacroscopMessagesTypes MsgType { get; } = MacroscopMessagesTypes.GetConfig;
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
			// The enum is interpolated by name, giving responsetype=Json. Login and the MD5
			// password are inserted as they are, without URL encoding.
			return $"http://{IP}:{Port}/configex?responsetype={ResponseType}&login={Login}&password={PasswordMd5}";
		}

		public override string ToString()
		{
			return GetRequest();
		}
	}
}
