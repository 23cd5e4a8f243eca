using Microsoft.EntityFrameworkCore;

namespace WelveLia.Domain.TaskRecorder.Entities;

/// <summary>
/// Name constraint a project is saved with; stored in the project's own row.
/// </summary>
[Owned]
public class PaginationConstraint
{
    public string? Name { get; set; }

    /// <summary>
    /// A fresh constraint copied from the request's one (empty when none was sent).
    /// </summary>
    public static PaginationConstraint BaseConstraint(PaginationConstraint? request) => new() { Name = request?.Name };
}
