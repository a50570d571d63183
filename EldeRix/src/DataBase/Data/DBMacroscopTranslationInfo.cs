/*
 * Holds settings that link one object and connection to a profile id and three workplace ids; all
 * values are fixed at construction.
 */
namespace EldeRix.DataBase.Data
{
	internal class DBMacroscopTranslationInfo
	{
		/// <summary>
		/// The profile id is the last argument, after the three workplace ids.
		/// </summary>
		public DBMacroscopTranslationInfo(uint objectID, uint connectionID, uint workplaceID, uint duplicationWpId, uint reserveWpId, string profileID)
		{
			ObjectID = objectID;
			ConnectionID = connectionID;
			ProfileID = profileID;
			WorkplaceID = workplaceID;
			DuplicationWpID = duplicationWpId;
			ReserveWpID = reserveWpId;
		}

		public uint ObjectID { get; }

		public uint ConnectionID { get; }

		public string ProfileID { get; }

		public uint WorkplaceID { get; }

		public uint DuplicationWpID { get; }

		public uint ReserveWpID { get; }
	}
}
