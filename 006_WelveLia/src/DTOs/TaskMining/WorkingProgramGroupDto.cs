/*
 * Identifies a working program group by Guid and name, both flagged Required.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.DTOs.TaskMining;

public record WorkingProgramGroupDto([property: Required] Guid Id, [property: Required] string Name);
