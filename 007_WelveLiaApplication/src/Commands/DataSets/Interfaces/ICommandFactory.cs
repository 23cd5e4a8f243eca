using WelveLia.Application.DTOs.DataSets;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.Commands.DataSets.Interfaces;

/// <summary>
/// Фабрика для управления командами.
/// </summary>
public interface ICommandFactory
{
    /// <summary>
    /// Создает команду на создание таблицы данных.
    /// </summary>
    /// <param name="dataSetDto">DTO создаваемого набора данных.</param>
    /// <returns>Команда на создание таблицы данных.</returns>
    /// <exception cref="ArgumentNullException">Выбрасывается, если <paramref name="dataSetDto"/> равен <see langword="null"/>.</exception>
    ICommand CreateCreateTableCommand(
        DataSetCreateModelDto dataSetDto,
        DataSetType dataSetType,
        Guid creatorId,
        Guid? orgStructId = null);

    /// <summary>
    /// Создает команду на удаление таблицы данных.
    /// </summary>
    /// <param name="dataSetId">Идентификатор удаляемого набора данных.</param>
    /// <returns>Команда на удаление таблицы данных.</returns>
    ICommand CreateDeleteTableCommand(Guid dataSetId, DataSetType dataSetType);

    /// <summary>
    /// Создаёт команду на обновление таблицы данных.
    /// </summary>
    /// <param name="updatedDataSet">Обновляемый набор данных.</param>
    /// <returns>Команда на обновление таблицы данных.</returns>
    ICommand CreateUpdateTableCommand(DataSetUpdateModelDto updatedDataSet, DataSetType dataSetType);

    /// <summary>
    /// Создаёт команду на добавление новых строк в набор данных.
    /// </summary>
    /// <param name="dataSetId">Идентификатор набора данных.</param>
    /// <param name="rowsData">Список данных для добавления.</param>
    /// <returns>Команда на добавление новых строк.</returns>
    ICommand CreateAddRowsCommand(Guid dataSetId, List<Dictionary<string, object>> rowsData, DataSetType dataSetType);

    /// <summary>
    /// Создаёт команду на обновление строк в наборе данных.
    /// </summary>
    /// <param name="dataSetId">Идентификатор набора данных.</param>
    /// <param name="rowsData">Список данных для обновления.</param>
    /// <returns>Команда на обновление строк.</returns>
    ICommand CreateUpdateRowsCommand(Guid dataSetId, List<Dictionary<string, object>> rowsData, DataSetType dataSetType, List<Dictionary<string, string>>? oldPrimaryKeys);

    /// <summary>
    /// Создаёт команду на удаление строк из набора данных.
    /// </summary>
    /// <param name="dataSetId">Идентификатор набора данных.</param>
    /// <param name="recordIds">Список ID записей для удаления.</param>
    /// <returns>Команда на удаление строк.</returns>
    ICommand CreateDeleteRowsCommand(Guid dataSetId, List<string> recordIds, DataSetType dataSetType);

    /// <summary>
    /// Создаёт команду на полную очистку набора данных.
    /// </summary>
    /// <param name="dataSetId">Идентификатор очищаемого набора данных.</param>
    /// <returns>Команда на полную очистку набора данных.</returns>
    ICommand CreateDeleteAllRowsCommand(Guid dataSetId, DataSetType dataSetType);

    /// <summary>
    /// Создаёт команду на удаление строк из набора данных по составному ключу.
    /// </summary>
    /// <param name="dataSetId">Идентификатор набора данных.</param>
    /// <param name="keysToDelete">Список составных ключей для удаления.</param>
    /// <returns>Команда на удаление строк.</returns>
    ICommand CreateDeleteCompositePkRowsCommand(Guid dataSetId, List<Dictionary<string, string>> keysToDelete);

    /// <summary>
    /// Создаёт команду на добавление связи между таблицами данных.
    /// </summary>
    /// <param name="request">Запрос на добавление связи.</param>
    /// <param name="dependencies">Зависимости операций до создания связи.</param>
    /// <returns>Команда на добавление связи между таблицами данных.</returns>
    ICommand CreateCreateRelationshipCommand(RelationshipStructureDto request, IEnumerable<Guid>? dependencies = null);

    /// <summary>
    /// Создаёт команду на удаление связи между таблицами данных.
    /// </summary>
    /// <param name="request">Запрос на удаление связи.</param>
    /// <param name="dependencies">Зависимости операций до удаления связи.</param>
    /// <returns>Команда на удаление связи между таблицами данных.</returns>
    ICommand CreateRemoveRelationshipCommand(RelationshipStructureDto request, IEnumerable<Guid>? dependencies = null);

    /// <summary>
    /// Создаёт команду на создание составного внешнего ключа.
    /// </summary>
    /// <param name="relation">Связь, для которой создаётся составной внешний ключ.</param>
    /// <param name="fields">Перечень колонок в родительском/дочернем наборе данных, используемых для создания составного внешнего ключа.</param>
    /// <param name="dependencies">Зависимости операций до создания составного внешнего ключа.</param>
    /// <returns>Команда на создание составного внешнего ключа.</returns>
    ICommand CreateCreateCompositeForeignKeyCommand(RelationshipStructureDto relation, List<DataSetFieldDto> fields, IEnumerable<Guid>? dependencies = null);

    /// <summary>
    /// Создаёт команду на создание организационной структуры.
    /// </summary>
    /// <param name="orgStructureId">Идентификатор организационной структуры.</param>
    /// <param name="template">Шаблонный вариант создаваемой организационной структуры.</param>
    /// <returns>Команда на создание организационной структуры.</returns>
    ICommand CreateCreateOrgStructureCommand(Guid orgStructureId, OrgStructureTemplate template, bool isBusinessRolesEnabled = false);

    /// <summary>
    /// Создаёт команду на удаление организационной структуры.
    /// </summary>
    /// <returns>Команда на удаление организационной структуры.</returns>
    ICommand CreateDeleteOrgStructureCommand();
}
