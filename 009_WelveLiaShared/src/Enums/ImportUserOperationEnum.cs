namespace WelveLia.Shared.Enums;

/// <summary>
/// Numbering starts at 1, so 0 is no stage. Later members count up from it, so inserting one shifts
/// every value after it.
/// </summary>
public enum ImportUserOperationEnum
{
    /// <summary>
    /// Метод обработки персон пользователей.
    /// </summary>
    DoImportEvvivioUser = 1,

    /// <summary>
    /// Метод обработки группы пользователей.
    /// </summary>
    DoImportGroupUser,

    /// <summary>
    /// Метод обработки логинов.
    /// </summary>
    DoImportLogin,

    /// <summary>
    /// Метод обработки атрибутов безопасности.
    /// </summary>
    DoImportAuthClaim,

    /// <summary>
    /// Метод обновления принадлежности пользователей к своим группам.
    /// </summary>
    DoImportExternalHierarchy,

    /// <summary>
    /// Метод обновления пользовательских имен.
    /// </summary>
    DoImportExternalName,

    /// <summary>
    /// This has the value 7 and sits between ExternalName and ReferencesConnector in the sequence.
    /// </summary>
    DoImportUserPersonalDirectory,

    /// <summary>
    /// Метод обертки для обработки записи в служ. таблицу пользователей-коннекторов.
    /// </summary>
    DoImportReferencesConnector,

    /// <summary>
    /// Метод обработки активации пользователей.
    /// </summary>
    DoImportActivateUser
}
