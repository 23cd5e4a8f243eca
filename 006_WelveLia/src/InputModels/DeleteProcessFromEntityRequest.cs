/*
 * Carries a row id, a process id and an allocation id for one deletion.
 */
using System;

namespace WelveLia.InputModels;

public class DeleteProcessFromEntityRequest
{
    public string RowId { get; set; }
    public int ProcessId { get; set; }
    public Guid AllocationId { get; set; }
}
