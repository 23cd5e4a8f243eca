/*
 * Holds a search result as column names plus rows of map and org-unit pairs.
 */
using System.Collections.Generic;

namespace WelveLia.ViewModels.Allocation;

public record AllocationSearchResultDto(
    IReadOnlyCollection<string> Columns,
    IReadOnlyCollection<AllocationSearchRowDto> Rows);
