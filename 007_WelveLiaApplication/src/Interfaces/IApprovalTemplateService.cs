using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

namespace WelveLia.Application.Interfaces;

/// <summary>
/// Contract for approval templates. Creating a template rejects stages that contain stages or
/// templates, and stages that are not approvals. Editing needs a non-null Id and refuses archived
/// templates. Deleting refuses archived templates and any template used by a map. Listing accepts
/// only creationDate, editionDate or name with asc or desc; any other value throws
/// ArgumentException. With the defaults, the most recently created template comes first.
/// </summary>
public interface IApprovalTemplateService
{
    /// <summary>
    /// Создаёт новый шаблон согласования для карт процессов.
    /// </summary>
    /// <param name="templateDto">DTO-объект нового шаблона согласования.</param>
    /// <param name="userId">Идентификатор пользователя, создающего шаблон.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Идентификатор созданного шаблона.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="templateDto"/> был равен <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">Этапы согласования не могут содержать других этапов согласования или шаблонов согласования.</exception>
    /// <exception cref="InvalidOperationException">Этапы согласования не могут не быть согласованием.</exception>
    /// <exception cref="InvalidOperationException">При нарушении целостности данных в базе данных.</exception>
    Task<Guid> CreateApprovalTemplateAsync(
        ApprovalTemplateDto templateDto,
        Guid userId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Редактирует существующий шаблон согласования для карт процессов.
    /// </summary>
    /// <param name="templateDto">DTO-объект нового шаблона согласования.</param>
    /// <param name="userId">Идентификатор пользователя, редактирующего шаблон.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <exception cref="ArgumentNullException">В случае если <paramref name="templateDto"/> был равен <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">В случае если <paramref name="templateDto.Id"/> был равен <see langword="null"/>.</exception>
    /// <exception cref="WelveLia.Application.Exceptions.NotFoundException">В случае если <paramref name="templateDto.Id"/> не найден.</exception>
    /// <exception cref="InvalidOperationException">В случае если шаблон согласования был в состоянии архива.</exception>
    Task EditApprovalTemplateAsync(
        ApprovalTemplateDto templateDto,
        Guid userId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает список моделей шаблонов согласования.
    /// </summary>
    /// <param name="search">Поисковая строка фильтрации.</param>
    /// <param name="sortField">Поле сортировки (<see langword="creationDate"/>, <see langword="editionDate"/>, <see langword="name"/>).</param>
    /// <param name="sortDirection">Направление сортировки (<see langword="asc"/>, <see langword="desc"/>).</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Список моделей шаблонов согласования.</returns>
    /// <exception cref="ArgumentException">Если был указан недопустимый метод сортировки или направление сортировки.</exception>
    Task<IEnumerable<ApprovalTemplateDto>> GetApprovalTemplatesAsync(
        string search = "",
        string sortField = "creationDate",
        string sortDirection = "desc",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Удаляет шаблон согласования для карт процессов по <paramref name="id"/>.
    /// </summary>
    /// <param name="id">Идентификатор удаляемого шаблона.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <exception cref="WelveLia.Application.Exceptions.NotFoundException">Если шаблон с указанным идентификатором не был найден.</exception>
    /// <exception cref="InvalidOperationException">Если шаблон был использован хотя бы для одной карты или имел состояние архива.</exception>
    Task DeleteApprovalTemplateAsync(
        Guid id,
        CancellationToken cancellationToken);
}
