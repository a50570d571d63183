/*
 * Holds the configuration answer of a Macroscop server as read from JSON. ParseJson deserializes
 * the reply into this object, including an array of server entries.
 */
using TordeMex.ConfigurationMessages;
using Newtonsoft.Json;
using System;

namespace EldeRix.Protocols.Macroscop.Messages
{
	internal class MacroscopV2ConfigMessage : IMacroscopConcreteMessage
	{
		public MacroscopMessagesTypes MsgType { get; } = MacroscopMessagesTypes.GetConfigAnswer;
		/// <summary>
		/// This uint ID has no JsonProperty attribute, unlike the string Id filled from the JSON
		/// "Id" key.
		/// </summary>
		public uint ID { get; set; }
		[JsonProperty("Id")]
		public string Id { get; set; }
		[JsonProperty("SenderId")]
		public string SenderId { get; set; }
		[JsonProperty("RevNum")]
		public int Revision { get; set; }
		[JsonProperty("Timestamp")]
		public DateTime Timestamp { get; set; }
		[JsonProperty("XMLProtocolVersion")]
		public int XmlProtocolVersion { get; set; }
		[JsonProperty("ServerVersion")]
		public Version ServerVersion { get; set; }
		[JsonProperty("Servers")]
		public MacroscopV2ServerInfo[] Servers { get; set; }

		/// <summary>
		/// Deserializes the whole reply through the DeserializeObject string extension.
		/// </summary>
		public static MacroscopV2ConfigMessage ParseJson(string data)
		{
			return data.DeserializeObject<MacroscopV2ConfigMessage>();
		}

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
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// One entry of the JSON Servers array, read from its Id, Name and Url keys.
	/// </summary>
	internal class MacroscopV2ServerInfo
	{
		[JsonProperty("Id")]
		public string ID { get; set; }
		[JsonProperty("Name")]
		public string Name { get; set; }
		[JsonProperty("Url")]
		public string Url { get; set; }
	}
}
