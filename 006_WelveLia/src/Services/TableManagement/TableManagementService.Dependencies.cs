/*
 * Answers data questions about dataset-backed tables and process-map properties that point at
 * their rows. The table methods call SetSchemaName first, so the schema it sets is used by the
 * later table-name and TableExistsAsync calls. They then load metadata through _unitOfWork, build
 * PostgreSQL text with identifiers quoted by _dialect and values passed as Npgsql parameters, and
 * read one scalar through _sqlDatabaseService. The remaining methods scan the node properties
 * returned by LoadActiveNodePropertiesAsync for org-structure values that select a record, a
 * dataset or a business role.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ardalis.Specification;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Repositories.Specifications.DataSet;
using WelveLia.Infrastructure.Repositories.Specifications.DatasetRelationship;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Services.TableManagement;

public partial class TableManagementService : ITableManagementService
{
    /// <summary>
    /// Returns whether the table on the other side of the field's relationship has a row whose
    /// primary key equals value. It resolves the relationship, then the referenced dataset, then
    /// that dataset's primary-key column, and runs a single EXISTS query.
    /// </summary>
    public async Task<bool> CheckReferenceKeyExistDataSet(
		Guid fieldId,
		object? value,
		DataSetType dataSetType,
		CancellationToken cancellationToken)
    {
        // This must run before the table-name and existence calls below, because they read
        // _schemaName.
        SetSchemaName(dataSetType);
        ValidateFieldId(fieldId);

		#region Get relationship by fieldId.

		// NOTE: Запрос, как я понял, по любому из полей - родительскому или дочернему.
		// Но для наших нужд мы всегда смотрим, какую таблицу отдаем - родителя или дочернюю.
		// Для разветвленных таблиц - по запросу из клиентской части здесь мы смотрим
		// по куда-то выбранному дочернему полю и получаем сущность родительской таблицы.

		var field = await _unitOfWork.DataSetFields.GetByIdAsync(fieldId, cancellationToken);
		// The field itself is only checked for existence here, so an unknown id fails before any
		// relationship query runs.
		if (field is null)
		{
			throw new BusinessValidationException(_localizer["FieldNotFoundInDataset"]);
		}

		// Three lookups are tried in order. The field as the first child field leads to the parent
		// dataset. The first relation-dataset child field leads to the child dataset. The first
		// relation-dataset parent field leads to the parent dataset. Each spec compares only the
		// first element of its collection.
		var specFuncs = new List<(
			Func<Guid, DatasetRelationshipQuerySpec> Spec,
			Func<DataSetRelationship, Guid> ReferenceSelector)>
		{
			(
				Spec: id => new DatasetRelationshipQuerySpec()
					.WithWhere(x => x.ChildFields.First().Id == id),
				ReferenceSelector: r => r.ParentDataSetId
			),
			(
				Spec: id => new DatasetRelationshipQuerySpec()
					.WithWhere(x => x.RelationDatasetChildFields.First().Id == id),
				ReferenceSelector: r => r.ChildDataSetId
			),
			(
				Spec: id => new DatasetRelationshipQuerySpec()
					.WithWhere(x => x.RelationDatasetParentFields.First().Id == id),
				ReferenceSelector: r => r.ParentDataSetId
			)
		};

		DataSetRelationship? relationship = null;
		var referenceDatasetId = Guid.Empty;

		// Only the first spec that returns a relationship is used. A field matching several
		// patterns therefore resolves through the earliest entry in the list.
		foreach (var (spec, referenceSelector) in specFuncs)
		{
			var currentRelationship = await _unitOfWork
				.DataSetRelationships
				.GetBySpecAsync(spec(fieldId), cancellationToken);

			if (currentRelationship is null)
			{
				continue;
			}

			relationship = currentRelationship;
			referenceDatasetId = referenceSelector(currentRelationship);
			break;
		}

		// The Guid.Empty test also rejects a relationship that was found but whose selected
		// dataset id is empty.
		if (relationship is null || referenceDatasetId == Guid.Empty)
		{
			throw new BusinessValidationException(_localizer["RelationshipDoesNotExist"]);
		}

		#endregion

		// The schema-qualified name goes into the SQL and the error message, while the existence
		// check takes the schema and bare name separately.
		var tableName = GetTableNameWithSchema(referenceDatasetId);

		// NOTE: Все валидации примерно одинаковые, при этом боковые запросы не имеют
		// особо смысла. По этому, дальше мы используем уже требуемую сущность в полном виде.
		var tableExist = await TableExistsAsync(
			_schemaName,
			GetTableName(referenceDatasetId),
			cancellationToken);

        if (!tableExist)
        {
	        throw new NotFoundException(_localizer["TableNotFound", _schemaName, tableName]);
        }

        #region Get table field by reference dataset

        // The value is compared with the referenced dataset's primary-key column, not with the
        // field passed in, so that dataset is loaded together with its fields.
        var dataSetSpec = new DataSetQuerySpec()
	        .WithWhere(x => x.Id == referenceDatasetId)
	        .WithFields();

        var dataSet = await _unitOfWork.DataSets.GetBySpecAsync(dataSetSpec, cancellationToken);

        var dataSetField = dataSet
	        .Fields
	        .FirstOrDefault(x => x.IsPrimaryKey);

        if (dataSetField is null)
        {
	        throw new BusinessValidationException(_localizer["FieldNotFoundInDataset"]);
        }

        #endregion

        // Validation comes first, and then the value is converted to the key column's type so the
        // parameter compares correctly in the query.
        ValidateFieldValue(dataSetField, value);
        var convertedValue = ConvertValue(dataSetField, value);

        // EXISTS makes the query return one boolean row. LIMIT 1 stops the scan at the first
        // match.
        var query = $@"
            SELECT EXISTS (
                SELECT 1 
                FROM {tableName} 
                WHERE {_dialect.QuoteIdentifier(dataSetField.Name)} = @value
                LIMIT 1
            );";

		var parameters = new NpgsqlParameter[]
        {
	        new("@value", convertedValue)
        };

        var rowExist =
	        await _sqlDatabaseService.ExecuteScalarAsync(query, cancellationToken, parameters);

        return Convert.ToBoolean(rowExist);
    }

    /// <summary>
    /// Returns true when pointing the self-referencing field of row currentRowId at row value would
    /// close a loop. That happens when currentRowId is value itself or one of the rows reached by
    /// following the field upward from value.
    /// </summary>
    public async Task<bool> CheckCycleRelation(
	    Guid fieldId,
	    object? value,
	    object? currentRowId,
	    DataSetType dataSetType,
	    CancellationToken cancellationToken)
    {
		SetSchemaName(dataSetType);
        ValidateFieldId(fieldId);

        var field = await _unitOfWork.DataSetFields.GetByIdAsync(fieldId, cancellationToken);

        if (field is null)
        {
	        throw new BusinessValidationException(_localizer["FieldNotFoundInDataset"]);
        }

        var dataSetId = field.DataSetId;
        var tableName = GetTableNameWithSchema(dataSetId);

        var tableExist = await TableExistsAsync(
	        _schemaName,
	        GetTableName(dataSetId),
	        cancellationToken);

        if (!tableExist)
        {
	        throw new NotFoundException(_localizer["TableNotFound", _schemaName, tableName]);
        }

        var dataSetSpec = new DataSetQuerySpec()
	        .WithWhere(x => x.Id == dataSetId)
	        .WithFields();

        var dataSet = await _unitOfWork.DataSets.GetBySpecAsync(dataSetSpec, cancellationToken);
        var dataSetField = dataSet.Fields.FirstOrDefault(x => x.IsPrimaryKey);

        if (dataSetField is null)
        {
	        throw new BusinessValidationException(_localizer["FieldNotFoundInDataset"]);
        }

        // A null reference cannot form a cycle, so the method returns false. The field and table
        // checks above still run first and can throw even in this case.
        if (value is null)
        {
	        return false;
        }
        
        ValidateFieldValue(dataSetField, value);
        var convertedValue = ConvertValue(dataSetField, value);

        // The current row id is checked and converted against the same primary-key column as
        // value.
        ValidateFieldValue(dataSetField, currentRowId);
        var convertedRowId = ConvertValue(dataSetField, currentRowId);

        // The walk starts at the row whose key is value and follows the parent column upward. It
        // stops at a null parent or at depth 100. For example, take A.parent = B and B.parent =
        // null, and set B.parent = A. The walk visits A at depth 1, then B at depth 2, so
        // current_id B is found and the method returns true.
        var query = $@"
            WITH RECURSIVE cycle_check AS (
                -- Базовый случай: строка на которую мы хотим сослаться
                SELECT
                    {_dialect.QuoteIdentifier(dataSetField.Name)} as id,
                    {_dialect.QuoteIdentifier(field.Name)} as parent_id,
                    1 as depth
                FROM {tableName}
                WHERE {_dialect.QuoteIdentifier(dataSetField.Name)} = @ref_id

                UNION ALL

                -- Рекурсивный случай: идём по цепочке FK
                SELECT
                    t.{_dialect.QuoteIdentifier(dataSetField.Name)},
                    t.{_dialect.QuoteIdentifier(field.Name)},
                    c.depth + 1
                FROM {tableName} t
                INNER JOIN cycle_check c ON t.{_dialect.QuoteIdentifier(dataSetField.Name)} = c.parent_id
                WHERE c.depth < 100 AND c.parent_id IS NOT NULL
            )
            SELECT EXISTS (
                SELECT 1
                FROM cycle_check
                WHERE id = @current_id
            );";

        var parameters = new NpgsqlParameter[]
        {
	        new("@ref_id", convertedValue),
	        new("@current_id", convertedRowId)
        };

        // A null scalar is turned into false before the conversion.
        var resultExists = await _sqlDatabaseService.ExecuteScalarAsync(query, cancellationToken, parameters) ?? false;
        return Convert.ToBoolean(resultExists);
    }

	#region Base

	/// <summary>
	/// Counts the rows of the base table that pass the given filters, using a SELECT COUNT(*) built
	/// on one query context.
	/// </summary>
	public async Task<int> GetTotalRecordsAsync(
        Guid baseDataSetId,
        FilterSpecification[] filterSpecifications,
		DataSetType dataSetType,
        CancellationToken cancellationToken)
    {
        SetSchemaName(dataSetType);
        ValidateBaseDataSetId(baseDataSetId);

		// The base table's alias is registered in mainContext, and the same context is handed to
		// BuildWhereClauseAsync so the filters are built against it.
		var mainContext = new QueryContext(_dialect, null);
		var baseTableName = GetTableNameWithSchema(baseDataSetId);
		var baseTableAlias = mainContext.RegisterTableAlias(baseTableName, null);

		var tableExistence =
			await TableExistsAsync(_schemaName, GetTableName(baseDataSetId), cancellationToken);

		if (!tableExistence)
		{
			throw new NotFoundException(_localizer["TableNotFound", _schemaName, baseTableName]);
		}
		
		var selectQueryBuilder =
				new SelectQueryBuilder(_dialect, mainContext)
					.WithTableName(baseTableName, baseTableAlias)
					.Select("COUNT(*)")
			;

		// An empty filter array leaves the count without a WHERE clause.
		if (filterSpecifications.Length > 0)
		{
			var whereSource = await BuildWhereClauseAsync(filterSpecifications, mainContext, cancellationToken);

			foreach (var filter in whereSource)
			{
				// Each tuple holds the column, the operator and the values. In and NotIn bind all
				// values. Every other operator binds only the first value, and First throws if
				// that sequence is empty.
				if (filter.Item2 is FilterOperator.In or FilterOperator.NotIn)
				{
					selectQueryBuilder.WhereMultiplyValues(filter.Item1, filter.Item2,
						filter.Item3.ToArray());
				}
				else
				{
					selectQueryBuilder.Where(filter.Item1, filter.Item2, filter.Item3.First());
				}
			}
		}

		var builtQuery = selectQueryBuilder.Build();
		_logger.LogDebug("Constructed SQL Query for Count: {SqlQuery}", builtQuery);

		// The parameters are collected from the builder after Build. The scalar is then converted
		// with Convert.ToInt32, which throws OverflowException for counts above int.MaxValue.
		var rowCountResult = await _sqlDatabaseService.ExecuteScalarAsync(
            builtQuery,
            cancellationToken,
            selectQueryBuilder.GetParameters().ToArray());
        
        return Convert.ToInt32(rowCountResult);
    }

	#endregion

	#region MapElements (ветка WelveLia - OrgStructure)

	/// <summary>
	/// Lists every place in active process-map nodes where an org-structure value selects the
	/// record. It returns one entry per matching selection, enriched with space, process, node and
	/// property names.
	/// </summary>
	public async Task<DataSetRecordDependencyDto[]> GetRecordDependenciesAsync(
		Guid dataSetId,
		string recordId,
		DataSetType dataSetType,
		bool matchByBusinessRoleId,
		CancellationToken cancelToken)
	{
		#region Get properties and their owners.

		var activeNodeList = await LoadActiveNodePropertiesAsync(cancelToken);

		// In business-role mode dataSetId plays no part, and the role id must equal the record id.
		var matched = activeNodeList
			.Where(propertyValue =>
				propertyValue.Properties.OfType<NodePropertyState>().Any(nodeProp =>
				{
					var orgStructValues = nodeProp.OrgStructValues;
					if (orgStructValues == null)
						return false;

					if(matchByBusinessRoleId)
					{
						return orgStructValues.Any(orgStruct =>
							orgStruct.SelectedBusinessRoleId == recordId);
					}

					return orgStructValues.Any(orgStruct =>
						orgStruct.SelectedEntity.Any(selected => selected.Key == dataSetId && selected.Value == recordId));
				}))
			.ToList();

		// When nothing matches, the method returns early and skips loading the enrichment context.
		if (matched.Count == 0)
		{
			return [];
		}

		#endregion

		// The context is loaded once for all matched nodes. It supplies map info and the property
		// templates looked up below.
		var enrichmentContext = await LoadEnrichmentContextAsync(matched, cancelToken);

		var foundBusinessProcesses = new List<DataSetRecordDependencyDto>();

		foreach (var nodeProperty in matched)
		{
			// Nodes whose map info cannot be resolved are left out of the result without an error.
			if (!enrichmentContext.TryResolveMapInfo(nodeProperty, out var mapInfo))
			{
				continue;
			}

			// NOTE: Внутри идет цикл по значениям для выбранного свойства.
			var propertyValues = nodeProperty.Properties.OfType<NodePropertyState>().Where(nodeProp =>
			{
				return nodeProp.OrgStructValues?.Any(orgStruct =>
					{
						if(matchByBusinessRoleId)
						{
							return orgStruct.SelectedBusinessRoleId == recordId;
						}

						return orgStruct.SelectedEntity.Any(selected => selected.Key == dataSetId && selected.Value == recordId);
					}) ?? false;
			});

			foreach (var propertyValue in propertyValues)
			{
				// If the template is not found, MapElementPropName becomes an empty string.
				enrichmentContext.PropertyTemplatesById.TryGetValue(
					propertyValue.PropertyTemplateId,
					out var propertyTemplate);

				var orgStructItems = (propertyValue.OrgStructValues ?? [])
					.Where(orgStruct =>
						{
							if(matchByBusinessRoleId)
							{
								return orgStruct.SelectedBusinessRoleId == recordId;
							}

							return orgStruct.SelectedEntity.Any(selected => selected.Key == dataSetId && selected.Value == recordId);
						});

				// Each matching selection becomes its own DTO. A property with two org-structure
				// values that both select the record therefore adds two entries.
				foreach (var orgStruct in orgStructItems)
				{
					foundBusinessProcesses.Add(new DataSetRecordDependencyDto
					{
						SpaceId = mapInfo.SpaceId,
						ProcessId = nodeProperty.MapId,
						ProcessName = mapInfo.ProcessName,
						ProcessNumber = mapInfo.ProcessNumber,
						MapElementId = nodeProperty.ElementId,
						MapElementName = mapInfo.NodeName,
						MapElementPropId = propertyValue.PropertyTemplateId,
						MapElementPropName = propertyTemplate?.DisplayName ?? string.Empty,
						SelectedEntity = orgStruct.SelectedEntity
					});
				}
			}
		}

		return foundBusinessProcesses.ToArray();
	}

	/// <summary>
	/// Проверяет существование зависимостей в структуре организации.
	/// </summary>
	/// <param name="dataSetId">Идентификатор источника данных</param>
	/// <param name="dataSetType">Тип источника данных</param>
	/// <param name="cancelToken">Токен отмены</param>
	/// <returns>true - если есть хотя бы одна связь, иначе false</returns>
	public async Task<bool> HasAnyDependenciesInDataSetAsync(
		Guid dataSetId,
		DataSetType dataSetType,
		CancellationToken cancelToken)
	{
		// Returns true when at least one org-structure path includes an entry keyed by dataSetId.
		var paths = await GetOrgStructPathsReferencingDataSetAsync(dataSetId, dataSetType, cancelToken);
		return paths.Count > 0;
	}

	/// <summary>
	/// Returns true when any active node property has an org-structure value with a non-empty
	/// business role id.
	/// </summary>
	public async Task<bool> HasAnyBusinessRoleDependencyAsync(CancellationToken cancelToken)
	{
		var activeNodeList = await LoadActiveNodePropertiesAsync(cancelToken);

		// The comparison with == true turns a null OrgStructValues into false.
		return activeNodeList.Any(propertyValue =>
			propertyValue.Properties.OfType<NodePropertyState>().Any(nodeProp =>
				nodeProp.OrgStructValues?.Any(orgStruct =>
					!string.IsNullOrEmpty(orgStruct.SelectedBusinessRoleId)) == true));
	}

	/// <summary>
	/// Collects the SelectedEntity list of every org-structure value that has an entry keyed by
	/// dataSetId. The whole list is returned, including pairs for other datasets, and one list is
	/// added for each matching value.
	/// </summary>
	public async Task<List<List<KeyValuePair<Guid, string>>>> GetOrgStructPathsReferencingDataSetAsync(
		Guid dataSetId,
		DataSetType dataSetType,
		CancellationToken cancelToken)
	{
		var activeNodeList = await LoadActiveNodePropertiesAsync(cancelToken);

		var foundReferences = new List<List<KeyValuePair<Guid, string>>>();

		foreach (var propertyValue in activeNodeList)
		{
			var nodeProperties = propertyValue.Properties.OfType<NodePropertyState>();
			foreach (var nodeProp in nodeProperties)
			{
				if (nodeProp.OrgStructValues == null)
				{
					continue;
				}

				foreach (var orgStruct in nodeProp.OrgStructValues)
				{
					if (orgStruct.SelectedEntity.Any(selected => selected.Key == dataSetId))
					{
						foundReferences.Add(orgStruct.SelectedEntity);
					}
				}
			}
		}

		return foundReferences;
	}

	#endregion
}
