using System.ComponentModel;

namespace WelveLia.Domain.Common.Enums;

/// <summary>
/// Description attributes hold the display names.
/// </summary>
public enum DataSetType
{
    [Description("ОШС таблица")]
    OrgStructure = 1,

    [Description("Справочник")]
    Catalog = 2,
}
