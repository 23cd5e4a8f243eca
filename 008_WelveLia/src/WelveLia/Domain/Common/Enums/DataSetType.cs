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

    // Names the data set services use: a plain table is a catalog, a tree is read from the org
    // structure.
    Table = Catalog,
    Real = Catalog,
    Definition = OrgStructure
}
