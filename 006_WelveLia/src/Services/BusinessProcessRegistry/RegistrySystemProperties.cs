/*
 * Defines the registry's system columns: string keys for data rows and one column definition per
 * key, each with a negative Id, TypeId 0 and IsSystem set. GetAll builds a new list on each call
 * but fills it with the same static instances, so any change a caller makes to them, such as to
 * Hidden or Id, is seen by every later caller. RegistryViewBuilder uses these Ids to choose the
 * column order and leaves IsSystem columns visible.
 */
using WelveLia.ViewModels;

namespace WelveLia.Services.BusinessProcessRegistry;

/// <summary>Системные колонки реестра: определения, общие для всех классов.</summary>
internal static class RegistrySystemProperties
{
    /// <summary>Ключ класса элемента в строке данных реестра.</summary>
    public const string NotationElementName = "notationElementName";

    /// <summary>Название процесса.</summary>
    public const string ProcessName = "process_name";

    /// <summary>Номер процесса.</summary>
    public const string ProcessNumber = "process_number";

    /// <summary>Ссылки на процессы.</summary>
    public const string ProcessLinks = "processLinks";

    /// <summary>Статус согласования.</summary>
    public const string ApprovalStage = "approval_stage";

    /// <summary>Дата согласования.</summary>
    public const string ApprovalDate = "approval_date";

    /// <summary>Часть имени каскадных атрибутов.</summary>
    public const string CascadeSuffix = "_cascade_";

    /// <summary>Системные определения в порядке вывода.</summary>
    public static List<BpPropViewModel> GetAll() =>
    [
        NotationElementNameProp,
        ProcessNameProp,
        ProcessNumberProp,
        ProcessLinksProp,
        ApprovalStageProp,
        ApprovalDateProp,
    ];

    /// <summary>
    /// Its Name is the key under which each data row stores the element class, and it has its own
    /// Type rather than string.
    /// </summary>
    public static readonly BpPropViewModel NotationElementNameProp = new()
    {
        Id = -5, Name = NotationElementName,
        DisplayName = "Тип элемента", Type = "notationElementNameValue", BaseType = "notationElementNameValue", IsSystem = true, TypeId = 0,
    };

    /// <summary>
    /// RegistryViewBuilder.FirstKeyIds lists Id -4 before -3, so the process number column comes
    /// before this one.
    /// </summary>
    public static readonly BpPropViewModel ProcessNameProp = new()
    {
        Id = -3, Name = ProcessName,
        DisplayName = "Название процесса", Type = "string", BaseType = "string", IsSystem = true, TypeId = 0,
    };

    /// <summary>
    /// Changing this Id changes where SortProperties puts the column, because the key order is
    /// matched by Id.
    /// </summary>
    public static readonly BpPropViewModel ProcessNumberProp = new()
    {
        Id = -4, Name = ProcessNumber,
        DisplayName = "Номер процесса", Type = "string", BaseType = "string", IsSystem = true, TypeId = 0,
    };

    /// <summary>
    /// Id -2 is the last of the four key columns in SortProperties.
    /// </summary>
    public static readonly BpPropViewModel ProcessLinksProp = new()
    {
        Id = -2, Name = ProcessLinks,
        DisplayName = "Ссылка в процессах", Type = "processLinksValue", BaseType = "processLinksValue", IsSystem = true, TypeId = 0,
    };

    /// <summary>
    /// Id -1 is not a key column, so this column comes after the key columns, with the other system
    /// columns in list order.
    /// </summary>
    public static readonly BpPropViewModel ApprovalStageProp = new()
    {
        Id = -1, Name = ApprovalStage,
        DisplayName = "Статус согласования", Type = "approvalStage", BaseType = "approvalStage", IsSystem = true, TypeId = 0,
    };

    /// <summary>
    /// Neither this column nor the approval stage column is in FirstKeyIds.
    /// </summary>
    public static readonly BpPropViewModel ApprovalDateProp = new()
    {
        Id = -6, Name = ApprovalDate,
        DisplayName = "Дата согласования", Type = "date", BaseType = "date", IsSystem = true, TypeId = 0,
    };

}
