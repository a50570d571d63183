/*
 * Holds one transmitter record: id, password, description, handled flag, two SIM numbers and three
 * optional timestamps. All of its properties are read-only.
 */
using System;

namespace EldeRix.DataBase.Data
{
	internal class DBTransmitter
	{
		/// <summary>
		/// The first-connect, lost-connect and last-message times are nullable, so any of them may
		/// be null when no value exists.
		/// </summary>
		public DBTransmitter(uint id, uint password, string description, bool handled, DateTime? firstConnectTime, DateTime? lostConnectTime, DateTime? lastMessageTime, string sim1Num, string sim2Num)
		{
			ID = id;
			Password = password;
			Description = description;
			Handled = handled;
			FirstConnectTime = firstConnectTime;
			LostConnectTime = lostConnectTime;
			LastMessageTime = lastMessageTime;
			Sim1Num = sim1Num;
			Sim2Num = sim2Num;
		}

		public uint ID
		{
			get;
		}

		public uint Password
		{
			get;
		}

		public string Description
		{
			get;
		}

		public bool Handled
		{
			get;
		}

		public DateTime? FirstConnectTime
		{
			get;
		}

		public DateTime? LostConnectTime
		{
			get;
		}

		public DateTime? LastMessageTime
		{
			get;
		}

		public string Sim1Num
		{
			get;
		}

		public string Sim2Num
		{
			get;
		}
	}
}
