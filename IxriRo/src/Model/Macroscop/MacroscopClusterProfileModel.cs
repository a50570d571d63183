/*
 * Immutable profile record made of an ID and a name. Clone's shallow copy duplicates it fully
 * because both members are read-only strings.
 */
using System;

namespace IxriRo.Model.Macroscop
{
    public class MacroscopClusterProfileModel : ICloneable
    {
        #region Свойства
        /// <summary>
        /// Уникальный идентификатор профиля
        /// </summary>
        public string ID { get; }

        /// <summary>
        /// Имя
        /// </summary>
        public string Name { get; }
        #endregion

        public MacroscopClusterProfileModel(string id, string name)
        {
            ID = id;
            Name = name;
        }

        public object Clone() => MemberwiseClone();
    }
}
