/*
 * Holds a user's id, login, password, and permissions parsed from a string.
 */
namespace EldeRix.DataBase.Data
{
	internal class DBUserInfo
	{
		/// <summary>
		/// Without a password argument, Password becomes an empty string. Permissions default to an
		/// empty string before parsing.
		/// </summary>
		public DBUserInfo(uint id, string login, string permissions = "")
		{
			ID = id;
			Login = login;
			Password = string.Empty;
			Permissions = TordeMex.Domain.UserPermissions.Parse(permissions);
		}

		public DBUserInfo(uint id, string login, string password, string permissions = "")
		{
			ID = id;
			Login = login;
			Password = password;
			Permissions = TordeMex.Domain.UserPermissions.Parse(permissions);
		}

		public uint ID
		{
			get;
			set;
		}

		public string Login
		{
			get;
		}

		public string Password
		{
			get;
		}

		public TordeMex.Domain.UserPermissions Permissions
		{
			get;
			set;
		}
	}
}
