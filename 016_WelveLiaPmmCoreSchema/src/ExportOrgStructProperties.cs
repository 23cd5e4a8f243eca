/*
 * Holds one organisational-structure property value as XML attributes: a numeric property
 * identifier, plus unit, position and employee values kept as strings.
 */
using System.Xml.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace WelveLia.PmmCore.Schema;

public class ExportOrgStructProperties
{
    /// <summary>
    /// No DefaultValue is declared, so XmlSerializer writes this attribute even when it is 0.
    /// </summary>
    [XmlAttribute("propertyId")]
    [SwaggerSchema("Уникальный идентификатор свойства")]
    public int PropertyId { get; set; }

    [XmlAttribute("orgUnitsId")]
    [SwaggerSchema("Значение организационной единицы")]
    public string OrgUnitsId { get; set; }
    
    [XmlAttribute("positionsId")]
    [SwaggerSchema("Значение должности")]
    public string PositionsId { get; set; }
    
    [XmlAttribute("employeesId")]
    [SwaggerSchema("Значение сотрудников")]
    public string EmployeesId { get; set; }
}
