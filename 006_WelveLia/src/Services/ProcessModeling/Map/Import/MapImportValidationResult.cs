/*
 * Holds import validation errors; IsValid is true when none is critical, including when the list
 * is empty.
 */
using System.Collections.Generic;
using System.Linq;
using WelveLia.ViewModels.Map.Import;

namespace WelveLia.Services.ProcessModeling.Map.Import;

public record MapImportValidationResult(IEnumerable<MapValidationError> Errors)
{
    // Only truly critical errors block import.
    public bool IsValid => Errors.All(error => !error.IsCritical);
}
