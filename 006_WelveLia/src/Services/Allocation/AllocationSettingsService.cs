using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Constants.BaseTypes;
using WelveLia.ViewModels.Allocation;

namespace WelveLia.Services.Allocation;

/// <summary>
/// Service for managing allocation settings.
/// </summary>
/// <param name="db">The database context.</param>
/// <param name="localizer">The localizer.</param>
/// <param name="validator">The validator.</param>
internal sealed class AllocationSettingsService(
    PSDatabaseContext db,
    IStringLocalizer<SharedResource> localizer,
    IValidator<AllocationSettingsDto> validator) : IAllocationSettingsService, IScopedService
{
    /// <summary>
    /// Retrieves the allocation settings or returns the default settings if none exist.
    /// </summary>
    /// <param name="cancellationToken">
    /// A token to monitor for cancellation requests.
    /// </param>
    public async Task<AllocationSettingsDto> GetSettingsOrDefault(CancellationToken cancellationToken = default)
    {
        // Only the first row is read, with no ordering, so the settings are treated as a single
        // row.
        var result = await db.AllocationSettings
            .Select(p => new AllocationSettingsDto(
                p.MinProcessLevelNumber,
                p.InputFormat,
                p.Coefficient,
                p.BaseFtePropertyFieldId))
            .FirstOrDefaultAsync(cancellationToken);

        return result ?? AllocationSettingsDto.Default;
    }


    /// <summary>
    /// Adds or updates the allocation settings.
    /// </summary>
    /// <param name="dto">The allocation settings DTO.</param>
    /// <param name="cancellationToken">
    /// A token to monitor for cancellation requests.
    /// </param>
    public async Task UpdateSettings(AllocationSettingsDto dto, CancellationToken cancellationToken = default)
    {
        // Validation runs before any database access, so an invalid DTO changes nothing.
        validator.ThrowIfInvalid(dto);

        // A null field id skips the check and clears the stored field on save.
        if (dto.BaseFtePropertyFieldId.HasValue)
        {
            await EnsureEmployeeFieldExists(dto.BaseFtePropertyFieldId.Value, cancellationToken);
        }

        // There is no catch. If commit is not reached, disposing the uncommitted transaction in
        // the finally block rolls it back.
        var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // This is an upsert on whichever settings row comes first. It is created when absent,
            // otherwise overwritten field by field.
            var dbObj = await db.AllocationSettings.FirstOrDefaultAsync(cancellationToken);
            if (dbObj is null)
            {
                dbObj = new()
                {
                    Coefficient = dto.Coefficient,
                    InputFormat = dto.InputFormat,
                    MinProcessLevelNumber = dto.MinProcessLevelNumber,
                    BaseFtePropertyFieldId = dto.BaseFtePropertyFieldId,
                };

                await db.AllocationSettings.AddAsync(dbObj, cancellationToken);
            }
            else
            {
                dbObj.MinProcessLevelNumber = dto.MinProcessLevelNumber;
                dbObj.InputFormat = dto.InputFormat;
                dbObj.Coefficient = dto.Coefficient;
                dbObj.BaseFtePropertyFieldId = dto.BaseFtePropertyFieldId;
            }

            // Raising the minimum deletes entries whose map level is below it. The delete runs
            // immediately but inside the transaction, so a failed save reverts it. Lowering the
            // minimum later does not bring them back.
            if (dto.MinProcessLevelNumber > 1)
            {
                await db.AllocationEntries.Where(p => p.Map.Level < dto.MinProcessLevelNumber)
                        .ExecuteDeleteAsync(cancellationToken);
            }

            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }


    /// <summary>
    /// Ensures that the specified field ID belongs to a valid numeric field in the employee dataset.
    /// </summary>
    /// <param name="fieldId">The unique identifier of the data set field to validate.</param>
    /// <param name="cancellationToken">
    /// A token to monitor for cancellation requests.
    /// </param>
    private async Task EnsureEmployeeFieldExists(Guid fieldId, CancellationToken cancellationToken)
    {
        // The id must be among the fields returned by GenerateFteFieldsQuery. Otherwise a
        // localized business validation error is thrown.
        var isValidField = await GenerateFteFieldsQuery().AnyAsync(p => p.Id == fieldId, cancellationToken);

        if (!isValidField)
        {
            throw new BusinessValidationException(localizer["AllocationSetting_InvalidBaseFtePropertyFieldId"]);
        }
    }


    /// <summary>
    /// Builds a queryable expression for retrieving employee data set fields that represent numeric or currency
    /// values.
    /// </summary>
    /// <remarks>The returned queryable can be further filtered or projected as needed. No data is retrieved
    /// until the query is executed, such as by enumeration or by calling a materialization method.</remarks>
    /// <returns>An IQueryable of DataSetField objects corresponding to employee fields with numeric or currency data types.
    /// The collection is empty if no matching fields are found.</returns>
    private IQueryable<DataSetField> GenerateFteFieldsQuery()
    {
        // Contains on this in-memory list is translated into the query filter, so only fields with
        // one of these data types match.
        var numericTypes = SimpleDataSetDataTypes.NumericTypes.AsEnumerable();

        var query = db.DataSetFields
            .Where(p => p.DataSet.DisplayOrder == 3
                && numericTypes.Contains(p.DataType));
        return query;
    }
}
