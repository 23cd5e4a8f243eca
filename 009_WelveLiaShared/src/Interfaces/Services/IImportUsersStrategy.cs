using System.Threading.Tasks;

namespace WelveLia.Shared.Interfaces.Services;

/// <summary>
/// Each method runs one import stage and returns a T that exposes Step and IsComplete. Stages map
/// to ImportUserOperationEnum by name; the group method is plural here, DoImportGroupsUserAsync,
/// but singular there, DoImportGroupUser.
/// </summary>
public interface IImportUsersStrategy<T> where T : IResultStepUsersStrategy
{
    /// <summary>
    /// Метод обработки персон пользователей.
    /// </summary>
    Task<T> DoImportEvvivioUserAsync();

    /// <summary>
    /// Метод обработки группы пользователей.
    /// </summary>
    Task<T> DoImportGroupsUserAsync();

    /// <summary>
    /// Метод обработки логинов.
    /// </summary>
    Task<T> DoImportLoginAsync();

    /// <summary>
    /// Метод обработки атрибутов безопасности.
    /// </summary>
    Task<T> DoImportAuthClaimAsync();

    /// <summary>
    /// Метод обновления принадлежности пользователей к своим группам.
    /// </summary>
    Task<T> DoImportExternalHierarchyAsync();

    /// <summary>
    /// Метод обновления пользовательских имен
    /// </summary>
    Task<T> DoImportExternalNameAsync();

    /// <summary>
    /// Метод обработки записи о том, что пользователь является коннектором.
    /// </summary>
    Task<T> DoImportReferencesConnectorAsync();

    /// <summary>
    /// Метод обработки активации пользователей.
    /// </summary>
    Task<T> DoImportActivateUserAsync();
}
