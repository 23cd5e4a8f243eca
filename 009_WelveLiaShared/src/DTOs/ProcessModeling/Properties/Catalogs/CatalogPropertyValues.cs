/*
 * Keeps only complete catalog values, meaning non-null ones with both RowId and MainFieldValue
 * set. DiscardIncomplete keeps a null list as null, while Complete turns a null sequence into an
 * empty list.
 */
using System.Diagnostics.CodeAnalysis;

namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;

public static class CatalogPropertyValues
{
    public static bool IsComplete([NotNullWhen(true)] CatalogPropertyDto? value)
    {
        return value is not null && value.RowId is not null && value.MainFieldValue is not null;
    }

    public static List<CatalogPropertyDto>? DiscardIncomplete(List<CatalogPropertyDto>? values)
    {
        return values?
            .Where(IsComplete)
            .ToList();
    }

    public static List<CatalogPropertyDto> Complete(IEnumerable<CatalogPropertyDto>? values)
    {
        return values?
            .Where(IsComplete)
            .ToList() ?? [];
    }
}
