/*
 * Immutable tag record holding an id, a name, a required flag and related data-set ids as strings.
 */
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.DataSets;

public record DataSetTagDto(
    int Id,
    string Name,
    bool IsRequired,
    IEnumerable<string> DataSetIds);
