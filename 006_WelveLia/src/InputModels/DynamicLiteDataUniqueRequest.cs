/*
 * Carries a field id, an original cell id and a string value to check.
 */
using System;

namespace WelveLia.InputModels;

public class DynamicLiteDataUniqueRequest
{
    public Guid FieldId { get; set; }
    public Guid OriginalCellId { get; set; }
    public string Value { get; set; }
}
