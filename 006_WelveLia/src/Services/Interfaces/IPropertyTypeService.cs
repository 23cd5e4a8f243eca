/*
 * Declares one cancellable call that returns all property types as an array.
 */
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Interfaces;

public interface IPropertyTypeService : IScopedService
{
    Task<PropertyTypeDto[]> GetAll(CancellationToken cancellationToken);
}
