using System;

namespace IxriRo.Model.Macroscop
{
    /// <summary>
    /// Holds a route made of a connection, a main workplace, duplicate and reserve workplaces, and
    /// a profile. IsConfigured checks only the connection, the main workplace and the profile.
    /// </summary>
    public class MacroscopRouteModel
    {
        #region Свойства
        /// <summary>
        /// Подключение
        /// </summary>
        public uint ConnectionID { get; set; }

        /// <summary>
        /// Рабочее место
        /// </summary>
        public uint WorkplaceID { get; set; }

        /// <summary>
        /// Резервное дублирующееся рабочее место
        /// </summary>
        public uint DuplicationWorkplaceID { get; set; }

        /// <summary>
        /// Резервное рабочее место
        /// </summary>
        public uint ReserveWorkplaceID { get; set; }

        /// <summary>
        /// Профиль
        /// </summary>
        public string ProfileID { get; set; }

        /// <summary>
        /// Подключение сконфигурировано
        /// </summary>
        public bool IsConfigured { get => ConnectionID > 0 && WorkplaceID > 0 && !(string.IsNullOrWhiteSpace(ProfileID)); }
        #endregion

        public MacroscopRouteModel(uint connID, uint wpID, uint duplicationWpID, uint reserveWpID, string profile)
        {
            ConnectionID = connID;
            WorkplaceID = wpID;
            DuplicationWorkplaceID = duplicationWpID;
            ReserveWorkplaceID = reserveWpID;
            // A blank profile becomes the empty GUID string, which is not whitespace. For example,
            // (3, 7, 0, 0, null) gives IsConfigured true.
            ProfileID = string.IsNullOrWhiteSpace(profile) ? Guid.Empty.ToString() : profile;
        }

        public static MacroscopRouteModel GetDefault()
        {
            // Zero connection and workplace IDs make the default route report IsConfigured false.
            return new MacroscopRouteModel(0, 0, 0, 0, Guid.Empty.ToString());
        }

        /// <summary>
        /// A shallow copy gives an independent route, because every property is an integer or an
        /// immutable string.
        /// </summary>
        public MacroscopRouteModel Clone() => (MacroscopRouteModel)MemberwiseClone();
    }
}
