/*
 * Carries one property name, field name, value and type, all as strings.
 */
namespace WelveLia.InputModels;

public class IDynamicDataResponce
{
    public string PropName { get; set; }
    public string FieldName { get; set; }
    public string Value { get; set; }
    public string Type { get; set; }
}
