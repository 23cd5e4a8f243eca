/*
 * Outcome of one import, keyed by its action id, with a success flag and any validation errors.
 */
using System;
using System.Collections.Generic;
using WelveLia.ViewModels.Map.Import;

namespace WelveLia.Services.ProcessModeling.Map.Import;

public record struct MapImportResult(
    Guid ActionId, bool IsSuccess, IEnumerable<MapValidationError> Errors);
