/*
 * Immutable record holding an employee's row id and display name, plus optional email, position
 * and department.
 */
namespace WelveLia.Application.Identity.Models;

public sealed record EmployeeSummary(
    string EmployeeRowId,
    string DisplayName,
    string? Email,
    string? Position,
    string? Department);
