/*
 * Pairs an event group id with its description; both are read-only.
 */
namespace EldeRix.DataBase.Data
{
	internal class DBEventGroup
	{
		public DBEventGroup(uint id, string description)
		{
			ID = id;
			Description = description;
		}

		public uint ID
		{
			get;
		}

		public string Description
		{
			get;
		}
	}
}
