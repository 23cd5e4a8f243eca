/*
 * Asks for named fields of one table under a property template, narrowed by a single Filter that
 * pairs one field name with a list of values.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.InputModels;

public class IDynamicDataRequest
{
    public string PropertyTemplateName { get; set; }
    public Guid TableId { get; set; }
    public string[] FieldNames { get; set; }
    public Filter Filter { get; set; }
}

public class Filter
{
    public string FieldName { get; set; }
    public List<string> Values { get; set; }
}
