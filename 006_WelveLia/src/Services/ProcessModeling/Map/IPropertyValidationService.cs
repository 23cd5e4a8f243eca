/*
 * Validates a batch of properties, each with its node context, and returns one result DTO for the
 * whole batch.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.ProcessModeling.Validation;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Service for validating figure properties
/// </summary>
public interface IPropertyValidationService
{
    /// <summary>
    /// templates defaults to null, so a caller can validate without passing template definitions.
    /// </summary>
    Task<PropertyValidationResultDto> ValidatePropertiesAsync(
        IReadOnlyList<PropertyWithNodeContext> properties,
        IReadOnlyList<PropTemplateValidationDto> templates = null,
        CancellationToken cancellationToken = default);
}
