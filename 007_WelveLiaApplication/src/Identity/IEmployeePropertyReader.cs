using WelveLia.Application.Identity.Models;

namespace WelveLia.Application.Identity;

/// <summary>
/// Чтение значений динамически определяемых свойств строк каталога сотрудников.
/// </summary>
/// <remarks>
/// Ixdetro-Identity не знает, что такое свойство сотрудника, не выводит его схему и не валидирует:
/// вся семантика остается на стороне потребителя. Свойство адресуется системным именем.
/// </remarks>
public interface IEmployeePropertyReader
{
    /// <summary>
    /// Значение свойства строки сотрудника.
    /// </summary>
    /// <param name="employeeRowId">Row ID сотрудника.</param>
    /// <param name="propertyName">Системное имя свойства строки.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Значение свойства либо <see langword="null"/>, если строка или свойство не найдены.</returns>
    Task<string?> GetPropertyValueAsync(string employeeRowId, string propertyName, CancellationToken cancellationToken);

    /// <summary>
    /// Значения свойства строк сотрудников.
    /// </summary>
    /// <param name="employeeRowIds">Row ID сотрудников.</param>
    /// <param name="propertyName">Системное имя свойства строки.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Row ID сотрудника и его значения свойства; не найденные и сотрудники без значения - с <see langword="null"/>.</returns>
    Task<IReadOnlyDictionary<string, string?>> GetPropertyValuesBatchAsync(
        IReadOnlyCollection<string> employeeRowIds,
        string propertyName,
        CancellationToken cancellationToken);

    /// <summary>
    /// Сотрудники, у которых значение указанного свойства равно искомому.
    /// </summary>
    /// <param name="propertyName">Системное имя свойства строки.</param>
    /// <param name="propertyValue">Искомое значение свойства.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Row ID сотрудников с искомым значением свойства.</returns>
    Task<IReadOnlyList<string>> FindEmployeesByPropertyAsync(
        string propertyName,
        string propertyValue,
        CancellationToken cancellationToken);

    /// <summary>
    /// Сотрудники, у которых значение указанного свойства входит в заданные.
    /// </summary>
    /// <param name="propertyName">Системное имя свойства строки.</param>
    /// <param name="propertyValues">Искомые значения свойства.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Искомое значение свойства и Row ID сотрудников с этим значением; значениям без совпадений соответствует пустой список.</returns>
    Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> FindEmployeesByPropertyValuesBatchAsync(
        string propertyName,
        IReadOnlyCollection<string> propertyValues,
        CancellationToken cancellationToken);

    /// <summary>
    /// Есть ли строка сотрудника с таким Row ID (в DataSet свойства FullName).
    /// </summary>
    Task<bool> EmployeeRowIdExistsAsync(string employeeRowId, CancellationToken cancellationToken);

    /// <summary>
    /// Минимальная сводка сотрудника по динамическим свойствам строки каталога.
    /// </summary>
    /// <param name="employeeRowId">Row ID сотрудника.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Сводка, при отсутствии строки с пустой полезной нагрузкой.</returns>
    Task<EmployeeSummary> GetSummaryAsync(string employeeRowId, CancellationToken cancellationToken);

    /// <summary>
    /// Минимальные сводки сотрудников по динамическим свойствам строк каталога.
    /// </summary>
    /// <param name="employeeRowIds">Row ID сотрудников.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Row ID сотрудника и сводку по нему; не найденным соответствует пустая полезная нагрузка.</returns>
    Task<IReadOnlyDictionary<string, EmployeeSummary>> GetSummariesBatchAsync(
        IReadOnlyCollection<string> employeeRowIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Типовое поиск строк сотрудников по значению динамически определяемого свойства.
    /// </summary>
    /// <param name="propertyName">Системное имя свойства строки (например, property_FullName).</param>
    /// <param name="term">Подстрока для поиска; без учета регистра.</param>
    /// <param name="limit">Максимальное количество возвращаемых строк.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Row ID сотрудников и значения свойства источника; записи без значения по свойству не возвращаются.</returns>
    Task<IReadOnlyList<string>> SearchEmployeeRowIdsByPropertyAsync(
        string propertyName,
        string term,
        int limit,
        CancellationToken cancellationToken);
}
