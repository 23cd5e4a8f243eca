/*
 * Answers org-structure lookups for batches of employee row ids by turning flat data-set results
 * into per-employee dictionaries. Assignments arrive from the query facade as (employeeId, unit,
 * position) tuples and are grouped by employee. Display names come from the property reader's
 * FullName values, with blank names dropped. In both methods an employee with nothing found is
 * absent from the returned dictionary.
 */
using WelveLia.Application.Identity;
using WelveLia.Application.Identity.Models;
using WelveLia.Application.Interfaces.DataSets;

namespace WelveLia.Services.Identity;

/// <summary>
/// OrgDirectory: реализует контракт <see cref="IOrgDirectory"/> поверх core DataSet.
/// Назначения сотрудников (подразделение и должность) читаются через
/// <see cref="IDataSetQueryFacade.GetEmployeeAssignmentsAsync"/>; один сотрудник может иметь
/// несколько назначений. ФИО читается через <see cref="IEmployeePropertyReader"/>.
/// </summary>
public sealed class OrgDirectory : IOrgDirectory
{
    private readonly IDataSetQueryFacade _dataSetQueryFacade;
    private readonly IEmployeePropertyReader _employeePropertyReader;

    public OrgDirectory(
        IDataSetQueryFacade dataSetQueryFacade,
        IEmployeePropertyReader employeePropertyReader)
    {
        _dataSetQueryFacade = dataSetQueryFacade;
        _employeePropertyReader = employeePropertyReader;
    }


    public async Task<IReadOnlyDictionary<string, IReadOnlyList<EmployeeAssignment>>> GetEmployeeAssignmentsBatchAsync(
        IReadOnlyCollection<string> employeeRowIds,
        CancellationToken cancellationToken)
    {
        // Blank ids are dropped and duplicates collapsed with the default string comparer, so
        // ["a", " ", "a"] queries only "a".
        var employeeIds = employeeRowIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct()
            .ToArray();

        // With nothing left to query, an empty dictionary is returned without calling the facade.
        if (employeeIds.Length == 0)
        {
            return new Dictionary<string, IReadOnlyList<EmployeeAssignment>>();
        }

        var rows = await _dataSetQueryFacade.GetEmployeeAssignmentsAsync(employeeIds, cancellationToken);

        // Facade вернул плоский список (employeeId, unit, position); разбиваем его
        // по сотруднику и складываем в List<EmployeeAssignment> в порядке появления строк.
        var grouped = new Dictionary<string, List<EmployeeAssignment>>();
        foreach (var (employeeId, unit, position) in rows)
        {
            if (!grouped.TryGetValue(employeeId, out var list))
            {
                list = new List<EmployeeAssignment>();
                grouped[employeeId] = list;
            }
            list.Add(new EmployeeAssignment(unit, position));
        }
        // An employee the facade returned no rows for gets no key, not an empty list.
        return grouped.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<EmployeeAssignment>)pair.Value);
    }

    /// <summary>
    /// Ids go to the reader as given, without the blank and duplicate filtering used for
    /// assignments.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetDisplayNamesBatchAsync(
        IReadOnlyCollection<string> employeeRowIds,
        CancellationToken cancellationToken)
    {
        // core-поле «FullName» сотрудника.
        var values = await _employeePropertyReader.GetPropertyValuesBatchAsync(
            employeeRowIds,
            "FullName",
            cancellationToken);

        var result = new Dictionary<string, string>();
        foreach (var (employeeId, fullName) in values)
        {
            // A blank name leaves the key missing rather than mapped to an empty string; a
            // repeated employeeId keeps its last non-blank value.
            if (!string.IsNullOrWhiteSpace(fullName))
            {
                result[employeeId] = fullName;
            }
        }

        return result;
    }
}
