/*
 * Pairs a source object id with a target connection record; both are read-only.
 */
namespace EldeRix.DataBase.Data
{
	internal class DBTranslationInfo
	{
		public DBTranslationInfo(uint fromObjectID, DBConnectionInfo toDBConnection)
		{
			FromObjectID = fromObjectID;
			ToDBConnection = toDBConnection;
		}

		public uint FromObjectID { get; }

		public DBConnectionInfo ToDBConnection { get; }
	}
}
