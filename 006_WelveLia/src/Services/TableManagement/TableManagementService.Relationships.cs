/*
 * Manages links between data sets and deletes rows by composite key. Adding a link checks the
 * request in a fixed order: both data sets exist, the named fields exist, paired field types
 * match, parent fields are unique or keys, no identical link exists, and no cycle forms. It then
 * registers the link with the unit of work and creates the database objects for its type. A
 * many-to-many link also registers two one-to-many links into the relation data set. Every public
 * method calls SetSchemaName before any other work.
 */
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Domain.Common;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Repositories.Specifications.DatasetRelationship;
using Microsoft.EntityFrameworkCore.Storage;
using DataSetField = WelveLia.Domain.ProcessModeling.Entities.DataSets.DataSetField;

namespace WelveLia.Services.TableManagement;

/// <summary>
/// Представляет сервис для управления таблицами.
/// </summary>
public partial class TableManagementService : ITableManagementService
{
    /// <summary>
    /// Удаляет строки из указанного набора данных на основе составного первичного ключа.
    /// </summary>
    /// <param name="dataSetId">Идентификатор набора данных.</param>
    /// <param name="keysToDelete">Список ключей (словарей имен полей и их значений) для удаления.</param>
    /// <param name="cToken">Токен отмены асинхронной операции.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    public async Task DeleteCompositePkRowsAsync(Guid dataSetId, List<Dictionary<string, string>> keysToDelete, CancellationToken cToken)
    {
        // The schema is always set for the catalog type here, whatever data set is targeted.
        SetSchemaName(DataSetType.Catalog);
        _logger.LogInformation("Удаление {RowCount} строк из DataSet с ID: {DataSetId}", keysToDelete.Count, dataSetId);

        try
        {
            // All keys go into one statement with its parameter list, so the rows are deleted in a
            // single call rather than one call per key.
            var (sql, parameters) = await BuildBulkDeleteSqlAsync(dataSetId, keysToDelete, cToken);

            await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken, parameters.ToArray());

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении строк из DataSet с ID: {DataSetId}", dataSetId);
            // A bare throw rethrows the same exception with its stack after logging, so callers
            // still see the failure.
            throw;
        }

