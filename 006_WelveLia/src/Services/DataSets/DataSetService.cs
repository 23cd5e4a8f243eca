using MapsterMapper;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Services.DataSets;

/// <summary>
/// Keeps a data set's description (repositories) and its physical table (ITableManagementService) in step.
/// </summary>
public class DataSetService(IUnitOfWork unitOfWork, ITableManagementService tableManagementService, IMapper mapper) : IDataSetService
{
    public async Task CreateDataSetAsync(DataSet dataSet, DataSetType dataSetType, CancellationToken token)
    {
        // Tags arrive as ids only: the stored tags are attached instead.
        var tagIds = dataSet.Tags.Select(t => t.Id).ToHashSet();
        dataSet.Tags = tagIds.Count == 0 ? [] : [.. await unitOfWork.DataSetTags.FindAsync(t => tagIds.Contains(t.Id), token)];
        foreach (var field in dataSet.Fields) field.DataSetId = dataSet.Id;
        // A property template takes its type from the data set (as the seeded tables have theirs).
        dataSet.PropertyType ??= new PropertyType();
        await unitOfWork.DataSets.AddAsync(dataSet, token);
        await unitOfWork.CommitAsync(token);
        await tableManagementService.CreateTableAsync(dataSet, dataSetType, token);
    }

    public async Task UpdateDataSetAsync(DataSetUpdateModelDto updateRequest, DataSetType dataSetType, CancellationToken token)
    {
        var dataSet = await GetRequiredAsync(updateRequest.DataSetId, token);
        var removed = dataSet.Fields.Where(f => updateRequest.FieldsToRemove.Contains(f.Id)).ToList();
        // The table is changed first: column renames read the stored (old) field names.
        await tableManagementService.UpdateTableAsync(new TableChangesDto
        {
            FieldsToAdd = updateRequest.FieldsToAdd,
            FieldsToUpdate = mapper.Map<List<DataSetFieldDto>>(updateRequest.FieldsToUpdate),
            FieldsToRemove = mapper.Map<List<DataSetFieldDto>>(removed)
        }, dataSet.Id, dataSetType, token);

        dataSet.Name = updateRequest.Name ?? dataSet.Name;
        dataSet.Description = updateRequest.Description ?? dataSet.Description;
        foreach (var field in removed) dataSet.Fields.Remove(field);
        foreach (var change in updateRequest.FieldsToUpdate)
        {
            var field = dataSet.Fields.FirstOrDefault(f => f.Id == change.FieldId);
            if (field is null) continue;
            field.Name = change.Name ?? field.Name;
            field.DataType = change.DataType ?? field.DataType;
            field.IsRequired = change.IsRequired ?? field.IsRequired;
            field.IsUnique = change.IsUnique ?? field.IsUnique;
            field.DefaultValue = change.DefaultValue;
            field.Alias = change.Alias ?? field.Alias;
            field.DisplayOrder = change.DisplayOrder;
            field.IsMain = change.IsMain;
            field.IsForeignKey = change.IsForeignKey;
            field.AllowedValues = change.AllowedValues?.ToList();
        }
        foreach (var added in mapper.Map<List<DataSetField>>(updateRequest.FieldsToAdd))
        {
            added.DataSetId = dataSet.Id;
            await unitOfWork.DataSetFields.AddAsync(added, token);
        }
        var tagIds = updateRequest.TagIds.ToHashSet();
        dataSet.Tags = [.. await unitOfWork.DataSetTags.FindAsync(t => tagIds.Contains(t.Id), token)];
        await unitOfWork.CommitAsync(token);
    }

    public async Task DeleteDataSetAsync(Guid dataSetId, DataSetType dataSetType, CancellationToken token)
    {
        var dataSet = await GetRequiredAsync(dataSetId, token);
        await tableManagementService.DeleteTableAsync(dataSetId, dataSetType, token);
        unitOfWork.DataSets.Remove(dataSet);
        await unitOfWork.CommitAsync(token);
    }

    public Task<DataSet?> GetDataSetByIdAsync(Guid dataSetId, CancellationToken token) => unitOfWork.DataSets.GetByIdAsync(dataSetId, token);

    public Task<DataSet?> GetDataSetByIdWithParentAndChildAndFieldsAsyncAsync(Guid dataSetId, CancellationToken token) => unitOfWork.DataSets.GetByIdAsync(dataSetId, token);

