using TordeMex.Domain;

namespace IxriRo.Model
{
    /// <summary>
    /// Пользователь сервера и его права
    /// </summary>
    public class UserInfoModel
    {
        public string Login { get; }

        public UserPermissions UserUserPermissions { get; }

        public UserInfoModel(UserPermissions userPermissionsObj, string userLogin)
        {
            UserUserPermissions = userPermissionsObj;
            Login = userLogin;
        }
    }
}
