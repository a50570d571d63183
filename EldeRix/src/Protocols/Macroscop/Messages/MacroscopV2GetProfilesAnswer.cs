/*
 * Holds the reply to a profiles request. ParseJson turns a JSON array into ProfileInfo items,
 * which compare equal by value so they can be matched or kept in sets and dictionaries.
 */
using TordeMex.ConfigurationMessages;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EldeRix.Protocols.Macroscop.Messages
{
	class MacroscopV2GetProfilesAnswer : IMacroscopConcreteMessage
	{
		public MacroscopMessagesTypes MsgType { get; } = MacroscopMessagesTypes.GetProfilesAnswer;
		public uint ID { get; set; }
		public ProfileInfo[] Profiles { get; set; }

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

		public static MacroscopV2GetProfilesAnswer ParseJson(string data)
		{
			// The reply is a bare array, so it is deserialized as ProfileInfo[] and wrapped, not
			// read as this class.
			return new MacroscopV2GetProfilesAnswer { Profiles = data.DeserializeObject<ProfileInfo[]>() };
		}
	}

	public class ProfileInfo
	{
		[JsonProperty("Id")]
		public string ID { get; set; }
		[JsonProperty("Name")]
		public string Name { get; set; }

		public override bool Equals(object obj)
		{
			if (obj is ProfileInfo other)
			{
				return other.ID == ID && other.Name == Name;
			}
			return false;
		}

		/// <summary>
		/// Combines both fields with fixed multipliers, and overflow wraps in the default unchecked
		/// context. A null ID or Name adds 0, so hashing stays consistent with Equals.
		/// </summary>
		public override int GetHashCode()
		{
			var hashCode = 1479869798;
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ID);
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
			return hashCode;
		}
	}
}