    public async Task<IEnumerable<DataSet>> GetAllDataSetsAsync(DataSetType dataSetType, CancellationToken token) => dataSetType == DataSetType.OrgStructure
        ? await unitOfWork.DataSets.GetOrgStructureCatalogsAsync(token)
        : await unitOfWork.DataSets.GetCatalogsAsync(token);

    public Task<DataSet?> GetDataSetWithFieldsAsync(Guid dataSetId, CancellationToken token) => unitOfWork.DataSets.GetByIdAsync(dataSetId, token);

    public Task<bool> CheckIsUniqueValue(Guid dataSetId, Guid fieldId, object value, DataSetType dataSetType, CancellationToken cancellationToken)
        => tableManagementService.CheckDataSetIsUniqueValueAsync(dataSetId, fieldId, value, dataSetType, cancellationToken);

    public Task<bool> CheckIsUniqueCompositePrimaryKeyValue(Dictionary<string, object> compositeKey, CancellationToken cancellationToken)
        => tableManagementService.CheckIsUniqueCompositePrimaryKeyValue(compositeKey, cancellationToken);

    public Task<bool> CheckReferenceCompositeForeignKeyValueExist(Dictionary<string, object> compositeKey, CancellationToken cancellationToken)
        => tableManagementService.CheckReferenceCompositeForeignKeyValueExist(compositeKey, cancellationToken);

    public Task<bool> CheckReferenceKeyExist(Guid fieldId, object value, DataSetType dataSetType, CancellationToken cancellationToken)
        => tableManagementService.CheckReferenceKeyExistDataSet(fieldId, value, dataSetType, cancellationToken);

    public Task<bool> CheckCycleRelation(Guid fieldId, object value, object currentRowId, DataSetType dataSetType, CancellationToken cancellationToken)
        => tableManagementService.CheckCycleRelation(fieldId, value, currentRowId, dataSetType, cancellationToken);

    public Task AddRowsAsync(Guid dataSetId, List<Dictionary<string, object>> rowsData, DataSetType dataSetType, CancellationToken token)
        => tableManagementService.InsertRowsAsync(dataSetId, rowsData, dataSetType, token);

    public Task UpdateRowsAsync(Guid dataSetId, List<Dictionary<string, object>> rowsData, DataSetType dataSetType, List<Dictionary<string, string>> oldPrimaryKeys, CancellationToken token)
        => tableManagementService.UpdateRowsAsync(dataSetId, rowsData, dataSetType, oldPrimaryKeys, token);

    public Task DeleteRowsAsync(Guid dataSetId, List<string> recordIds, DataSetType dataSetType, CancellationToken token)
        => tableManagementService.DeleteRowsAsync(dataSetId, recordIds, dataSetType, token);

    public Task DeleteAllRowsAsync(Guid dataSetId, DataSetType dataSetType, CancellationToken token)
        => tableManagementService.DeleteAllRowsAsync(dataSetId, dataSetType, token);

    public Task DeleteCompositePkRowsAsync(Guid dataSetId, List<Dictionary<string, string>> keysToDelete, CancellationToken token)
        => tableManagementService.DeleteCompositePkRowsAsync(dataSetId, keysToDelete, token);

    public Task<List<DataSetTag>> GetTagsAsync(CancellationToken cToken) => unitOfWork.DataSetTags.GetTagsAsync(cToken);

    public async Task CreateOrUpdateTagsAsync(List<int> removeTagIds, List<string> tagNamesForAdd, List<TagDto> tagsForUpdate, CancellationToken cToken)
    {
        var removed = await unitOfWork.DataSetTags.FindAsync(t => removeTagIds.Contains(t.Id), cToken);
        await unitOfWork.DataSetTags.RemoveRangeAsync(removed, cToken);
        await unitOfWork.DataSetTags.AddRangeAsync(tagNamesForAdd.Select(name => new DataSetTag { Name = name }), cToken);
        foreach (var dto in tagsForUpdate)
        {
            if (await unitOfWork.DataSetTags.FirstOrDefaultAsync(t => t.Id == dto.Id, cToken) is { } tag)
                tag.Name = dto.Name;
        }
        await unitOfWork.CommitAsync(cToken);
    }

    private async Task<DataSet> GetRequiredAsync(Guid dataSetId, CancellationToken token)
        => await unitOfWork.DataSets.GetByIdAsync(dataSetId, token) ?? throw new NotFoundException($"Data set {dataSetId} not found");
}