        // Reached only when building and running the statement did not throw.
        _logger.LogInformation("Удаление строк из DataSet с ID: {DataSetId} завершено успешно", dataSetId);
    }

    /// <summary>
    /// Удаляет связь между двумя наборами данных.
    /// </summary>
    /// <param name="relationship">Связь, которую нужно удалить.</param>
    /// <param name="dataSetType">Тип набора данных.</param>
    /// <param name="cToken">Токен отмены асинхронной операции.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    public async Task RemoveRelationshipAsync(DataSetRelationship relationship, DataSetType dataSetType, CancellationToken cToken)
    {
        SetSchemaName(dataSetType);
        if (relationship == null)
        {
            throw new ArgumentNullException(nameof(relationship));
        }

        // Both lookups only confirm that the data sets exist, so a missing one throws
        // NotFoundException before anything is removed.
        var parentDataSet = await _unitOfWork.DataSets.GetByIdAsync(relationship.ParentDataSetId, cToken)
                            ?? throw new NotFoundException(_localizer["ParentDatasetNotFound", relationship.ParentDataSetId]);

        var childDataSet = await _unitOfWork.DataSets.GetByIdAsync(relationship.ChildDataSetId, cToken)
                           ?? throw new NotFoundException(_localizer["ChildDatasetNotFound", relationship.ChildDataSetId]);

        // The stored link is found by its parent and child pair alone, ignoring type and fields.
        var spec = new DatasetRelationshipQuerySpec()
            .WithWhere(x => x.ChildDataSetId == relationship.ChildDataSetId && x.ParentDataSetId == relationship.ParentDataSetId);

        var relationshipEntity = await _unitOfWork.DataSetRelationships.GetBySpecAsync(spec, cToken);

        // When no stored link matches, the method returns without error and nothing is removed.
        if (relationshipEntity != null)
        {
            // The entity is marked for removal in the unit of work before its foreign key is
            // dropped.
            _unitOfWork.DataSetRelationships.Remove(relationshipEntity);
            await RemoveForeignKeyAsync(relationshipEntity, cToken);
        }
    }

    /// <summary>
    /// Добавляет новую связь между двумя наборами данных.
    /// </summary>
    /// <param name="relationship">Информация о создаваемой связи.</param>
    /// <param name="dataSetType">Тип набора данных.</param>
    /// <param name="cToken">Токен отмены асинхронной операции.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    /// <exception cref="ArgumentNullException">Если relationship равен null.</exception>
    /// <exception cref="NotFoundException">Если родительский или дочерний набор данных не найден.</exception>
    public async Task AddRelationshipAsync(DataSetRelationship relationship, DataSetType dataSetType, CancellationToken cToken)
    {
        SetSchemaName(dataSetType);
        if (relationship == null)
        {
            throw new ArgumentNullException(nameof(relationship));
        }

        var parentDataSet = await _unitOfWork.DataSets.GetByIdAsync(relationship.ParentDataSetId, cToken)
                            ?? throw new NotFoundException(_localizer["ParentDatasetNotFound", relationship.ParentDataSetId]);
        var childDataSet = await _unitOfWork.DataSets.GetByIdAsync(relationship.ChildDataSetId, cToken)
                           ?? throw new NotFoundException(_localizer["ChildDatasetNotFound", relationship.ChildDataSetId]);

        // The requested order of field ids is kept, so parent and child fields can be paired by
        // position below.
        var parentFieldIds = relationship.ParentFields.Select(x => x.Id).ToList();
        var childFieldIds = relationship.ChildFields.Select(x => x.Id).ToList();

        // Sorting by the position in the requested list restores that order, because Where returns
        // fields in the data set's own order.
        var parentFields = parentDataSet.Fields
            .Where(f => parentFieldIds.Contains(f.Id))
            .OrderBy(f => parentFieldIds.IndexOf(f.Id))
            .ToList();

        // Where yields each stored field once, so duplicate ids also fail this check: requesting
        // [A, A] gives one field against a count of two.
        if (parentFields.Count != parentFieldIds.Count)
        {
            throw new NotFoundException(_localizer["SomeParentFieldsNotFound", parentDataSet.Name]);
        }

        var childFields = childDataSet.Fields
            .Where(f => childFieldIds.Contains(f.Id))
            .OrderBy(f => childFieldIds.IndexOf(f.Id))
            .ToList();

        if (childFields.Count != childFieldIds.Count)
        {
            throw new NotFoundException(_localizer["SomeChildFieldsNotFound", childDataSet.Name]);
        }

        // Many-to-many sides are not compared directly, since they connect through a relation data
        // set.
        if (relationship.RelationshipType != ModelRelationshipType.ManyToMany)
        {
            // Fields are paired by the order given in the link. Zip stops at the shorter list, and
            // the type names are compared without regard to case.
            var dataTypeMismatch = parentFields.Zip(childFields, (parent, child) => new { Parent = parent, Child = child })
                .Where(pair => pair.Parent.DataType.ToUpper() != pair.Child.DataType.ToUpper())
                .ToList();

            if (dataTypeMismatch.Any())
            {
                throw new ValidationException(_localizer["SomeFieldDataTypesMismatch"]);
            }
        }

        // Every parent field must be unique or a primary key, so each child value refers to at
        // most one parent row.
        if (parentFields.Any(f => !f.IsUnique && !f.IsPrimaryKey))
        {
            throw new InvalidOperationException(_localizer["ParentFieldsMustBeUniqueOrPrimaryKey"]);
        }

        var existingRelationships = await _unitOfWork.DataSetRelationships.FindAsync(
            r => r.ParentDataSetId == relationship.ParentDataSetId &&
                       r.ChildDataSetId == relationship.ChildDataSetId &&
                       r.RelationshipType == relationship.RelationshipType, cToken);

        // Field ids are sorted before comparison, so a stored link on [B, A] matches a request for
        // [A, B] with the same data sets and type.
        if (existingRelationships.Any(r =>
                r.ParentFields.Select(x => x.Id).OrderBy(id => id).SequenceEqual(relationship.ParentFields.Select(x => x.Id).OrderBy(id => id)) &&
                r.ChildFields.Select(x => x.Id).OrderBy(id => id).SequenceEqual(relationship.ChildFields.Select(x => x.Id).OrderBy(id => id))))
        {
            throw new BusinessValidationException(_localizer["RelationshipAlreadyExists", parentDataSet.Name, childDataSet.Name]);
        }

        // Builds a parent-to-children adjacency map from every stored link, then adds the new
        // edge. With a stored X→Y and a new Y→X, the map becomes {X: [Y], Y: [X]}.
        var relationships = await _unitOfWork.DataSetRelationships.GetAllAsync(cToken);
        var relationshipGraph = relationships
            .GroupBy(r => r.ParentDataSetId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(r => r.ChildDataSetId).ToList());

        // The parent may have no stored children yet, so an empty list is created before the edge
        // is appended.
        if (!relationshipGraph.ContainsKey(relationship.ParentDataSetId))
        {
            relationshipGraph[relationship.ParentDataSetId] = new List<Guid>();
        }

        relationshipGraph[relationship.ParentDataSetId].Add(relationship.ChildDataSetId);

        // A true result rejects the link before anything is registered with the unit of work.
        bool hasCycle = SqlBuilderHelper.HasCycle(relationshipGraph);

        if (hasCycle)
        {
            throw new InvalidOperationException(_localizer["CyclicRelationshipDetected"]);
        }

        // RelationDatasetId must have a value here; Value on an empty Nullable throws
        // InvalidOperationException.
        if (relationship.RelationshipType == ModelRelationshipType.ManyToMany)
        {
            // The parent side links one-to-many into the relation data set through
            // RelationDatasetParentFields.
            var parentRelationship = new DataSetRelationship
            {
                ParentDataSetId = relationship.ParentDataSetId,
                ParentFields = relationship.ParentFields,
                ChildDataSetId = relationship.RelationDatasetId!.Value,
                ChildFields = relationship.RelationDatasetParentFields,
                RelationshipType = ModelRelationshipType.OneToMany,
            };

            // The child side links one-to-many into the same relation data set through
            // RelationDatasetChildFields.
            var childRelation = new DataSetRelationship
            {
                ParentDataSetId = relationship.ChildDataSetId,
                ParentFields = relationship.ChildFields,
                ChildDataSetId = relationship.RelationDatasetId!.Value,
                ChildFields = relationship.RelationDatasetChildFields,
                RelationshipType = ModelRelationshipType.OneToMany
            };

            await _unitOfWork.DataSetRelationships.AddAsync(parentRelationship, cToken);
            await _unitOfWork.DataSetRelationships.AddAsync(childRelation, cToken);

        }

        // The requested link is registered for every type, so a many-to-many request produces
        // three records.
        await _unitOfWork.DataSetRelationships.AddAsync(relationship, cToken);

        // The database work depends on the type. One-to-one and one-to-many get a foreign key, and
        // many-to-many goes to its own builder.
        switch (relationship.RelationshipType)
        {
            case ModelRelationshipType.OneToOne:
            case ModelRelationshipType.OneToMany:
                await CreateForeignKeyAsync(relationship, cToken);
                break;
            case ModelRelationshipType.ManyToMany:
                await CreateManyToManyRelationshipAsync(relationship, cToken);
                break;
            // Any other type throws here, after the link has already been passed to AddAsync.
            default:
                throw new BusinessValidationException(_localizer["UnsupportedRelationshipType", relationship.RelationshipType]);
        }
    }
}
