using System;

namespace IxriRo.Annotations
{
    /// <summary>
    /// Assertion condition types
    /// </summary>
    public enum AssertionConditionType
    {
        #pragma warning disable CS1591
        /// <summary>
        /// Explicit values pin each member's integer, so reordering the members does not change
        /// their values.
        /// </summary>
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3,
        #pragma warning restore CS1591
    }

    /// <summary>
    /// Flags indicating the way modifications are applied on a IEnumerable.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>
        /// Nothing is guaranteed.
        /// </summary>
        None = 0,

        /// <summary>
        /// The composition of an Enumerable (objects, position) would not change.
        /// </summary>
        Read = 1,
        
        /// <summary>
        /// Modifying the existing content is allowed.
        /// </summary>
        ModifyExistingContent = 2,

        /// <summary>
        /// Existing content can be read, updated, added or removed.
        /// </summary>
        UpdatedContent = 4|ModifyExistingContent,
    }

    /// <summary>
    /// Specify the details of implicitly used symbol.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags {
        /// <summary> Default behaviour </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        /// <summary>Класс/метод/поле используется напрямую из кода пользователя</summary>
        Access = 1,
        /// <summary>Класс/метод/поле назначается автоматически и не используется напрямую из кода пользователя</summary>
        Assign = 2,

        /// <summary> Instantiated with fixed constructor signature. </summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary> Instantiated without fixed constructor signature. </summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }

    /// <summary>
    /// Specify what is considered to be used implicitly when marked 
    /// with <see cref="MeansImplicitUseAttribute"/> or <see cref="UsedImplicitlyAttribute"/> 
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags {
        /// <summary> Default behaviour (<see cref="Itself"/>) </summary>
        Default = Itself,
        /// <summary> Mark attributed type itself </summary>
        Itself = 1,

        /// <summary>
        ///  Mark members of attributed type
        /// </summary>
        Members = 2,

        /// <summary> Mark attributed type and its members </summary>
        WithMembers = Itself | Members,
    }
}
