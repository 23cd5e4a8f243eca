/*
 * Settings for building a report template: general options, the document structure as strings and
 * the element properties to include, each given by notation id, element name and property name. A
 * custom template travels as a name with raw file bytes.
 */
namespace WelveLia.InputModels;

public class ReportTemplateRequest
{
    public RT_GeneralSettings GeneralSettings { get; set; }
    public string[] DocumentStructure { get; set; }
    public RT_NotationElementProperty[] ElementsWithProperties { get; set; }
}

public class RT_GeneralSettings
{
    public string Name { get; set; }
    public RT_CustomTemplate CustomTemplate { get; set; }
    public bool NeedNumbersInPages { get; set; }
    public bool NeedBreakPages { get; set; }
    public bool NeedAgreement { get; set; }
}

public class RT_NotationElementProperty
{
    public string NotationId { get; set; }
    public string ElementName { get; set; }
    public string PropertyName { get; set; }
}

public class RT_CustomTemplate
{
    public string Name { get; set; }
    public byte[] File { get; set; }
}
