/*
 * Carries a name and a dynamic table id; Id is nullable, so it may be absent.
 */
using System;

namespace WelveLia.InputModels;

public class EditAllocationTypeRequest
{
    public Guid? Id { get; set; }
    public string Name { get; set; }
    public Guid DynamicTableId { get; set; }
}
