/*
 * Immutable records that shape an export: a list of notations, each with a name, an active flag
 * and its elements.
 */
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.ProcessModeling
{
    public record WelveLiaExportDTO(IEnumerable<NotationExportDTO> notations);
    public record NotationExportDTO(string Name, bool IsActive, IEnumerable<NotationElementExportDTO> elements);
}
