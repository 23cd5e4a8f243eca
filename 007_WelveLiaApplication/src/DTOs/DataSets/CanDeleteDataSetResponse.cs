namespace WelveLia.Application.DTOs.DataSets;

/// <summary>
/// Whether a data set can be deleted; if not, the data set and the property template that uses it.
/// </summary>
public sealed record CanDeleteDataSetResponse(string? DataSetName, string? PropertyTemplateName, bool CanDelete);
