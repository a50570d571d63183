/*
 * Pairs a server user's login with their permissions; both are set in the constructor and have no
 * setters.
 */
using TordeMex.Domain;

namespace IxriRo.Model
{
    /// <summary>
    /// Пользователь сервера и его права
    /// </summary>
    public class UserInfoModel
    {
        public string Login { get; }

        public UserPermissions UserPermissions { get; }

        public UserInfoModel(UserPermissions userPermissions, string userLogin)
        {
            UserPermissions = userPermissions;
            Login = userLogin;
        }
    }
}
