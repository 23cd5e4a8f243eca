/*
 * Pairs a data set with its rows, each a string-keyed dictionary of nullable values.
 */
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Application.DTOs.DataSets;

public record ExpandTreeToDepthDto(DataSet DataSet, IEnumerable<Dictionary<string, object?>> Data);
