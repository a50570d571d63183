/*
 * Describes how one protocol's event code and attribute are shown: the description text, a color
 * and the groups the event belongs to.
 */
using System;
using System.Linq;

namespace EldeRix.DataBase.Data
{
	internal class DBEventDescription
	{
		public DBEventDescription(uint id, TordeMex.ProtocolTypes protocol, uint code, uint attribute, string description, string color, string groupsID)
		{
			ID = id;
			Protocol = protocol;
			Code = code;
			Attribute = attribute;
			Description = description;
			Color = color;
			// Splits on both '.' and ','. Any piece that does not parse becomes 0: "3,x.5" gives
			// [3,0,5] and "" gives [0]. A null string throws.
			GroupsID = groupsID.Split('.', ',').Select(s => uint.TryParse(s, out uint groupID) ? groupID : 0).ToArray();
		}

		public uint ID
		{
			get;
			set;
		}

		public TordeMex.ProtocolTypes Protocol
		{
			get;
		}

		public uint Code
		{
			get;
		}


		public uint Attribute
		{
			get;
		}

		public string Description
		{
			get;
		}

		public string Color
		{
			get;
		}

		public uint[] GroupsID
		{
			get;
		}

		/// <summary>
		/// Always joins with ',', so an input of "3.5" reads back as "3,5".
		/// </summary>
		public string GroupsIDStr => string.Join(",", GroupsID);
	}
}
