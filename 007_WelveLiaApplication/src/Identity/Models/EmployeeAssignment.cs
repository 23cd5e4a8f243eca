/*
 * Immutable record pairing an employee's optional position with an optional department.
 */
namespace WelveLia.Application.Identity.Models;

public sealed record EmployeeAssignment(
    string? Position,
    string? Department);
