/*
 * Immutable records describing a demo dataset: an org structure whose assignments link units,
 * positions and employees by string ids, an intent map pairing a title with a BpmnGraph, and a
 * scenario journal entry with an event count.
 */
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Ingestion;

public sealed record DemoOrgStructure(
    IReadOnlyList<DemoOrgUnit> OrgUnits,
    IReadOnlyList<DemoPosition> Positions,
    IReadOnlyList<DemoEmployee> Employees,
    IReadOnlyList<DemoAssignment> Assignments);

public sealed record DemoOrgUnit(string Id, string Name, string ParentId);

public sealed record DemoPosition(string Id, string Name);

public sealed record DemoEmployee(string Id, string FullName);

public sealed record DemoAssignment(
    string OrgUnitId,
    string PositionId,
    string EmployeeId);

public sealed record DemoIntentMap(string Title, BpmnGraph Graph);

public sealed record DemoScenarioJournal(string SourceSystemTag, string FileName, string ResourceName, int Events);
