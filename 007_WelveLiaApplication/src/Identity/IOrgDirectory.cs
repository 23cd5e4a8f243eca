using WelveLia.Application.Identity.Models;

namespace WelveLia.Application.Identity;

/// <summary>
/// Директория оргструктуры - только для сведения.
/// </summary>
/// <remarks>
/// Разрешение актора (персона и сотрудник) выполняет только <see cref="EvvivioIdentityService.ResolveActorAsync"/>.
/// Семантики персоны и назначения оргструктура не знает: результат - строки различного происхождения без слияния.
/// </remarks>
public interface IOrgDirectory
{
    /// <summary>
    /// Назначения сотрудников (должность и подразделение) с вхождением внутреннего пользователя для одного сотрудника.
    /// </summary>
    /// <param name="employeeRowIds">Row ID сотрудников.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Row ID сотрудника и его назначения; назначения сверх ограничения отбрасываются, сотрудник без назначений получает пустой список.</returns>
    Task<IReadOnlyDictionary<string, IReadOnlyList<EmployeeAssignment>>> GetEmployeeAssignmentsBatchAsync(
        IReadOnlyCollection<string> employeeRowIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Отображаемые имена строк каталога сотрудников.
    /// </summary>
    /// <param name="employeeRowIds">Row ID сотрудников.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Row ID сотрудника и его отображаемое имя.</returns>
    Task<IReadOnlyDictionary<string, string?>> GetDisplayNamesBatchAsync(
        IReadOnlyCollection<string> employeeRowIds,
        CancellationToken cancellationToken);
}
